/*
 * Holds per-player totals accumulated across the games of a match by Tracker.GenerateMatchStats,
 * keyed by playerId. The time-per-type fields and the cached external id are not serialized.
 */
using Newtonsoft.Json;

namespace GameLogic.Stats;

[JsonObject(MemberSerialization.OptIn)]
public class PlayerMatchStats
{
    [JsonProperty] public string nickname;
    [JsonProperty] public int inputID; // the physical essential input id of the player's controller
    [JsonProperty] public int actorNr;
    [JsonProperty] public string playerId; // unique PlayerID for the player (e.g., GameSparksPlayerID)

    private string _externalPlayerId;

    /// <summary>
    /// Computed from playerId through Player.GetUserId on first read, then cached. A later change
    /// to playerId does not refresh it, and a null result is recomputed on the next read.
    /// </summary>
    public string externalPlayerId
    {
        get
        {
            if (this._externalPlayerId == null)
            {
                this._externalPlayerId = Player.GetUserId(this.playerId);
            }

            return this._externalPlayerId;
        }
    }

    [JsonProperty] public bool dropped;
    [JsonProperty] public int kills;
    [JsonProperty] public uint ping;
    [JsonProperty] public int queenKills;
    [JsonProperty] public int deaths;
    [JsonProperty] public int berries;
    [JsonProperty] public int glances;
    [JsonProperty] public float snail;
    [JsonProperty] public int snailDeaths;
    [JsonProperty] public int berryThrowIns;
    [JsonProperty] public int mostQueenKillsInAMatch;
    [JsonProperty] public int mostKillsPerLife;
    /// <summary>
    /// Set when a player deposits exactly the game's berriesNeeded in one game, and never cleared
    /// afterwards.
    /// </summary>
    [JsonProperty] public bool allBerriesInSingleGame;
    [JsonProperty] public Team.Color team;
    [JsonProperty] public Entity.EntityType entityType;
    [JsonProperty] public Entity.EntitySkin entitySkin;
    public float timeSpentAsRunnerSeconds;
    public float timeSpentAsWarriorSeconds;
    public float timeSpentAsQueenSeconds;
}
