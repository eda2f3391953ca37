/*
 * Collects statistics for a match made of several games. The event methods are keyed by actorNr
 * and inputID and forward to currentGame, the GameStats for the game in progress, skipping the
 * call when it is null. EndGame finalizes that game, folds each player's totals into
 * playerMatchStats by playerId, appends the winner to gameWinners and starts a fresh GameStats.
 * Only fields marked JsonProperty travel through Serialize and Deserialize, so currentGame stays
 * local.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using GameLogic.Math;
using GameLogic.Utility;

namespace GameLogic.Stats;

[JsonObject(MemberSerialization.OptIn)]
public class Tracker
{
    /// <summary>
    /// After each GenerateMatchStats the order is: active players, then the server's actor, then
    /// dropped players, then players absent from the last game.
    /// </summary>
    [JsonProperty] public List<PlayerMatchStats> playerMatchStats;
    [JsonProperty] public List<Team.Color> gameWinners;
    [JsonProperty] public List<int> mapPool;
    [JsonProperty] public MatchType matchType;
    [JsonProperty] public List<Profile> profiles;
    /// <summary>
    /// Not serialized. EndGame and Reset replace it, and EndGame and GenerateMatchStats read it
    /// without a null check.
    /// </summary>
    public GameStats currentGame;

    public int redTeamScore
    {
        get { return this.GetTeamScore(Team.Red); }
    }

    public int blueTeamScore
    {
        get { return this.GetTeamScore(Team.Blue); }
    }

    /// <summary>
    /// The score is the number of games won: gameWinners [Red, Blue, Red] gives Red 2 and Blue 1.
    /// </summary>
    private int GetTeamScore(Team.Color teamColor)
    {
        int teamScore = 0;
        for (int i = 0; i < this.gameWinners.Count; i++)
        {
            if (this.gameWinners[i] == teamColor)
            {
                teamScore++;
            }
        }

        return teamScore;
    }

    /// <summary>
    /// mapPool is left null here and is only set by GenerateMatchStats.
    /// </summary>
    public Tracker()
    {
        this.currentGame = new GameStats();
        this.playerMatchStats = new List<PlayerMatchStats>();
        this.gameWinners = new List<Team.Color>();
        this.profiles = new List<Profile>();
    }

    public void MarkHeadShotVictory()
    {
        this.currentGame.headShotVictory = true;
    }

    /// <summary>
    /// The game's current serverTime becomes the player's join time, which starts their
    /// time-per-type clock.
    /// </summary>
    public void AddPlayer(Game game, int actorNr, int inputID, Team.Color team)
    {
        if (this.currentGame != null)
        {
            this.currentGame.AddPlayer(game, actorNr, inputID, team, game.gameState.serverTime);
        }
    }

    /// <summary>
    /// Marks only the current game's entries as dropped and leaves playerMatchStats untouched,
    /// unlike DropPlayer. GenerateMatchStats later copies each game entry's dropped flag into the
    /// match entry.
    /// </summary>
    public void DropAllPlayersOnTeam(Team.Color team)
    {
        if (this.currentGame != null)
        {
            for (int i = 0; i < this.currentGame.playerStats.Count; i++)
            {
                var targetStats = this.currentGame.playerStats[i];
                if (targetStats.team == team)
                {
                    targetStats.dropped = true;
                }
            }
        }
    }

    /// <summary>
    /// Match entries are matched on actorNr and inputID together, and every matching entry is
    /// flagged.
    /// </summary>
    public void DropPlayer(int actorNr, int inputID, float serverTime)
    {
        // modify the game stats
        if (this.currentGame != null)
        {
            this.currentGame.DropPlayer(actorNr, inputID, serverTime);
        }

        // modify the match stats
        for (int i = 0; i < this.playerMatchStats.Count; i++)
        {
            var matchStats = this.playerMatchStats[i];
            if (matchStats.actorNr == actorNr && matchStats.inputID == inputID)
            {
                matchStats.dropped = true;
            }
        }
    }

    public void IncrementBerryDepositCount(int actorNr, int inputID, bool thrownIn)
    {
        if (this.currentGame != null)
        {
            this.currentGame.IncrementBerryDepositCount(actorNr, inputID, thrownIn);
        }
    }

    public void UpdateSnailDistance(int actorNr, int inputID, Vector2 snailPos)
    {
        if (this.currentGame != null)
        {
            this.currentGame.UpdateSnailDistance(actorNr, inputID, snailPos);
        }
    }

    public void ResetCurrentPlayerStats(int actorNr, int inputID)
    {
        if (this.currentGame != null)
        {
            this.currentGame.ResetCurrentPlayerStats(actorNr, inputID);
        }
    }

    public void IncrementKillCount(int actorNr, int inputID, Attack.Type attackType, bool queenKill)
    {
        if (this.currentGame != null)
        {
            this.currentGame.IncrementKillCount(actorNr, inputID, attackType, queenKill);
        }
    }

    public void IncrementWarriorAndQueenDeathCount(int actorNr, int inputID, float serverTime)
    {
        if (this.currentGame != null)
        {
            this.currentGame.IncrementWarriorAndQueenDeathCount(actorNr, inputID, serverTime);
        }
    }

    public void IncrementWorkerDeathCount(int actorNr, int inputID, float serverTime, bool snailDeath = false)
    {
        if (this.currentGame != null)
        {
            this.currentGame.IncrementWorkerDeathCount(actorNr, inputID, serverTime, snailDeath);
        }
    }

    /// <summary>
    /// Returns null when there is no current game or the player has no stats in it.
    /// </summary>
    public PlayerGameStats GetCurrentGamePlayerStats(int actorNr, int inputID)
    {
        PlayerGameStats stats = null;
        if (this.currentGame != null)
        {
            stats = this.currentGame.GetPlayerStats(actorNr, inputID);
        }

        return stats;
    }

    /// <summary>
    /// Raises both the current and the total glance counters. An unknown player is ignored.
    /// </summary>
    public void IncrementGlanceCount(int actorNr, int inputID)
    {
        if (this.currentGame != null)
        {
            var stats = this.currentGame.GetPlayerStats(actorNr, inputID);
            if (stats != null)
            {
                stats.currentGlanceCount++;
                stats.totalGlanceCount++;
            }
        }
    }

    /// <summary>
    /// Closes the timing interval for the previous type before switching to Warrior. The reverse
    /// order would credit that time to Warrior.
    /// </summary>
    public void UpdateTransformationStats(int actorNr, int inputID, float serverTime)
    {
        var stats = GetCurrentGamePlayerStats(actorNr, inputID);
        if (stats != null)
        {
            stats.CalcAndResetTimeAsType(serverTime);
            stats.entityType = Entity.EntityType.Warrior;
        }
    }

    /// <summary>
    /// Must run after the game's final snail distance, time per type and berriesNeeded are settled,
    /// which EndGame does first.
    /// </summary>
    public void GenerateMatchStats(GameState gameState)
    {
        // Copies the pool, so later changes to gameState.mapPool do not show here.
        this.mapPool = gameState.mapPool.ToList();
        // Appends this game's winning team; redTeamScore and blueTeamScore count these entries.
        this.gameWinners.Add(gameState.matchState.endGameState.team);
        var playerStatsNotDropped = new List<PlayerMatchStats>();
        var serverPlayerStats = new List<PlayerMatchStats>();
        var playerStatsDropped = new List<PlayerMatchStats>();
        // Players are matched to match entries by playerId, so a player who returns with a
        // different actorNr or inputID keeps a single entry.
        for (int i = 0; i < this.currentGame.playerStats.Count; i++)
        {
            var gameStats = this.currentGame.playerStats[i];

            // first, check if this player already has existing match stats
            PlayerMatchStats matchStats = null;
            for (int j = 0; j < this.playerMatchStats.Count; j++)
            {
                var existingStats = this.playerMatchStats[j];
                if (existingStats.playerId == gameStats.playerId)
                {
                    matchStats = existingStats;
                    break;
                }
            }

            // not in the list of existing player match stats, add it
            if (matchStats == null)
            {
                // Identity and ping are copied only when the player first appears, so later games
                // keep the first game's ping.
                matchStats = new PlayerMatchStats();
                matchStats.inputID = gameStats.inputID;
                matchStats.actorNr = gameStats.actorNr;
                matchStats.playerId = gameStats.playerId;
                matchStats.nickname = gameStats.nickname;
                matchStats.ping = gameStats.ping;
                this.playerMatchStats.Add(matchStats);
            }

            // Skin, type, dropped and team reflect the latest game, while the counters add to
            // running totals.
            matchStats.entitySkin = gameStats.entitySkin;
            matchStats.entityType = gameStats.entityType;
            matchStats.dropped = gameStats.dropped;
            matchStats.kills += gameStats.totalKillCount;
            matchStats.queenKills += gameStats.totalQueenKillCount;
            matchStats.deaths += gameStats.totalDeathCount;
            matchStats.berries += gameStats.totalBerryDeposits;
            matchStats.berryThrowIns += gameStats.totalBerryThrowIns;
            matchStats.glances += gameStats.totalGlanceCount;
            // Each game's distance is rounded before summing: 12.6 and 7.4 add 13 and 7, giving
            // 20.
            matchStats.snail += (float)System.Math.Round(gameStats.totalSnailDistance);
            matchStats.team = gameStats.team;
            matchStats.snailDeaths += gameStats.totalSnailDeaths;
            matchStats.timeSpentAsRunnerSeconds += gameStats.timeSpentAsRunnerSeconds;
            matchStats.timeSpentAsWarriorSeconds += gameStats.timeSpentAsWarriorSeconds;
            matchStats.timeSpentAsQueenSeconds += gameStats.timeSpentAsQueenSeconds;

            if (gameStats.totalQueenKillCount > matchStats.mostQueenKillsInAMatch)
            {
                matchStats.mostQueenKillsInAMatch = gameStats.totalQueenKillCount;
            }

            if (gameStats.mostKillsPerLife > matchStats.mostKillsPerLife)
            {
                matchStats.mostKillsPerLife = gameStats.mostKillsPerLife;
            }

            // The berriesNeeded > 0 check stops a game with no deposit targets from flagging every
            // player who deposited nothing. Once set, the flag stays true.
            if (gameStats.totalBerryDeposits == this.currentGame.berriesNeeded && this.currentGame.berriesNeeded > 0)
            {
                matchStats.allBerriesInSingleGame = true;
            }

            // divide the stats into categories for sorting, so we can see players who dropped or report the server's stats last
            if (matchStats.dropped)
            {
                playerStatsDropped.Add(matchStats);
            }
            else
            {
                if (matchStats.actorNr == Game.ServerActorNr)
                {
                    serverPlayerStats.Add(matchStats);
                }
                else
                {
                    playerStatsNotDropped.Add(matchStats);
                }
            }
        }

        // sorts the player stats
        {
            // After these appends the list holds every player from this game, so the search below
            // also finds server and dropped entries.
            playerStatsNotDropped.AddRange(serverPlayerStats);
            playerStatsNotDropped.AddRange(playerStatsDropped);
        }

        // it's possible that a player that was previously in the match joined a new game in a new party and never rejoined the game
        // however, we know they played in the game, so we still need to include their stats
        // find any player that were in a previous game and track them
        for (int i = 0; i < this.playerMatchStats.Count; i++)
        {
            var existingPlayerStats = this.playerMatchStats[i];
            bool foundPlayerId = false;
            for (int j = 0; j < playerStatsNotDropped.Count; j++)
            {
                var notDroppedStats = playerStatsNotDropped[j];
                if (notDroppedStats.playerId == existingPlayerStats.playerId)
                {
                    foundPlayerId = true;
                    break;
                }
            }

            // didn't find the player id in the existing stats, so it must only exist in the old data (they didn't participate in the next game)
            // note that we do not put this into the existing dropped stats list.. this will make some players be sorted so that
            // the dropped player appears second to last still.
            if (!foundPlayerId)
            {
                playerStatsNotDropped.Add(existingPlayerStats);
            }
        }

        // Replaces the list as a whole; the entries are the same objects, only reordered.
        this.playerMatchStats = playerStatsNotDropped;
    }

    public void MarkSnailDisengaged()
    {
        if (this.currentGame != null)
        {
            this.currentGame.snailDisengaged = true;
        }
    }

    /// <summary>
    /// berriesNeeded is taken from the red team's deposit count and applied to every player.
    /// currentGame is dereferenced here without a check, so it must be non-null. Afterwards, a new
    /// GameStats receives the next game's events.
    /// </summary>
    public void EndGame(Game game)
    {
        this.currentGame.berriesNeeded = game.gameState.redTeam.berryDepositIDs.Count;
        this.currentGame.UpdateFinalSnailDistance(game);
        this.currentGame.UpdateFinalTimeSpentAsType(game);
        this.GenerateMatchStats(game.gameState);
        this.currentGame = new GameStats();
    }

    public void UpdatePlayerPings(Game game)
    {
        if (this.currentGame != null)
        {
            this.currentGame.UpdatePlayerPings(game);
        }
    }

    /// <summary>
    /// Clears the per-match data but keeps mapPool and matchType.
    /// </summary>
    public void Reset()
    {
        this.currentGame = new GameStats();
        this.playerMatchStats.Clear();
        this.gameWinners.Clear();
        this.profiles.Clear();
    }

    /// <summary>
    /// Only JsonProperty fields are written, so currentGame does not survive a round trip.
    /// </summary>
    public byte[] Serialize()
    {
        var json = GameLogic.Utility.JsonSerializer.Serialize(this);
        return json;
    }

    /// <summary>
    /// A deserialized Tracker gets its currentGame from the parameterless constructor.
    /// </summary>
    public static Tracker Deserialize(byte[] bytes)
    {
        Tracker output = GameLogic.Utility.JsonSerializer.DeserializeFromBytes<Tracker>(bytes);
        return output;
    }
}
