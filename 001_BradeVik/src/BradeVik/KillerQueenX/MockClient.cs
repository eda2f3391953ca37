/*
 * Implements IPlatformClient without any online service. Init creates an empty account, caches a
 * profile whose id and display name are a fresh GUID, and reports NotAuthed. DoLoginFlow then
 * waits one second, switches to Authed and calls onSuccess. Most friend, avatar and party calls
 * return null or do nothing. Saving and loading always report GenericFailure. The preferred role
 * is the only setting stored in player prefs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameLogic;
using GameLogic.WebService.Model;
using UnityEngine;

namespace BradeVik.KillerQueenX
{
    public class MockClient : IPlatformClient
    {
        private Account account;
        /// <summary>
        /// Never filled here, so every friend list this client hands out is empty.
        /// </summary>
        List <Account> friends = new List<Account>();

        public AuthStatus authStatus { get; private set; }

        public VoiceAccess voiceAccess { get; private set; }

        public event EventHandler<FriendListUpdatedEventArgs> OnFriendListUpdated;

        /// <summary>
        /// Starts with a no-op handler, so Init and DoLoginFlow can raise it without a null check
        /// even when nobody has subscribed.
        /// </summary>
        public event AuthenticationUpdateHandler OnAuthStatusUpdated = (a) => { };

        /// <summary>
        /// Also starts as a no-op, so callers can invoke OnFocusChanged without checking for null.
        /// </summary>
        private Action<bool> onFocusChanged = (a) => { };

        public Action<bool> OnFocusChanged
        {
            get { return onFocusChanged; }
            set { onFocusChanged = value; }
        }

        /// <summary>
        /// Must run before AddAuthHeaders or GetAccount, because the account is only created here.
        /// </summary>
        public void Init()
        {
            account = new Account();

            // create a profile to fake logged in profile
            var profile = new Profile();
            var playerId = System.Guid.NewGuid().ToString();
            profile.playerId = playerId;
            profile.displayName = playerId;

            GameManager.GMInstance.profileCache.AddProfileToCache(profile);

            authStatus = AuthStatus.NotAuthed;
            voiceAccess = VoiceAccess.NotAvailable;
            OnAuthStatusUpdated(authStatus);
        }

        public void Update()
        {
        }

        /// <summary>
        /// Overwrites any existing value for the header key with the account's userId.
        /// </summary>
        public void AddAuthHeaders(Dictionary<string, string> headers)
        {
            headers[Auth.gameSparksPlayerIdHeader] = account.userId;
        }

        public Account GetAccount()
        {
            return account;
        }

        public List<Account> GetFriends()
        {
            return null;
        }

        public Account FriendByUserId(string userId)
        {
            return null;
        }

        public Account FriendByExternalId(string externalId)
        {
            return null;
        }

        public void GetAvatar(string url, System.Action<Sprite> callback)
        {
        }

        /// <summary>
        /// Calls valid synchronously on the first MoveNext and never calls invalid.
        /// </summary>
        public IEnumerator ValidateOwnership(Action valid, Action invalid)
        {
            valid();
            yield break;
        }

        /// <summary>
        /// Raises the (empty) virtual update hook and then passes the empty friends list to
        /// success. The error callback is never used.
        /// </summary>
        public void RefreshFriendsList(Action<List<Account>> success, Action error)
        {
            FriendListUpdated(new FriendListUpdatedEventArgs(this.friends));
            success(this.friends);
        }

        public virtual void FriendListUpdated(FriendListUpdatedEventArgs e)
        {
        }

        public void FetchProfiles(string idsKey, List<string> ids, bool includeRank, Action<Profile> processProfileCallback, Action<List<Profile>> successCallback, Action errorCallback)
        {
        }

        public void DropPlayerFromParty(string userId, System.Action<bool> completion)
        {
        }

        public void SetStatus(Profile.Status status)
        {
        }

        public void SetPartyMemberCount(int partyMemberCount)
        {
        }

        public void RotateSprite(Transform transform)
        {
        }

        /// <summary>
        /// Reads the same key that SetPreferredRole writes. If the key has never been saved, 1 is
        /// returned and cast to PreferredRole.
        /// </summary>
        public GameLogic.WebService.Model.PreferredRole GetPreferredRole()
        {
            return (PreferredRole) PlatformPlayerPrefs.GetInt("RoleSelectionControl.PreferredRole", 1);
        }

        public void SetPreferredRole(GameLogic.WebService.Model.PreferredRole role)
        {
            PlatformPlayerPrefs.SetInt("RoleSelectionControl.PreferredRole", (int)role);
        }

        public void TryShowControllerApplet()
        {
        }

        /// <summary>
        /// The one-second wait simulates sign-in latency. Status listeners see Authed before
        /// onSuccess runs, and onFailure is never called.
        /// </summary>
        public IEnumerator DoLoginFlow(bool isStartup, Action onSuccess, Action onFailure, bool onlineServicePrompt)
        {
            yield return new WaitForSeconds(1);
            authStatus = AuthStatus.Authed;
            OnAuthStatusUpdated(authStatus);
            onSuccess();
        }

        /// <summary>
        /// Virtual so a subclass can supply real storage. onFailure may be null, and the failure is
        /// reported synchronously.
        /// </summary>
        public virtual void QueueSave(string fileName, byte[] saveData, Action onSuccess, Action<SaveOpResult> onFailure)
        {
            Debug.Log("QueueSave not implemented on this platform!");
            if(onFailure != null)
            {
                onFailure(SaveOpResult.GenericFailure);
            }
        }

        public virtual void LoadSave(string fileName, Action<byte[]> onSuccess, Action<LoadOpResult> onFailure)
        {
            Debug.Log("LoadSave not implemented on this platform!");
            if(onFailure != null)
            {
                onFailure(LoadOpResult.GenericFailure);
            }
        }

        public void Dispose()
        {
        }

        public void UpdateInGamePresence(GameState gameState)
        {
        }
    }
}
