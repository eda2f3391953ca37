/*
 * The Discord platform client built on the GameSparks base client. Init creates the Discord
 * utility that every other member uses without a null check, so Init must run first.
 * ValidateOwnership and DoLoginFlow are coroutines that turn Discord SDK callbacks into a local
 * flag and yield until it is set. Login gets an OAuth2 token and the current Discord user, then
 * sends a Discord device authentication to GameSparks and finishes through SuccessfulLogin or
 * UnsuccessfulLogin. RefreshFriendsList aligns the shared friends list with the user's Discord
 * friend relationships and loads their profiles into the cache.
 */
using BradeVik.KillerQueenX.Utility;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Discord;
using GameSparks.Core;
using GameSparks.Api.Responses;
using Newtonsoft.Json;

namespace BradeVik.KillerQueenX
{
    public class DiscordClient : GameSparksBasePlatformClient
    {
        public override void Init()
        {
            discordUtility = new DiscordUtility(CreateFlags.Default);
            appId = "YOUR_DISCORD_APP_ID";
        }

        /// <summary>
        /// If Discord is not initialized, invalid runs immediately. Otherwise the SDK callback
        /// calls exactly one of valid or invalid and then sets finished, which releases the
        /// WaitUntil.
        /// </summary>
        public override IEnumerator ValidateOwnership(Action valid, Action invalid)
        {
            Debug.Log("----- DISCORD BEFORE VALID OR EXIT");
            bool finished = false;
            if (!discordUtility.discordInitialized)
            {
                invalid();
                finished = true;
            }
            else
            {
                discordUtility.applicationManager.ValidateOrExit((Result discordResult) =>
                {
                    if (discordResult == (Result)Result.Ok)
                    {
                        Debug.Log("----- VALIDATE OR EXIT SUCCESS");
                        valid();
                    }
                    else
                    {
                        Debug.Log("----- VALIDATE OR EXIT FAILURE");
                        invalid();
                    }
                    finished = true;
                });
            }
            yield return new WaitUntil(() => { return finished; });
            Debug.Log("----- DISCORD AFTER VALID OR EXIT");

        }

        public override IEnumerator DoLoginFlow(bool isStartup, Action onSuccess, Action onFailure, bool onlineServicePrompt)
        {
            // Wait for discord user to become availabe after discord init
            yield return new WaitUntil(() =>
            {
                Debug.Log("---- WAIT FOR USER " + discordUtility.discordUserAvailable);
                return discordUtility.discordUserAvailable;
            });

            // A NullReferenceException from Reconnect is caught and answered with Reset, so the
            // login keeps going instead of the exception leaving the coroutine.
            try
            {
                GS.Instance.Reconnect();
            }
            catch (NullReferenceException e)
            {
                Debug.LogWarning("Got NRE from GS.Instance.Reconnect: " + e.StackTrace);
                GS.Instance.Reset();
            }

            // Setting any status other than Authed also clears the remembered session id and
            // queues the "Logging in to platform" loading text.
            UpdateAuthStatus(AuthStatus.WaitingForAuth);

            Debug.Log("---- DISCORD BEFORE GET CURRENT BRANCH");
            var currentBranch = discordUtility.applicationManager.GetCurrentBranch();
            Debug.Log("---- DISCORD AFTER GET CURRENT BRANCH");
            Debug.Log("Current Branch: " + currentBranch);

            // Three states: null while the request is pending, then true or false once one of the
            // callbacks below has run.
            bool? loginSuccess = null;
            if (authStatus != AuthStatus.Authed)
            {
                Debug.Log("----- DISCORD BEFORE GET OAUTH");
                // The script data sends the Discord id, the access token and an avatar URL. The
                // URL is null when the user has no avatar hash.
                discordUtility.applicationManager.GetOAuth2Token((Result oAuthResult, ref OAuth2Token oauth2Token) =>
                {
                    Debug.Log("----- DISCORD IN GET OAUTH");
                    if (oAuthResult == Result.Ok)
                    {
                        User discordUser = discordUtility.userManager.GetCurrentUser();
                        Debug.Log("Discord Access Token received");
                        Debug.Log("Discord ID: " + discordUser.Id.ToString());
                        Debug.Log("Discord AVATAR: " + discordUser.Avatar);

                        GSRequestData data = new GSRequestData();
                        data.AddString("discordUserId", discordUser.Id.ToString());
                        data.AddString("discordToken", oauth2Token.AccessToken);
                        data.AddString("avatarUrl", CreateAvatarUrl(discordUser.Id.ToString(), discordUser.Avatar));

                        // SuccessfulLogin runs before loginSuccess is set to true. Because of
                        // that, onSuccess only runs after the account, the cached profile and the
                        // Authed status are in place.
                        new DiscordAuthentication()
                            .SetId(discordUser.Id.ToString())
                            .SetDisplayName(discordUser.Username)
                            .SetScriptData(data)
                            .Send((AuthenticationResponse success) =>
                        {
                            Debug.Log("---- SUCESS DEVICE AUTH ----");
                            Debug.Log("---- USERID: " + success.UserId);
                            Debug.Log("---- DisplayName: " + success.DisplayName);
                            Debug.Log("---- New Player: " + success.NewPlayer);
                            Debug.Log("---- GS AUTH TOKEN RECEIVED");
                            // The response script data must contain a "profile" object, which is
                            // deserialized into the Profile.
                            GameLogic.Profile profile = CreateProfileFromGSData(success.ScriptData);
                            SuccessfulLogin(success.AuthToken, Account.Type.Discord, profile);
                            loginSuccess = true;

                        }, (AuthenticationResponse error) =>
                        {
                            Debug.Log("---- ERROR DEVICE AUTH ----");
                            loginSuccess = false;
                        });
                    }
                    else
                    {
                        loginSuccess = false;
                    }
                });
                Debug.Log("----- DISCORD AFTER GET OAUTH");
            }
            else
            {
                loginSuccess = true;
            }

            // Waits until one of the callbacks above has set loginSuccess.
            yield return new WaitUntil(() => loginSuccess != null);
            if (loginSuccess.Value) onSuccess();
            else {
                // The placeholder account is created before the NotAuthed status is raised, so
                // status listeners already see an account.
                UnsuccessfulLogin();
                UpdateAuthStatus(AuthStatus.NotAuthed);
                onFailure();
            }
        }

        bool DiscordFriendMatch (Account friend, Relationship discordRelationship)
        {
            return friend.type == Account.Type.Discord && friend.externalId == discordRelationship.User.Id.ToString();
        }

        /// <summary>
        /// Returns null when the avatar hash is null or empty, and GetAvatar then returns without
        /// making a request. Otherwise it builds a PNG URL from the user id and the hash.
        /// </summary>
        private string CreateAvatarUrl(string discordId, string avatar)
        {
            string url = null;
            if (!string.IsNullOrEmpty(avatar))
            {
                url = string.Format("https://cdn.discordapp.com/avatars/{0}/{1}.png", discordId, avatar);
            }

            return url;
        }

        public override void RefreshFriendsList(Action<List<Account>> successCallback, Action errorCallback)
        {
            Debug.Log("----- DISCORD BEFORE FILTER");
            // Filter limits what Count and GetAt return to friend relationships, so it has to run
            // before the loops below index into them.
            discordUtility.relationshipManager.Filter((ref Relationship relationship) =>
            {
                return relationship.Type == RelationshipType.Friend;
            });
            Debug.Log("----- DISCORD AFTER FILTER");


            // Runs backwards so that RemoveAt does not shift entries that have not been checked
            // yet. A friend is dropped when its cached profile's Discord id matches no current
            // Discord friend.
            for (int i = friends.Count - 1; i >= 0; i--)
            {
                Account friend = friends[i];
                bool found = false;
                for (int j = 0; j < discordUtility.relationshipManager.Count(); j++)
                {
                    Relationship discordRelationship = discordUtility.relationshipManager.GetAt((UInt32)j);
                    if (friend.profile.externalIds.discord == discordRelationship.User.Id.ToString())
                    {
                        found = true;
                        break;
                    }
                }

                if (!found) friends.RemoveAt(i);
            }

            // Collects every Discord friend's id, including friends already in the list, so all of
            // their cached profiles are refreshed.
            List<string> ids = new List<string>();
            for (int i = 0; i < discordUtility.relationshipManager.Count(); i++)
            {
                Relationship discordRelationship = discordUtility.relationshipManager.GetAt((UInt32)i);
                ids.Add(discordRelationship.User.Id.ToString());
            }
            // With no Discord friends no profile request is sent, and successCallback is
            // called directly on that path.
            if (ids.Count > 0)
            {
                // Each returned profile adds a Discord-type account if no friend with that player
                // id exists yet. FriendListUpdated and successCallback run only after all profiles
                // are processed. On error only errorCallback runs.
                FetchProfiles("discordIds", ids, false, profile => {
                    UpdateFriendFromProfile(profile, Account.Type.Discord);
                }, profiles => {
                    FriendListUpdated(new FriendListUpdatedEventArgs(friends));
                    if (successCallback != null) successCallback(friends);
                }, errorCallback);
            }
            else
            {
                FriendListUpdated(new FriendListUpdatedEventArgs(friends));
                if (successCallback != null) successCallback(friends);
            }
        }
        public override void Update()
        {
            discordUtility.Update();
        }

        public override void Dispose()
        {
            discordUtility.Dispose();
        }
    }
}
