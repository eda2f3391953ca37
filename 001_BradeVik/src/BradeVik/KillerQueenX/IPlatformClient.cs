/*
 * Defines the contract between the game and its online platform. Sign-in runs as a coroutine that
 * takes success and failure callbacks, web requests take credentials through AddAuthHeaders, and
 * friend and profile fetches answer through callbacks. Party, status, role and presence calls push
 * the local player's state outward, while the two events let callers follow auth and friend-list
 * changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameLogic;
using GameLogic.WebService.Model;
using UnityEngine;

namespace BradeVik.KillerQueenX
{
    /// <summary>
    /// The platform's sign-in, friends, presence and profile services, as GameManager and the
    /// screens use them. GameSparksBasePlatformClient and MockClient implement it.
    /// </summary>
    public interface IPlatformClient
    {
        AuthStatus authStatus { get; }
        VoiceAccess voiceAccess { get; }

        event AuthenticationUpdateHandler OnAuthStatusUpdated;
        event EventHandler<FriendListUpdatedEventArgs> OnFriendListUpdated;

        /// <summary>
        /// Returning IEnumerator lets a MonoBehaviour run the flow with StartCoroutine across
        /// several frames.
        /// </summary>
        IEnumerator DoLoginFlow(bool isStartup, Action onSuccess, Action onFailure, bool onlineServicePrompt = false);
        void Update();
        void Dispose();

        /// <summary>
        /// Fills the caller's dictionary in place instead of returning a new one.
        /// </summary>
        void AddAuthHeaders(Dictionary<string, string> headers);
        Account GetAccount();
        List<Account> GetFriends();
        Account FriendByUserId(string userId);
        void RefreshFriendsList(Action<List<Account>> successCallback, Action errorCallback = null);
        void GetAvatar(string url, Action<Sprite> callback);
        void FetchProfiles(string idsKey, List<string> ids, bool includeRank, Action<Profile> processProfileCallback, Action<List<Profile>> successCallback, Action errorCallback);

        void DropPlayerFromParty(string userId, Action<bool> completion);
        void SetPartyMemberCount(int partyMemberCount);
        void SetStatus(Profile.Status status);
        void UpdateInGamePresence(GameState gameState);
        PreferredRole GetPreferredRole();
        void SetPreferredRole(PreferredRole role);
        void TryShowControllerApplet();
    }
}
