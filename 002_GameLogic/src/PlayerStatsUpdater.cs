using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GameLogic.Interfaces;
using GameLogic.Stats;
using static GameLogic.WebService.Model.UpdatePlayerStats;

namespace GameLogic
{
    /// <summary>
    /// Takes a finished match's result to its players' profiles on the backend (the GameServer's gamesparksEnv): their
    /// profiles as it holds them, the new ratings, records and stats ProfileUpdater works out from the match's stats,
    /// saved back. It runs away from the game loop, which hears how it went as its UpdatePlayerStats event.
    /// </summary>
    public class PlayerStatsUpdater : IPlayerStatsUpdater
    {
        readonly ILogger logger;

        public PlayerStatsUpdater(ILogger logger)
        {
            this.logger = logger;
        }

        public void UpdateStats(GameServer gameServer, Tracker tracker)
        {
            // The stats are taken on the game loop, before the tracker moves on.
            List<PlayerStats> playerStats = GetPlayerStats(tracker);
            MatchType matchType = tracker.matchType;
            GameSparksHelper.GameSparksConfig.Environment env = gameServer.gamesparksEnv;
            Task.Run(() =>
            {
                var response = new Response();
                response.matchType = matchType;
                try
                {
                    List<Profile> profiles = GameSparksHelper.GetProfiles(env, playerStats.Select(stats => stats.externalPlayerId).ToList(), logger);
                    ProfileUpdater.Update(playerStats, profiles, matchType, logger);
                    response.profiles = GameSparksHelper.UpdatePlayerStats(env, profiles, matchType, logger);
                }
                catch (Exception e)
                {
                    logger.Warning("Updating player stats failed: " + e.Message);
                }
                response.status = response.profiles != null ? Response.Status.SUCCESS : Response.Status.FAILURE;
                gameServer.QueueEvent(GameServer.ServerEvent.Type.UpdatePlayerStats, response);
            });
        }

        /// <summary>
        /// One entry per player account (bots have none), summed over the inputs it played with (playerCount); the
        /// winners are the team that won the match's last game, which ends the match.
        /// </summary>
        static List<PlayerStats> GetPlayerStats(Tracker tracker)
        {
            Team.Color winner = tracker.gameWinners.Last();
            var playerStats = new List<PlayerStats>();
            foreach (var account in tracker.playerMatchStats.Where(stats => !string.IsNullOrEmpty(stats.playerId)).GroupBy(stats => stats.externalPlayerId))
            {
                var stats = new PlayerStats();
                stats.externalPlayerId = account.Key;
                stats.playerCount = account.Count();
                stats.dropped = account.Any(match => match.dropped);
                stats.winner = account.First().team == winner;
                stats.kills = account.Sum(match => match.kills);
                stats.deaths = account.Sum(match => match.deaths);
                stats.berries = account.Sum(match => match.berries);
                stats.snailDistance = account.Sum(match => match.snail);
                stats.runnerSeconds = account.Sum(match => match.timeSpentAsRunnerSeconds);
                stats.warriorSeconds = account.Sum(match => match.timeSpentAsWarriorSeconds);
                stats.queenSeconds = account.Sum(match => match.timeSpentAsQueenSeconds);
                playerStats.Add(stats);
            }
            return playerStats;
        }

        public void Stop()
        {
        }
    }
}
