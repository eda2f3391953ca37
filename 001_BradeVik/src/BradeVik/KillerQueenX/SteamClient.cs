using System;
using System.Collections;
using GameLogic;
using GameSparks.Api.Requests;
using GameSparks.Core;
using UnityEngine;

namespace BradeVik.KillerQueenX
{
    /// <summary>
    /// The desktop platform client. The Steam API is not part of this build, so the steam manager
    /// prefab is not used and sign-in goes to the backend as a device authentication. When the
    /// backend does not answer, the client is left with a placeholder account and NotAuthed, and
    /// the game plays offline.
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
    }
}
