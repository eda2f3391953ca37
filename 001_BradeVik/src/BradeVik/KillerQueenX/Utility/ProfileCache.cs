/*
 * Keeps player profiles by player id and fetches missing ones through the platform client. One
 * shared set of in-flight ids stops overlapping requests for the same players from each going out.
 * GetProfiles answers at once from the cache when it can; otherwise it starts a coroutine on the
 * game manager, which either sends a request or waits for one already running. Each profile added
 * goes through the game's string sanitizer first. The update event fires after each addition and
 * after each successful request. UpdateFromPostMatch and ClearNonPartyMembers trim the cache back
 * to active party members and friends.
 */
using GameLogic;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BradeVik.KillerQueenX.Utility.Sanitizers;
using UnityEngine;

namespace BradeVik.KillerQueenX.Utility
{
    public class ProfileCache
    {
		public delegate void ProfileCacheUpdated();
		public event ProfileCacheUpdated OnProfileCacheUpdated = delegate { };


		private Dictionary<string, Profile> cache;
		private IPlatformClient platformClient;
		/// <summary>
		/// Ids of profiles that have been requested but whose request has not yet ended. Every
		/// caller of GetProfiles shares this set.
		/// </summary>
		private HashSet<string> inProgressRequests;

		public ProfileCache( IPlatformClient platformClient )
		{
			this.platformClient = platformClient;
			cache = new Dictionary<string, Profile>();
			inProgressRequests = new HashSet<string>();
		}

		public void GetProfilesFromGameState( GameState gameState )
		{
			// A set, so a player id that appears twice is requested once. With no callbacks
			// passed, this call only fills the cache.
			HashSet<string> idsToLoad = new HashSet<string>();
			for( int i = 0; i < gameState.playerCount; i++ )
			{
				Player player = gameState.players[i];
				if( player.externalPlayerId != null )
				{
					idsToLoad.Add( player.externalPlayerId );
				}
			}

			GetProfiles( idsToLoad, null, null );
		}

		public void GetProfiles(ICollection<string> ids, Action<List<Profile>> successCallback = null, Action errorCallback = null)
		{
			List<Profile> profiles = new List<Profile>();

			List<string> idsToFetch = new List<string>();
			for(int i = 0; i < ids.Count; i++)
			{
				var id = ids.ElementAt(i);
				if(cache.ContainsKey(id))
				{
					profiles.Add(cache[id]);
				}
				else
				{
					idsToFetch.Add(id);
				}
			}

			// When every id is cached, or there are no ids at all, the success callback runs at
			// once with the cached profiles, which may be an empty list.
			if(idsToFetch.Count == 0)
			{
				successCallback?.Invoke(profiles);
			}
			else
			{
				GameManager.GMInstance.StartCoroutine(FetchOrWaitForProfiles(idsToFetch, profiles, successCallback, errorCallback));
			}
		}

		IEnumerator FetchOrWaitForProfiles(List<string> idsToFetch, List<Profile> profiles, Action<List<Profile>> successCallback, Action errorCallback)
		{
			// If even one id is not yet in flight, the whole list is requested, including ids that
			// another request is already fetching.
			bool requestNecessary = false;

            foreach (var id in idsToFetch)
            {
                if(!inProgressRequests.Contains(id))
                {
                    requestNecessary = true;
                    break;
                }
            }

            if (requestNecessary)
			{
				foreach (var id in idsToFetch)
				{
					inProgressRequests.Add(id);
				}

				this.platformClient.FetchProfiles("playerIds", idsToFetch, false, delegate (Profile newProfile)
				{
					AddProfileToCache(newProfile);
					// profiles already holds the cached part, so with A cached and B fetched, the
					// success callback gets [A, B].
					profiles.Add(newProfile);
					// An id that comes back in a profile leaves the in-flight set at once; the rest
					// leave it when the request ends, whether it succeeds or fails.
					inProgressRequests.Remove(newProfile.playerId);
				}, delegate (List<Profile> _)
				{
					foreach (var id in idsToFetch) inProgressRequests.Remove(id);
					successCallback?.Invoke(profiles);
                    OnProfileCacheUpdated?.Invoke();
                }, () =>
				{
					foreach (var id in idsToFetch) inProgressRequests.Remove(id);
					errorCallback?.Invoke();
				});
			}
			else
			{
				// With no success callback and every id already in flight, nothing is left to do.
				if (successCallback != null)
				{
					// Waits while any of these ids is still in flight; an id the other request
					// did not return is left out.
					yield return new WaitWhile(() =>
					{
						var stillInProgress = false;
						foreach (var id in idsToFetch)
						{
							if (inProgressRequests.Contains(id))
							{
								stillInProgress = true;
								break;
							}
						}
						return stillInProgress;
					});
					foreach (var id in idsToFetch)
					{
						Profile cached;
						if (cache.TryGetValue(id, out cached)) profiles.Add(cached);
					}
					successCallback.Invoke(profiles);
				}
			}
		}

		public void AddProfileToCache(Profile profile)
		{
			// Changes the given object's display name in place, and replaces any profile already
			// stored under that id.
			profile.displayName = GameManager.GMInstance.stringSanitizer.SanitizeString(profile.displayName);

			cache[profile.playerId] = profile;

		    OnProfileCacheUpdated?.Invoke();
		}

        public Profile GetProfileFromCache(string playerId)
        {
            Profile p = null;
            if (playerId != null)
            {
                // A null id and an id not in the cache both give null.
                cache.TryGetValue(playerId, out p);
            }
            return p;
        }

		public void UpdateFromPostMatch(List<Profile> profiles)
		{
			for (int i = 0; i < profiles.Count; i++)
			{
				var profile = profiles[i];
				AddProfileToCache(profile);
			}
			// Profiles just added are dropped again unless their player is in the active party or
			// is a friend.
			ClearNonPartyMembers();
		}

		public void ClearNonPartyMembers()
		{
			var party = GameManager.GMInstance.partyManager.GetActiveParty();
			// A key stays when its id matches the user id of a party member or a friend; every
			// other key is removed.
			for (int i = cache.Keys.Count - 1; i >= 0; i-- )
			{
				var profileId = this.cache.Keys.ElementAt(i);
				bool isPartyMember = false;
				foreach (var member in party.partyMembers)
				{
					if (member.userId == profileId)
					{
						isPartyMember = true;
						break;
					}
				}
				if (!isPartyMember)
				{
					foreach (var account in this.platformClient.GetFriends())
					{
						if (account.userId == profileId)
						{
							isPartyMember = true;
							break;
						}
					}
				}

				if (!isPartyMember)
				{
					this.cache.Remove(profileId);
				}
				
			}
		}

		public int CacheCount()
		{
			return this.cache.Count;
		}
	}
}
