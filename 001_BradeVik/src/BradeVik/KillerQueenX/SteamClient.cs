using System;
using System.Collections;
using System.Collections.Generic;
using GameLogic;
using GameSparks.Api.Requests;
using GameSparks.Core;
using UnityEngine;

namespace BradeVik.KillerQueenX
{
    /// <summary>
    /// The desktop platform client. The Steam API is not part of this build, so the steam manager
    /// prefab is not used and sign-in goes to the backend as a device authentication: the device is
    /// this machine's user, or the account that --account-name names on it, so two clients on one
    /// machine can be two players. When the backend does not answer, the client is left with a
    /// placeholder account and NotAuthed, and the game plays offline.
    /// </summary>
    public class SteamClient : GameSparksBasePlatformClient
    {
        public SteamClient(GameObject steamManagerPrefab)
        {
        }

        public override void Init()
        {
            appId = "YOUR_STEAM_APP_ID";
        }

        public override IEnumerator DoLoginFlow(bool isStartup, Action onSuccess, Action onFailure, bool onlineServicePrompt)
        {
            GS.Instance.Reconnect();
            UpdateAuthStatus(AuthStatus.WaitingForAuth);

            // Null while the request is out; each callback sets it, so the wait below always ends.
            bool? loginSuccess = null;
            new DeviceAuthenticationRequest()
                .SetDeviceId(SystemInfo.deviceName + "/" + GetUsername())
                .SetDisplayName(GetUsername())
                .SetMaxResponseTimeInMillis(5000)
                .Send((success) =>
                {
                    Profile profile = CreateProfileFromGSData(success.ScriptData);
                    SuccessfulLogin(success.AuthToken, Account.Type.Steam, profile);
                    loginSuccess = true;
                }, (error) =>
                {
                    Debug.Log("---- STEAM CLIENT AUTH FAILURE ----");
                    loginSuccess = false;
                });

            while (loginSuccess == null) { yield return null; }

            if (loginSuccess.Value)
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
        /// Steam's persona name isn't here: the account that --account-name names, else the user
        /// signed in to this machine.
        /// </summary>
        protected override string GetUsername()
        {
            string accountName = GameManager.GMInstance.cvars.testAccountName;
            return string.IsNullOrWhiteSpace(accountName) ? Environment.UserName : accountName;
        }

        /// <summary>
        /// Steam's friends aren't here: the list holds the friends the client has (none), as
        /// MockClient answers with its own.
        /// </summary>
        public override void RefreshFriendsList(Action<List<Account>> successCallback, Action errorCallback)
        {
            FriendListUpdated(new FriendListUpdatedEventArgs(friends));
            successCallback?.Invoke(friends);
        }

        /// <summary>
        /// Ownership is Steam's to show, and Steam isn't here: it is refused.
        /// </summary>
        public override IEnumerator ValidateOwnership(Action valid, Action invalid)
        {
            invalid();
            yield break;
        }
    }
}
