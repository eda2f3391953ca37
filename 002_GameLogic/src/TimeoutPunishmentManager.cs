using System.Net.Http;
using System.Text;
using GameLogic.Interfaces;
using Newtonsoft.Json.Linq;

namespace GameLogic {
    /// <summary>
    /// What the server does with a ranked player who left for good: the web service at the server's
    /// webserviceUrl is told, and keeps the player out of ranked play for a while (the profile's
    /// timeoutExpiration, which the player's ranked tickets are refused by).
    /// </summary>
    public class TimeoutPunishmentManager : ITimeoutPunishmentManager {
        static readonly HttpClient http = new HttpClient();

        public void SetTimeout(GameServer gameServer, string externalPlayerId) {
            var body = new JObject { { "playerId", externalPlayerId } }.ToString();
            http.PostAsync(gameServer.webserviceUrl + "/rankedtimeout", new StringContent(body, Encoding.UTF8, "application/json"));
        }
    }
}
