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
    }
}
