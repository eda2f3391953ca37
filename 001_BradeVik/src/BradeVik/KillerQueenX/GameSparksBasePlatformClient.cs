/*
 * The shared base for platform clients that authenticate through GameSparks. It holds the auth
 * status, the account, the GameSparks token and player id, and the friends list that subclasses
 * fill. The constructor subscribes to GameSparks availability and script messages. Subclasses
 * implement Init and DoLoginFlow and end a login through SuccessfulLogin, which caches the
 * profile, sets Authed and refreshes friends, or through UnsuccessfulLogin, which installs a
 * placeholder account. Status, party count, player drops and profile lookups go to the server as
 * LogEventRequest events, and fetched profiles go into the game manager's profile cache.
 */
using MiteVik;
using GameLogic;
using GameSparks.Api.Messages;
using GameSparks.Api.Requests;
using GameSparks.Core;
using GameSparks.Api.Responses;
using BradeVik.KillerQueenX.Extensions;
using BradeVik.KillerQueenX.Utility;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using Transform = UnityEngine.Transform;
using UnityEngine;
using GameLogic.WebService.Model;

namespace BradeVik.KillerQueenX
{
    public abstract class GameSparksBasePlatformClient : IPlatformClient
    {
        /// <summary>
        /// Changed only through UpdateAuthStatus, which also clears the session id and queues the
        /// matching loading text.
        /// </summary>
        public AuthStatus authStatus { get; private set; }
        public VoiceAccess voiceAccess { get; private set; }
        /// <summary>
        /// Starts with an empty handler, so UpdateAuthStatus can raise it without a null check.
        /// </summary>
        public event AuthenticationUpdateHandler OnAuthStatusUpdated = (AuthStatus a) => { };
        /// <summary>
        /// Has no default handler, which is why FriendListUpdated raises it with ?.Invoke.
        /// </summary>
        public event EventHandler<FriendListUpdatedEventArgs> OnFriendListUpdated;
        public Action<bool> OnFocusChanged
        {
            get
            {
                return onFocusChanged;
            }
            set
            {
                onFocusChanged = value;
            }
        }

        /// <summary>
        /// GetFriends and FriendListUpdatedEventArgs hand out this same list instance, so holders
        /// see later additions and removals.
        /// </summary>
        protected List<Account> friends = new List<Account>();
        protected string appId;
        protected string gameSparksAuthToken;
        protected string gameSparksPlayerId;
        protected Account account;
        protected DiscordUtility discordUtility;

        private Action<bool> onFocusChanged = (bool a) => { };
        /// <summary>
        /// The last party count the server accepted. It is reset to 0 on each successful login, and
        /// SetPartyMemberCount sends nothing while the count matches it.
        /// </summary>
        private int lastPartyMemberCount;
        /// <summary>
        /// The first session id seen in an authMessage. It is cleared whenever the status becomes
        /// anything other than Authed, so the next auth message sets it again.
        /// </summary>
        private string sessionId;

        /// <summary>
        /// Subscribes to static GameSparks events, so a loss of availability and session id
        /// conflicts reach this instance.
        /// </summary>
        public GameSparksBasePlatformClient()
        {
            GS.GameSparksAvailable += GSAvailable;
            ScriptMessage.Listener += GameSparksScriptListener;

            // Default to providing access 
            voiceAccess = VoiceAccess.Available;

            Utility.Logger.Log.Debug($"GameSparksBasePlatformClient voiceAccess: {this.voiceAccess}");
        }

        /// <summary>
        /// The first session id seen since the last login start or disconnect is kept; a later auth
        /// message with a different id means another machine logged in, so this client disconnects.
        /// </summary>
        private void GameSparksScriptListener(ScriptMessage message)
        {
            if (message.ExtCode == "authMessage") {
                string newSessionId = message.Data.GetString("sessionId");
                if (sessionId == null) { 
                    sessionId = newSessionId;
                } else {
                    if (sessionId != newSessionId) {
                        GameManager.GMInstance.notificationManager.ShowNotification("Login Error", "Your account has logged in on a different machine");
                        GS.Disconnect();
                    }
                }
            }
        }

        private void GSAvailable(bool state)
        {
            Debug.Log("Gamesparks Available Changed: " + state);
            // Losing availability forces NotAuthed. That clears the session id and queues "Unable
            // to connect to platform". Regaining availability changes nothing here.
            if (!state)
            {
                UpdateAuthStatus(AuthStatus.NotAuthed);
            }
        }

        /// <summary>
        /// By default ownership is accepted at once and the coroutine ends without yielding a
        /// frame.
        /// </summary>
        public virtual IEnumerator ValidateOwnership(Action valid, Action invalid)
        {
            valid();
            yield break;
        }

        public abstract void Init();
        public abstract IEnumerator DoLoginFlow(bool isStartup, Action onSuccess, Action onFailure, bool onlineServicePrompt);
        /// <summary>
        /// Order matters: the session id is cleared for non-Authed states, the status is stored,
        /// listeners are notified, and then the loading text is queued. The Authed case reads
        /// account.displayName from the profile cache, so the account and its cached profile must
        /// exist first.
        /// </summary>
        protected void UpdateAuthStatus(AuthStatus authStatus)
        {
            if (authStatus != AuthStatus.Authed) sessionId = null;
            this.authStatus = authStatus;
            OnAuthStatusUpdated(authStatus);
            switch (this.authStatus)
            {
                case AuthStatus.NotAuthed:
                    UpdateLoadingScreentext("Unable to connect to platform");
                    break;
                case AuthStatus.WaitingForAuth:
                    UpdateLoadingScreentext("Logging in to platform");
                    break;
                case AuthStatus.Authed:
                    UpdateLoadingScreentext("Logged in as " + account.displayName);
                    break;
            }
        }

        protected void UpdateVoiceAccess(VoiceAccess accessLevel) {
            this.voiceAccess = accessLevel;
            Utility.Logger.Log.Debug($"GameSparksBasePlatformClient UpdatevoiceAccess: {this.voiceAccess}");
        }

        /// <summary>
        /// Expects a "profile" object inside the given data and deserializes its JSON into a
        /// Profile.
        /// </summary>
        protected Profile CreateProfileFromGSData(GSData data)
        {
            GSData profile = data.GetGSData("profile");
            return JsonConvert.DeserializeObject<Profile>(profile.JSON);
        }

        /// <summary>
        /// Gives placeholder accounts their display name and is empty unless a subclass overrides
        /// it.
        /// </summary>
        protected virtual string GetUsername()
        {
            return "";
        }

        /// <summary>
        /// By default onSuccess is never called, and onFailure receives GenericFailure when it is
        /// given.
        /// </summary>
        public virtual void QueueSave(string fileName, byte[] saveData, Action onSuccess, Action<SaveOpResult> onFailure)
        {
            Debug.Log("QueueSave not implemented on this platform!");
            if (onFailure != null)
            {
                onFailure(SaveOpResult.GenericFailure);
            }
        }
        public virtual void LoadSave(string fileName, Action<byte[]> onSuccess, Action<LoadOpResult> onFailure)
        {
            Debug.Log("LoadSave not implemented on this platform!");
            if (onFailure != null)
            {
                onFailure(LoadOpResult.GenericFailure);
            }
        }

        /// <summary>
        /// The existing Account object is reused when there is one, so references held elsewhere
        /// follow the new login. The profile is cached before SetNickname and UpdateAuthStatus read
        /// account.displayName from that cache.
        /// </summary>
        protected virtual void SuccessfulLogin(string authToken, Account.Type accountType, Profile profile)
        {
            Debug.Log("--- USER ID: " + profile.playerId);
            Debug.Log("--- AUTH TOKEN RECEIVED");

            lastPartyMemberCount = 0;
            if (account == null) account = new Account();
            account.type = accountType;
            account.userId = profile.playerId;
            GameManager.GMInstance.profileCache.AddProfileToCache(profile);
            gameSparksAuthToken = authToken;
            gameSparksPlayerId = account.userId;
            INetworkManager networkManager = GameManager.GMInstance.networkManager;
            if (networkManager != null)
            {
                networkManager.SetNickname(account.displayName);
            }
            UpdateAuthStatus(AuthStatus.Authed);
            // Null callbacks are passed, so only the FriendListUpdated event reports the result.
            RefreshFriendsList(null, null);
        }

        /// <summary>
        /// Each failed login makes a new Account with a random GUID player id and caches a matching
        /// profile. The account's profile-based properties can then still be read while offline.
        /// </summary>
        protected virtual void UnsuccessfulLogin()
        {
            Profile profile = new Profile();
            profile.playerId = Guid.NewGuid().ToString();
            profile.displayName = GetUsername();
            GameManager.GMInstance.profileCache.AddProfileToCache(profile);
            account = new Account();
            account.type = Account.Type.Placeholder;
            account.userId = profile.playerId;
        }

        /// <summary>
        /// A linear search over the friends list by userId that returns null when nothing matches.
        /// </summary>
        public Account FriendByUserId(string userId) {
            List<Account> friends = GetFriends();

            foreach (var friend in friends) {
                if (friend.userId == userId) return friend;
            }

            return null;
        }

        /// <summary>
        /// externalId is null for every type except Discord and NX, so a null argument returns the
        /// first friend of any other type.
        /// </summary>
        public Account FriendByExternalId(string externalId) {
            List<Account> friends = GetFriends();

            foreach (var friend in friends)
            {
                if (friend.externalId == externalId) return friend;
            }

            return null;
        }

        /// <summary>
        /// Uses the indexer, so headers that already exist are overwritten instead of throwing.
        /// Before a successful login the token and player id values are null.
        /// </summary>
        public void AddAuthHeaders(Dictionary<string, string> headers)
        {
            headers[Auth.appIdHeader] = appId;
            headers[Auth.gameSparksAuthTokenHeader] = gameSparksAuthToken;
            headers[Auth.gameSparksPlayerIdHeader] = gameSparksPlayerId;
        }

        public Account GetAccount() {
            return account;
        }

        public virtual void Update()
        {

        }

        /// <summary>
        /// Negates the y scale, which flips the sprite vertically. Calling it twice restores the
        /// original scale.
        /// </summary>
        public virtual void RotateSprite(Transform transform)
        {
            Vector3 scale = transform.localScale;
            scale.y *= -1;
            transform.localScale = scale;
        }

        /// <summary>
        /// Only adds a missing friend, matched by player id. Existing friends keep their type, and
        /// their other data comes from the cached profile anyway.
        /// </summary>
        public void UpdateFriendFromProfile(Profile profile, Account.Type type)
        {
            bool found = false;
            Account friend = null;
            for (int i = 0; i < friends.Count; i++)
            {
                friend = friends[i];
                if (friend.userId == profile.playerId)
                {
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                friend = new Account();
                friend.type = type;
                friend.userId = profile.playerId;
                friends.Add(friend);
            }
        }

        /// <summary>
        /// Sends a "getProfiles" event with the ids under idsKey and includeRank as 0 or 1. Each
        /// returned profile is deserialized, cached and handed to processProfileCallback in
        /// response order, and then the full list goes to successCallback. Any callback may be
        /// null.
        /// </summary>
        public void FetchProfiles(string idsKey, List<string> ids, bool includeRank, Action<Profile> processProfileCallback, Action<List<Profile>> successCallback, Action errorCallback)
        {
            int includeRankInt = 0;
            if (includeRank) includeRankInt = 1;
            // The 5000 ms maximum response time sends a slow reply to the error path.
            new LogEventRequest()
                .SetEventKey("getProfiles")
                .SetEventAttribute(idsKey, ids)
                .SetEventAttribute("includeRank", includeRankInt)
                .SetMaxResponseTimeInMillis(5000)
                .Send((s) =>
            {
                List<GSData> profiles = s.ScriptData.GetGSDataList("profiles");
                List<Profile> profiles2 = new List<Profile>();
                for (int i = 0; i < profiles.Count; i++)
                {
                    GSData profileData = profiles[i];
                    Profile profile = JsonConvert.DeserializeObject<Profile>(profileData.JSON);
                    profiles2.Add(profile);
                    GameManager.GMInstance.profileCache.AddProfileToCache(profile);
                    Account account = GetAccount();
                    if (processProfileCallback != null) processProfileCallback(profile);
                }
                if (successCallback != null) successCallback(profiles2);
            }, (e) =>
            {
                if (errorCallback != null) errorCallback();
            });
        }

        public List<Account> GetFriends()
        {
            return friends;
        }

        public virtual void GetAvatar(string url, Action<Sprite> callback)
        {
            // A null URL returns without ever calling the callback.
            if (url == null) return;
            CoroutineUtility.Chain(GameManager.GMInstance,
                GetAvatarRequest(url, callback)
            );
        }

        /// <summary>
        /// The callback runs only when the request's error is null or whitespace. On failure it is
        /// never called.
        /// </summary>
        private IEnumerator GetAvatarRequest(string url, Action<Sprite> callback)
        {
            WWW www = new WWW(url);
            yield return www;
            if (www.error.IsNullOrWhitespace())
            {
                Sprite avatarSprite = www.texture.ToSprite();
                callback(avatarSprite);
            }
        }

        public virtual void FriendListUpdated(FriendListUpdatedEventArgs e)
        {
            OnFriendListUpdated?.Invoke(this, e);
        }

        public virtual void Dispose()
        {

        }

        public virtual void RefreshFriendsList(Action<List<Account>> successCallback, Action errorCallback)
        {

        }

        /// <summary>
        /// Returns role value 1 when no preference has been saved.
        /// </summary>
        public virtual PreferredRole GetPreferredRole()
        {
            return (PreferredRole)PlatformPlayerPrefs.GetInt("RoleSelectionControl.PreferredRole", 1);
        }

        public virtual void SetPreferredRole(PreferredRole role)
        {
            PlatformPlayerPrefs.SetInt("RoleSelectionControl.PreferredRole", (int)role);
        }

        /// <summary>
        /// Sends nothing without an account or when the cached status already matches. The local
        /// status and the Discord activity change only after the server confirms.
        /// </summary>
        public void SetStatus(Profile.Status status)
        {
            if (account != null && account.profile.status != status)
            {
                new LogEventRequest()
                    .SetEventKey("setInGameStatus")
                    .SetEventAttribute("status", (int)status)
                    .Send((s) =>
                {
                    Debug.Log($"---- Updated Profile Status To {status}  ----");
                    if (account != null) account.profile.status = status;
                    if (discordUtility != null) discordUtility.UpdateActivity(status, this);
                }, (e) =>
                {
                    Debug.Log("---- Error updating in game status ---- " + e.JSONString);
                });
            }
        }

        public void UpdateInGamePresence(GameLogic.GameState gameState)
        {
            if (discordUtility != null) discordUtility.UpdateInGamePresence(gameState);
        }

        /// <summary>
        /// For example, with the last accepted count at 0, SetPartyMemberCount(2) sends a request.
        /// Once it succeeds, calling SetPartyMemberCount(2) again sends nothing. A second call made
        /// before the first reply arrives still sends.
        /// </summary>
        public void SetPartyMemberCount(int partyMemberCount)
        {
            if (partyMemberCount != lastPartyMemberCount)
            {
                new LogEventRequest()
                    .SetEventKey("setPartyMemberCount")
                    .SetEventAttribute("count", partyMemberCount)
                    .Send((s) =>
                    {
                        lastPartyMemberCount = partyMemberCount;
                        if (discordUtility != null) discordUtility.UpdateActivity(account.profile.status, this);
                        Debug.Log($"---- Updated Party member count to {partyMemberCount}  ----");
                    }, (e) =>
                    {
                        Debug.Log("---- Error updating party member count ----");
                    });
            }
        }

        /// <summary>
        /// completion receives true on server success and false on error, and may be null.
        /// </summary>
        public void DropPlayerFromParty(string userId, Action<bool> completion)
        {
            new LogEventRequest()
              .SetEventKey("dropPlayer")
              .SetEventAttribute("playerIdToDrop", userId)
              .Send((s) =>
              {
                  Debug.Log("---- DROP PLAYER SUCCESS ----");
                  if (completion != null) {
                      completion(true);
                  }
              }, (e) =>
              {
                  if (completion != null) {
                      completion(false);
                  }
                  Debug.Log("---- DROP PLAYER ERROR ----");
              });

        }

        /// <summary>
        /// Backwards removal keeps indices valid; the second pass adds an account for each new
        /// id with its userId set.
        /// </summary>
        private void UpdateFriends(GSEnumerable<ListGameFriendsResponse._Player> updatedFriends)
        {
            for (int i = friends.Count - 1; i >= 0; i--)
            {
                Account friend = friends[i];
                bool found = false;
                foreach (var updatedFriend in updatedFriends)
                {
                    if (friend.userId == updatedFriend.Id)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found) friends.RemoveAt(i);
            }

            foreach (var player in updatedFriends)
            {
                Account friend = FriendByUserId(player.Id);
                if (friend == null)
                {
                    // type is left at the enum default, Test, so externalId returns null for
                    // friends added here.
                    friend = new Account();
                    friend.userId = player.Id;
                    friends.Add(friend);
                }
            }
        }

        public virtual void TryShowControllerApplet()
        {

        }

        public void UpdateLoadingScreentext(string msg)
        {
            GameManager.GMInstance.loadingEventManager.QueueMessage(msg);
        }
    }

    /// <summary>
    /// Holds a reference to the list it is given, not a copy.
    /// </summary>
    public class FriendListUpdatedEventArgs : EventArgs
    {
        public List<Account> friends;
        public FriendListUpdatedEventArgs(List<Account> friends)
        {
            this.friends = friends;
        }
    }


}
