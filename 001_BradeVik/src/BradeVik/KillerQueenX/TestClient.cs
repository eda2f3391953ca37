/*
 * Signs into GameSparks with a test account named by a cvar. Credentials, avatar, rating and
 * friend profiles come from a local JSON file. If authentication fails, the client registers the
 * account with the same credentials instead. Friends from the file are put into the profile cache
 * and into the inherited friends list, which RefreshFriendsList later refreshes through
 * FetchProfiles. Saves are plain files under the persistent data path.
 */
using GameSparks.Core;
using GameLogic;
using GameLogic.WebService.Model;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MiteVik;
using UnityEngine;

namespace BradeVik.KillerQueenX
{
    /// <summary>
    /// Mirrors the JSON test file: a list of accounts, each with login fields inherited from
    /// Account plus role, avatar URL, ranked rating and a list of friends carrying full profiles.
    /// </summary>
    public class TestData
    {
        public class TestAccount : Account
        {
            public int role;
            public string avatarUrl;
            public float rankedMMR;
            public List<TestFriend> friends;
        }

        public class TestFriend
        {
            public Profile profile;
        }

        public List<TestAccount> accounts;

        /// <summary>
        /// Returns the first account whose username matches exactly (case-sensitive), or null if
        /// none does.
        /// </summary>
        public TestAccount FindAccount(string username)
        {
            foreach(var acct in accounts)
            {
                if(acct.username == username)
                {
                    return acct;
                }
            }
            return null;
        }
    }

    public class TestClient : GameSparksBasePlatformClient
    {
        public override void Init()
        {
            Debug.Log("---- USING TEST CLIENT ----");
        }

        /// <summary>
        /// With friends present, profiles are fetched by "playerIds" without rank and each one
        /// updates its matching friend. After the batch succeeds, the update event is raised and
        /// successCallback runs. A fetch error goes only to errorCallback, with no event. With no
        /// friends, the event and callback fire at once.
        /// </summary>
        public override void RefreshFriendsList(Action<List<Account>> successCallback, Action errorCallback)
        {
            var friendIds = new List<string>(from x in friends select x.userId);
            if(friendIds.Count > 0)
            {
                FetchProfiles("playerIds", friendIds, false, (Profile profile) =>
                {
                    UpdateFriendFromProfile(profile, Account.Type.Test);
                }, (List<Profile> profiles) =>
                {
                    FriendListUpdated(new FriendListUpdatedEventArgs(friends));
                    if (successCallback != null)
                    {
                        successCallback(friends);
                    }
                }, errorCallback);
            }
            else
            {
                FriendListUpdated(new FriendListUpdatedEventArgs(friends));
                if (successCallback != null)
                {
                    successCallback(friends);
                }
            }
        }

        /// <summary>
        /// Replaces the inherited account directly, without any authentication round trip.
        /// </summary>
        public void SetAccount(TestData.TestAccount account)
        {
            this.account = account;
        }

        /// <summary>
        /// Flow: reconnect, pick the account name, load test data, rebuild friends, then
        /// authenticate or register and poll until one finishes. Success calls onSuccess; every
        /// failure path resets the auth state and calls onFailure.
        /// </summary>
        public override IEnumerator DoLoginFlow(bool isStartup, Action onSuccess, Action onFailure, bool onlineServicePrompt)
        {
            GS.Instance.Reconnect();
            GameManager.GMInstance.partyManager.isTestAccount = true;
            // Listeners see WaitingForAuth until the outcome below is known.
            UpdateAuthStatus(AuthStatus.WaitingForAuth);
            // Three states: null means a request is still pending, true means logged in, false
            // means failed.
            bool? loginSuccess = null;
            GameManager gMInstance = GameManager.GMInstance;
            string username;
            // A blank cvar gets a default name chosen from the USER environment variable. It is
            // written back into the cvar, so later logins reuse that name.
            if (StringExtensions.IsNullOrWhitespace(gMInstance.cvars.testAccountName))
            {
                if (Environment.GetEnvironmentVariable("USER") == "devuser-one")
                {
                    gMInstance.cvars.testAccountName = "alpha-test-1";
                }
                else if (Environment.GetEnvironmentVariable("USER") == "devuser-two")
                {
                    gMInstance.cvars.testAccountName = "beta-test-1";
                }
                else
                {
                    gMInstance.cvars.testAccountName = "gamma-test-1";
                }
            }
            username = gMInstance.cvars.testAccountName;

            if (username != null)
            {
                // Paths are relative to the working directory. TestData.json wins over the sample,
                // and if neither exists ReadAllText throws.
                var testDataJson = System.IO.File.Exists("TestData.json") ? "TestData.json" : "TestData.json.sample";
                var testData = JsonConvert.DeserializeObject<TestData>(System.IO.File.ReadAllText(testDataJson));
                var testAccount = testData.FindAccount(username);
                // Cleared before repopulating so repeated logins do not duplicate friends. An
                // unknown account leaves the list empty.
                friends.Clear();
                if (testAccount != null)
                {
                    // Each friend's profile goes into the shared cache, and the friend entry
                    // itself is an Account with only userId set.
                    foreach (var testFriend in testAccount.friends)
                    {
                        var profile = testFriend.profile;
                        GameManager.GMInstance.profileCache.AddProfileToCache(profile);
                        var friend = new Account();
                        friend.userId = profile.playerId;
                        friends.Add(friend);
                    }
                }
                if (testAccount != null)
                {
                    appId = "test-app-id";
                    var localUserName = testAccount.username;
                    var localPassword = testAccount.password;
                    Debug.Log("Using test account: " + localUserName);
                    // avatarUrl is always sent. rankedMMR is only sent when it is above zero, so a
                    // rating of 0 from the file is omitted.
                    GSRequestData requestData = new GSRequestData();
                    requestData.AddString("avatarUrl", testAccount.avatarUrl);
                    if(testAccount.rankedMMR > 0)
                    {
                        requestData.AddNumber("rankedMMR", testAccount.rankedMMR);
                    }

                    // Authentication times out after 5000 ms. Its error handler tries registration
                    // (2000 ms timeout), so a first-time test name is created automatically.
                    // Either success path sets the account, builds the profile from the response's
                    // script data and calls SuccessfulLogin.
                    new GameSparks.Api.Requests.AuthenticationRequest()
                        .SetUserName(localUserName)
                        .SetPassword(localPassword)
                        .SetScriptData(requestData)
                        .SetMaxResponseTimeInMillis(5000)
                        .Send(success =>
                        {
                            Profile profile = CreateProfileFromGSData(success.ScriptData);

                            account = testAccount;
                            SuccessfulLogin(success.AuthToken, Account.Type.Test, profile);
                            loginSuccess = true;
                        }, error =>
                        {
                            Debug.Log("---- AUTH FAILURE, CREATE ACCOUNT ----");
                            new GameSparks.Api.Requests.RegistrationRequest()
                                .SetUserName(localUserName)
                                .SetPassword(localPassword)
                                .SetDisplayName(localUserName)
                                .SetMaxResponseTimeInMillis(2000)
                                .Send(success =>
                                {
                                    Debug.Log("--- REGISTER SUCCESS ----");
                                    account = testAccount;
                                    Profile profile = CreateProfileFromGSData(success.ScriptData);
                                    SuccessfulLogin(success.AuthToken, Account.Type.Test, profile);
                                    loginSuccess = true;
                                }, (regError) =>
                                {
                                    Debug.Log("--- REGISTER FAILURE ----");
                                    loginSuccess = false;
                                });
                        });
                    // Yields one frame at a time until a request callback sets loginSuccess. The
                    // loop itself has no timeout and relies on the request timeouts above.
                    while (loginSuccess == null) { yield return null; }
                }
                else
                {
                    Debug.LogError("Could not locate test account: " + username);
                    loginSuccess = false;
                }
            }
            else
            {
                Debug.LogError("No account name");
                loginSuccess = false;
            }

            // A null result counts as failure here.
            if (loginSuccess ?? false)
            {
                onSuccess();
            }
            else
            {
                UnsuccessfulLogin();
                UpdateAuthStatus(AuthStatus.NotAuthed);
                onFailure();
            }
        }

        /// <summary>
        /// Writes to persistentDataPath/Saves/fileName, creating the folder if needed and
        /// overwriting any existing file. Any IO exception is logged and reported as
        /// GenericFailure.
        /// </summary>
        public override void QueueSave(string fileName, byte[] saveData, Action onSuccess, Action<SaveOpResult> onFailure)
        {
            try
            {
                string saveSlotPath = Application.persistentDataPath + "/Saves/";
                if (!System.IO.Directory.Exists(saveSlotPath))
                {
                    System.IO.Directory.CreateDirectory(saveSlotPath);
                }
                System.IO.File.WriteAllBytes(saveSlotPath + fileName, saveData);
                if (onSuccess != null)
                {
                    onSuccess();
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("QueueSave Exception: " + ex.Message);
                onFailure(SaveOpResult.GenericFailure);
            }
        }

        /// <summary>
        /// A missing file is not a failure. For example, loading a name that was never saved calls
        /// onSuccess(null). Only exceptions reach onFailure.
        /// </summary>
        public override void LoadSave(string fileName, Action<byte[]> onSuccess, Action<LoadOpResult> onFailure)
        {
            try
            {
                string saveSlotPath = Application.persistentDataPath + "/Saves/" + fileName;
                byte[] fileData = null;
                if (System.IO.File.Exists(saveSlotPath))
                {
                    fileData = System.IO.File.ReadAllBytes(saveSlotPath);
                }
                onSuccess(fileData);
            }
            catch (Exception ex)
            {
                Debug.LogError("LoadSave Exception: " + ex.Message);
                onFailure(LoadOpResult.GenericFailure);
            }
        }
    }
}
