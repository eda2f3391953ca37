using System.Collections.Generic;
using GameLogic.Math;

namespace GameLogic.Stats;

/// <summary>
/// Stats for the game in progress: one PlayerGameStats per player, found by actorNr and inputID,
/// and how the game ended. Tracker passes the match's events on to it and folds it into the match
/// totals at EndGame. Events for a player that was never added are ignored.
/// </summary>
public class GameStats
{
    public List<PlayerGameStats> playerStats = new List<PlayerGameStats>();
    public int berriesNeeded;
    public GameState.WinCondition winCondition;
    public bool headShotVictory;
    public bool snailDisengaged;

    /// <summary>
    /// A player is listed once. Ranked players are added before the match and again when their
    /// entity is created; the second call only takes the team given.
    /// </summary>
    public void AddPlayer(Game game, int actorNr, int inputID, Team.Color team, float serverTime)
    {
        var stats = this.GetPlayerStats(actorNr, inputID);
        if (stats == null)
        {
            var player = game.gameState.GetPlayer(actorNr, inputID);
            if (player == null)
            {
                return;
            }

            stats = new PlayerGameStats(player, serverTime);
            this.playerStats.Add(stats);
        }

        stats.team = team;
    }

    /// <summary>
    /// The player's time in its role is booked up to the drop; a dropped player's clock is not
    /// read again at the end of the game.
    /// </summary>
    public void DropPlayer(int actorNr, int inputID, float serverTime)
    {
        var stats = this.GetPlayerStats(actorNr, inputID);
        if (stats != null && !stats.dropped)
        {
            stats.dropped = true;
            stats.CalcAndResetTimeAsType(serverTime);
        }
    }

    public PlayerGameStats GetPlayerStats(int actorNr, int inputID)
    {
        for (int i = 0; i < this.playerStats.Count; i++)
        {
            var stats = this.playerStats[i];
            if (stats.actorNr == actorNr && stats.inputID == inputID)
            {
                return stats;
            }
        }

        return null;
    }

    /// <summary>
    /// Every berry counts as a deposit; one thrown into the deposit counts as a throw-in too.
    /// </summary>
    public void IncrementBerryDepositCount(int actorNr, int inputID, bool thrownIn)
    {
        var stats = this.GetPlayerStats(actorNr, inputID);
        if (stats != null)
        {
            stats.currentBerryDeposits++;
            stats.totalBerryDeposits++;
            if (thrownIn)
            {
                stats.currentBerryThrowIns++;
                stats.totalBerryThrowIns++;
            }
        }
    }

    public void UpdateSnailDistance(int actorNr, int inputID, Vector2 snailPos)
    {
        var stats = this.GetPlayerStats(actorNr, inputID);
        if (stats != null)
        {
            stats.UpdateSnailDistance(snailPos);
        }
    }

    /// <summary>
    /// Called when the player dies: the current* counters count one life.
    /// </summary>
    public void ResetCurrentPlayerStats(int actorNr, int inputID)
    {
        var stats = this.GetPlayerStats(actorNr, inputID);
        if (stats != null)
        {
            stats.currentKillCount = 0;
            stats.currentQueenKillCount = 0;
            stats.currentBerryDeposits = 0;
            stats.currentBerryThrowIns = 0;
            stats.currentGlanceCount = 0;
            stats.currentSnailDistance = 0f;
        }
    }

    public void IncrementKillCount(int actorNr, int inputID, Attack.Type attackType, bool queenKill)
    {
        var stats = this.GetPlayerStats(actorNr, inputID);
        if (stats != null)
        {
            stats.currentKillCount++;
            stats.totalKillCount++;
            if (queenKill)
            {
                stats.currentQueenKillCount++;
                stats.totalQueenKillCount++;
            }

            int weaponKills;
            stats.killsPerWeaponMap.TryGetValue(attackType, out weaponKills);
            stats.killsPerWeaponMap[attackType] = weaponKills + 1;

            if (stats.currentKillCount > stats.mostKillsPerLife)
            {
                stats.mostKillsPerLife = stats.currentKillCount;
            }
        }
    }

    /// <summary>
    /// The time alive is booked to the role. A warrior comes back as a runner, as
    /// MatchGameMode.RespawnPlayer brings it back, unless the debug setting keeps its weapon.
    /// </summary>
    public void IncrementWarriorAndQueenDeathCount(int actorNr, int inputID, float serverTime)
    {
        var stats = this.GetPlayerStats(actorNr, inputID);
        if (stats != null)
        {
            stats.totalDeathCount++;
            stats.warriorAndQueenDeathCount++;
            stats.CalcAndResetTimeAsType(serverTime);
            if (stats.entityType == Entity.EntityType.Warrior && !Game.gameConfiguration.debugParams.retainWeaponAfterDeath)
            {
                stats.entityType = Entity.EntityType.Runner;
            }
        }
    }

    public void IncrementWorkerDeathCount(int actorNr, int inputID, float serverTime, bool snailDeath)
    {
        var stats = this.GetPlayerStats(actorNr, inputID);
        if (stats != null)
        {
            stats.totalDeathCount++;
            stats.workerDeathCount++;
            if (snailDeath)
            {
                stats.totalSnailDeaths++;
            }
            stats.CalcAndResetTimeAsType(serverTime);
        }
    }

    /// <summary>
    /// A ride still going when the game ends is measured to where the snail stands now.
    /// </summary>
    public void UpdateFinalSnailDistance(Game game)
    {
        for (int i = 0; i < this.playerStats.Count; i++)
        {
            var stats = this.playerStats[i];
            var rider = game.gameState.GetEntityByActorNr(stats.actorNr, stats.inputID);
            if (rider != null && rider.isRidingSnail)
            {
                var snail = game.gameState.GetEntityReferenceOfType(rider, Entity.EntityType.Snail);
                stats.UpdateSnailDistance(snail.pos);
            }
        }
    }

    public void UpdateFinalTimeSpentAsType(Game game)
    {
        for (int i = 0; i < this.playerStats.Count; i++)
        {
            var stats = this.playerStats[i];
            if (!stats.dropped)
            {
                stats.CalcAndResetTimeAsType(game.gameState.serverTime);
            }
        }
    }

    /// <summary>
    /// Samples each player's actor ping into the player's average over the game.
    /// </summary>
    public void UpdatePlayerPings(Game game)
    {
        for (int i = 0; i < this.playerStats.Count; i++)
        {
            var stats = this.playerStats[i];
            var actor = stats.dropped ? null : game.gameState.GetActor(stats.actorNr);
            if (actor != null)
            {
                stats.ping = (uint)(((ulong)stats.ping * stats.pingCount + actor.ping) / (stats.pingCount + 1));
                stats.pingCount++;
            }
        }
    }
}
