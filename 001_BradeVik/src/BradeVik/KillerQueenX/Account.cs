/*
 * A user account whose type, ids and credentials are stored fields, while display name, external
 * id, online and in-game flags and party count are read fresh from the profile cached under userId
 * on every access.
 */
using UnityEngine;

namespace BradeVik.KillerQueenX
{
	public class Account
	{
		public enum Type {
			Test,
			Placeholder,
			Steam,
			Discord,
			NX
		}
		public Type type;
		public string userId;
		public string username;
		public string password;

		public GameLogic.Profile profile { get { return GameManager.GMInstance.profileCache.GetProfileFromCache(userId); } }

		public string displayName {
			get {
				return profile.displayName;
			}
		}

		public string externalId {
			get {
				string externalId = null;
				switch (type) {
					case Type.Discord:
						externalId = profile.externalIds.discord;
						break;
					case Type.NX:
						externalId = profile.externalIds.nintendo;
						break;
				}
				return externalId;
			}
		}

		/// <summary>
		/// Always userId plus "-0". For example, "abc" gives "abc-0", the same form
		/// PartyMember.playerId builds for inputId 0.
		/// </summary>
		public string playerId {
			get {
				return userId + "-" + 0;
			}
		}

		public bool online {
			get { 
				return profile.status != GameLogic.Profile.Status.Offline;
			}
		}

		public bool inGame {
			get {
				return profile.status == GameLogic.Profile.Status.InGame;
			}
		}

		public int partyMemberCount { 
			get {
				return profile.partyCount;
			 }
		}

		public Sprite avatar;

	}
}
