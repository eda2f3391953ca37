using System;
using System.Collections;
using GameSparks.Core;
using GameLogic;
using GameLogic.WebService.Model;
using Newtonsoft.Json;
using UnityEngine;

namespace BradeVik.KillerQueenX
{
    public class SwitchClient : GameSparksBasePlatformClient
    {
        /// <summary>
        /// This empty override means no base Init work runs for this client.
        /// </summary>
        public override void Init()
        {
        }

        /// <summary>
        /// The console's account service is not part of this build, so sign-in fails and the game
        /// plays offline.
        /// </summary>
        public override IEnumerator DoLoginFlow(bool isStartup, Action onSuccess, Action onFailure, bool onlineServicePrompt)
        {
            UnsuccessfulLogin();
            UpdateAuthStatus(AuthStatus.NotAuthed);
            onFailure();
            yield break;
        }
    }
}
