/*
 * Checks bot planning and per-game statistics on the pod level without ticking the game. The
 * helpers build a Game already in Match mode, add players with entities for the server actor, and
 * ask a bot's Conditions object for its current target. Planning reads a fresh Statistics snapshot
 * and writes its choice into the AI manager's target table, which the helper reads back. The
 * statistics test drives kills through MatchGameMode.KillEntity directly, then ends the game so
 * that the per-game counts move into the match totals.
 */
using System;
using System.Linq;
using GameLogic;
using GameLogic.AI;
using GameLogic.AI.HeuristicAgent;
using GameLogic.Base;
using GameLogic.Tests;
using GameLogic.Tutorial;
using GameLogic.Utility;
using Xunit;
using SplunkFormatter = BradeVik.KillerQueenX.Utility.SplunkFormatter;

namespace Tests.GameLogic
{
    // The client (001) has a view mode of the same name in the global namespace.
    using MatchGameMode = global::GameLogic.MatchGameMode;

    public class BotAndStatsTests
    {
        static Game MatchOnPod()
        {
            var game = new Game(new Logger(), DotNetGamePlatform.Instance, new PassthroughStringSanitizer());
            game.LoadLevel(Level.GetLevelByShortHand("pod"));
            // The mode is set directly rather than through the match start, so no countdown or
            // spawning runs.
            game.gameState.gameMode = GameState.GameMode.Match;
            return game;
        }

        static Entity Add(Game game, Func<int, int, Team.Color, Entity> add, int inputID, Team.Color team)
        {
            // Each bot gets a player record under the same actor number, input ID and team before
            // the given factory makes its entity.
            game.gameState.AddPlayer(Game.ServerActorNr, inputID, team, false, true).playerId = "bot-" + inputID;
            return add(Game.ServerActorNr, inputID, team);
        }

        static Entity Target(Game game, Entity bot, Conditions conditions)
        {
            var stats = new Statistics();
            stats.CalculateStatistics(game, bot);
            conditions.PlanAhead(game, stats, bot, game.aiManager);
            // PlanAhead leaves its choice in targetLocations, indexed by team colour and then
            // input ID; that entry is what the tests inspect.
            return game.aiManager.targetLocations[bot.teamColor][bot.inputID].entity;
        }

        [Fact]
        public void BotsPlanForWhatTheyHoldAndQueensHuntTheOtherQueen()
        {
            var game = MatchOnPod();
            var runner = Add(game, game.AddRunnerEntity, 0, Team.Color.Red);
            var economy = new RunnerConditions(AIObjective.Type.Economy, new Random(1));

            // With a berry the runner heads for a free deposit of its own hive, the next one once
            // that is taken; without one, for fruit.
            runner.isHoldingBerry = true;
            var deposit = Target(game, runner, economy);
            Assert.Contains(deposit.id, game.gameState.redTeam.berryDepositIDs);
            Assert.False(deposit.isOccupied);
            // Marking the chosen deposit occupied forces the next plan onto a different deposit of
            // the same hive.
            deposit.isOccupied = true;
            var next = Target(game, runner, economy);
            Assert.Contains(next.id, game.gameState.redTeam.berryDepositIDs);
            Assert.NotEqual(deposit.id, next.id);
            runner.isHoldingBerry = false;
            var fruit = Target(game, runner, economy);
            Assert.True(fruit.isBerry || fruit.isBerryStack);

            // A queen with nothing else to fight goes for the other queen, also on her last life.
            var redQueen = Add(game, game.AddQueenEntity, 1, Team.Color.Red);
            var blueQueen = Add(game, game.AddQueenEntity, 2, Team.Color.Blue);
            game.gameState.teams[Team.Color.Blue.Index()].queenKills = MatchGameMode.MaxQueenLives - 1;
            // Assert.Same checks for the very entity, and both QueenConditions constructors, with
            // and without an explicit objective, must pick it.
            Assert.Same(blueQueen, Target(game, redQueen, new QueenConditions(AIObjective.Type.All, new Random(1))));
            Assert.Same(blueQueen, Target(game, redQueen, new QueenConditions(new Random(1))));
        }

        [Fact]
        public void GameStatsCountTheKillsAndDeathsOfTheMatchIntoTheMatchTotals()
        {
            var game = MatchOnPod();
            Game.splunkLogger = new SplunkLogger(new Logger(), new SplunkFormatter());
            var warrior = Add(game, (a, i, t) => game.AddWarriorEntity(a, i, t, Upgrade.Type.Sword), 0, Team.Color.Red);
            var runnerA = Add(game, game.AddRunnerEntity, 1, Team.Color.Blue);
            var runnerB = Add(game, game.AddRunnerEntity, 2, Team.Color.Blue);
            var blueQueen = Add(game, game.AddQueenEntity, 3, Team.Color.Blue);
            var tracker = game.statTracker;
            tracker.UpdateTransformationStats(warrior.actorNr, warrior.inputID, game.gameState.serverTime);

            // runnerB is killed twice, but the warrior ends with two kills and runnerB with one
            // worker death, so the second call on an already dead runner adds nothing.
            MatchGameMode.KillEntity(game, runnerA, warrior, warrior.pos);
            MatchGameMode.KillEntity(game, runnerB, warrior, warrior.pos);
            MatchGameMode.KillEntity(game, runnerB, warrior, warrior.pos);
            // The queen's kill ends the warrior's life. Its current count drops to 0,
            // mostKillsPerLife keeps the 2 it reached, and the death counts as a warrior-or-queen
            // death, not a worker death.
            MatchGameMode.KillEntity(game, warrior, blueQueen, blueQueen.pos);

            var warriorStats = tracker.GetCurrentGamePlayerStats(warrior.actorNr, warrior.inputID);
            Assert.Equal(2, warriorStats.totalKillCount);
            Assert.Equal(0, warriorStats.currentKillCount);
            Assert.Equal(2, warriorStats.mostKillsPerLife);
            Assert.Equal(1, warriorStats.warriorAndQueenDeathCount);
            Assert.Equal(Entity.EntityType.Runner, warriorStats.entityType);
            var runnerStats = tracker.GetCurrentGamePlayerStats(runnerB.actorNr, runnerB.inputID);
            Assert.Equal(1, runnerStats.workerDeathCount);
            Assert.Equal(0, runnerStats.warriorAndQueenDeathCount);
            Assert.Equal(1, tracker.GetCurrentGamePlayerStats(blueQueen.actorNr, blueQueen.inputID).totalKillCount);

            // EndGame reads the winning team from the end-game state, so the team is set first.
            game.gameState.matchState.endGameState.team = Team.Color.Blue;
            tracker.EndGame(game);
            // Single also asserts that the match totals hold exactly one entry for the warrior's
            // input ID.
            var matchStats = tracker.playerMatchStats.Single(stats => stats.inputID == warrior.inputID);
            Assert.Equal(2, matchStats.kills);
            Assert.Equal(1, matchStats.deaths);
            Assert.Equal(2, matchStats.mostKillsPerLife);
            Assert.Equal(new[] { Team.Color.Blue }, tracker.gameWinners);
        }
    }
}
