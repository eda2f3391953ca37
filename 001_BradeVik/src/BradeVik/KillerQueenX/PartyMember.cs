/*
 * Holds one party member's state. playerId joins userId and inputId, so "abc" with input 1 gives
 * "abc-1", which gives each input of one user its own id.
 */
using System.Collections.Generic;
using GameLogic.WebService.Model;

namespace BradeVik.KillerQueenX {
	public class PartyMember {
		public string playerId {
			get {
				return userId + "-" + inputId;
			}
		}

		public bool isPartyLeader;
		public State state;
		public string displayName;
		public string userId;
		public int inputId;

		private List<LatencyInfo> latencyInfo = new List<LatencyInfo>();

		public PreferredRole preferredRole;
		public bool preferredRoleSelected;
		public bool inMatch;
		public string clientInfo;

		public enum State {
			Normal,
			Dropping
		}

		/// <summary>
		/// Copies the entries into a private list, and null just clears it. GetLatencyInfo returns
		/// that list itself.
		/// </summary>
		public void SetLatencyInfo(List<LatencyInfo> latencyInfo)
        {
			this.latencyInfo.Clear();
			if (latencyInfo != null)
			{
				this.latencyInfo.AddRange(latencyInfo);
			}
			
		}

		public List<LatencyInfo> GetLatencyInfo()
        {
			return latencyInfo;
        }
	}
}
