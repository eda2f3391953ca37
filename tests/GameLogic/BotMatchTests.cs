/*
 * Plays whole bot matches on the shipped map and checks each way a game can be won: by economy, by
 * military and by the snail. The constructor ticks a fresh Game until the match is live, then maps
 * every player slot to its entity once. The tests either let the bots play or call MatchGameMode
 * directly to set up an ending, then tick until the end-game state records a win and check that
 * the stat tracker carried the game's numbers into the match totals.
 */
using System;
using System.Linq;
using GameLogic;
using GameLogic.Base;
using GameLogic.Math;
using GameLogic.Tests;
using GameLogic.Utility;
using Xunit;
using SplunkFormatter = BradeVik.KillerQueenX.Utility.SplunkFormatter;

namespace Tests.GameLogic
{
    // The client (001) has a view mode of the same name in the global namespace.
    using MatchGameMode = global::GameLogic.MatchGameMode;

    /// <summary>
    /// A match between eight bots on the shipped map, started and ticked as the server and the
    /// local match run it: a new Game waits for connections, fills its slots with bots at skin
    /// selection, shows the next level, counts down and plays at the fixed frame period.
    /// </summary>
    public class BotMatchTests
    {
        readonly Game game;
        readonly Entity[] bots;

        public BotMatchTests()
        {
            Game.splunkLogger = new SplunkLogger(new Logger(), new SplunkFormatter());
            game = new Game(new Logger(), DotNetGamePlatform.Instance, new PassthroughStringSanitizer());
            // Fixed seeds, so that the bots play the same match on every run.
            game.random = new Random(1);
            game.aiManager.random = new Random(1);
            // Up to 1000 ticks are allowed for the start sequence to reach a live match: Match
            // mode, not paused, and no time left before the start.
            Assert.True(Run(() => game.gameState.gameMode == GameState.GameMode.Match && !game.gameState.paused && game.gameState.serverTimeToStartGame == 0, 1000));
            // Entities are looked up once, by each player's actor number and input ID; the tests
            // read these same references on every later tick, including after deaths and respawns.
            bots = Enumerable.Range(0, game.gameState.playerCount).Select(i => game.gameState.players[i])
                .Select(p => game.gameState.GetEntityByActorNr(p.actorNr, p.inputID)).ToArray();
        }

        bool Run(Func<bool> until, int maxTicks)
        {
            // The condition is checked before every tick, so no tick runs if it already holds;
            // Run(() => false, n) runs exactly n ticks and returns false.
            for (int i = 0; i < maxTicks && !until(); i++)
            {
                game.Tick(Game.UpdateInterval);
            }
            return until();
        }

        Entity Bot(Team.Color team, Func<Entity, bool> which)
        {
            // First throws if no living bot of that team meets the predicate.
            return bots.First(b => b.teamColor == team && !b.died && which(b));
        }

        GameState.EndGameState End { get { return game.gameState.matchState.endGameState; } }

        [Fact]
        public void BotsPlayAGameToAWinThatTheTrackerCounts()
        {
            Assert.Equal(8, bots.Length);
            Assert.All(Enumerable.Range(0, bots.Length), i => Assert.True(game.gameState.players[i].aiControlled));
            Vector2[] start = bots.Select(b => b.pos).ToArray();
            float[] moved = new float[bots.Length];
            bool[] dead = new bool[bots.Length];
            int deaths = 0;
            bool carried = false, warrior = false, rode = false, respawned = false;

            // After each tick the lambda samples every bot, for at most 60 * 120 = 7200 ticks. A
            // death counts when died turns from false to true and a respawn when it turns back,
            // and each bot keeps its largest distance from where it started.
            Assert.True(Run(() =>
            {
                for (int i = 0; i < bots.Length; i++)
                {
                    moved[i] = Math.Max(moved[i], (bots[i].pos - start[i]).magnitude);
                    deaths += bots[i].died && !dead[i] ? 1 : 0;
                    respawned |= dead[i] && !bots[i].died;
                    dead[i] = bots[i].died;
                    carried |= bots[i].isHoldingBerry;
                    warrior |= bots[i].isWarrior;
                    rode |= bots[i].isRidingSnail;
                }
                return End.winCondition != GameState.WinCondition.None;
            }, 60 * 120));

            Assert.All(moved, distance => Assert.True(distance > 2));
            Assert.True(carried && warrior && rode && respawned);
            // Only the winner's team is checked, and a single game gives it one match point.
            Assert.Equal(1, game.gameState.teams[End.team.Index()].matchPoints);

            // The game's stats went into the match totals when it ended.
            var stats = game.statTracker.playerMatchStats;
            Assert.Equal(new[] { End.team }, game.statTracker.gameWinners);
            Assert.Equal(8, stats.Count);
            // The berries credited to players must add up to both teams' berry counts, so every
            // berry counted in this match is credited to someone.
            Assert.Equal(game.gameState.redTeam.berryCount + game.gameState.blueTeam.berryCount, stats.Sum(s => s.berries));
            Assert.True(stats.Sum(s => s.berries) > 0);
            Assert.True(deaths > 0);
            Assert.Equal(deaths, stats.Sum(s => s.deaths));
            // Deaths by snail carry no kill, so the kills equal all counted deaths less the snail
            // deaths.
            Assert.Equal(deaths - stats.Sum(s => s.snailDeaths), stats.Sum(s => s.kills));
            Assert.True(stats.Where(s => s.entityType == Entity.EntityType.Queen).Sum(s => s.kills) > 0);
        }

        [Fact]
        public void LastBerryDepositedWinsTheGameByEconomy()
        {
            Team red = game.gameState.redTeam;
            // Deposit IDs are resolved to their entities so that berries can be thrown straight
            // into them.
            Entity[] deposits = red.berryDepositIDs.Select(id => game.gameState.GetEntityByEntityID(id)).ToArray();
            foreach (Entity deposit in deposits.Skip(1))
            {
                // Filling every deposit but the first leaves red one berry short of the economy
                // win, and after one tick the asserts confirm there is no win yet.
                MatchGameMode.StartBerryThrowIn(game, game.AddBerryEntity(), deposit);
            }
            Run(() => false, 1);
            Assert.Equal(deposits.Length - 1, red.berryCount);
            Assert.Equal(GameState.WinCondition.None, End.winCondition);

            // The runner must be neither riding the snail nor already at a deposit, so that it can
            // take a berry and start a deposit.
            Entity runner = Bot(Team.Color.Red, b => b.isRunner && !b.isRidingSnail && b.berryDepositInteractionType == Entity.BerryDepositInteractionType.None);
            MatchGameMode.PickUpLooseBerry(game, runner, game.AddBerryEntity());
            MatchGameMode.StartBerryDepositInteraction(game, runner, deposits[0], Entity.BerryDepositInteractionType.Deposit);
            Assert.True(Run(() => End.winCondition != GameState.WinCondition.None, 120));

            Assert.Equal(GameState.WinCondition.Economy, End.winCondition);
            Assert.Equal(Team.Color.Red, End.team);
            Assert.Equal(1, red.matchPoints);
            // The runner's match total counts only its own deposit, 1, not the berries thrown in.
            Assert.Equal(1, game.statTracker.playerMatchStats.Single(s => s.inputID == runner.inputID).berries);
        }

        [Fact]
        public void QueensLastLifeLostWinsByMilitaryAndSheStaysDown()
        {
            Entity blueQueen = Bot(Team.Color.Blue, b => b.isQueen);
            Entity redQueen = Bot(Team.Color.Red, b => b.isQueen);
            // After MaxQueenLives - 1 queen deaths recorded for blue, one tick shows that these
            // alone do not end the game.
            for (int kill = 1; kill < MatchGameMode.MaxQueenLives; kill++)
            {
                MatchGameMode.QueenKilled(game, Team.Color.Blue);
            }
            Run(() => false, 1);
            Assert.Equal(GameState.WinCondition.None, End.winCondition);

            MatchGameMode.KillEntity(game, blueQueen, redQueen, redQueen.pos);
            // After 120 ticks the win has been recorded and the beaten queen is still down.
            Run(() => false, 120);

            Assert.Equal(GameState.WinCondition.Military, End.winCondition);
            Assert.Equal(Team.Color.Red, End.team);
            Assert.Equal(redQueen.id, End.winningEntityId);
            Assert.True(blueQueen.died);
            // The red queen's total is 1: her direct kill, not the QueenKilled calls above.
            Assert.Equal(1, game.statTracker.playerMatchStats.Single(s => s.inputID == redQueen.inputID).queenKills);
        }

        [Fact]
        public void SnailAtItsGoalWinsAndTheNextGameStartsAfresh()
        {
            Entity snail = game.gameState.entities.First(e => e.inUse && e.isSnail);
            Entity gate = game.gameState.entities.First(e => e.inUse && e.isSnailGate && e.teamColor == Team.Color.Red);
            // The snail is moved to 3 units below the red gate's x, keeping its height.
            float startX = gate.pos.x - 3;
            Simulation.ChangeEntityPosition(game, snail, new Vector2(startX, snail.pos.y));
            // The rider must not already be at a deposit, so that RideSnail can mount it.
            Entity rider = Bot(Team.Color.Red, b => b.isRunner && b.berryDepositInteractionType == Entity.BerryDepositInteractionType.None);
            MatchGameMode.RideSnail(game, rider, snail);
            Assert.True(Run(() => End.winCondition != GameState.WinCondition.None, 600));

            Assert.Equal(GameState.WinCondition.Snail, End.winCondition);
            Assert.Equal(Team.Color.Red, End.team);
            Assert.Equal(rider.id, End.winningEntityId);
            // The snail stat is the snail's travel from startX, converted to pixels and rounded;
            // for example, a travel of 3 units is recorded as Math.Round(World.UnitsToPixels(3)).
            Assert.Equal((float)Math.Round(World.UnitsToPixels(snail.pos.x - startX)), game.statTracker.playerMatchStats.Single(s => s.inputID == rider.inputID).snail);

            // After the end screen the match goes on with the next game, the score kept and the
            // snail win cleared.
            Assert.True(Run(() => game.gameState.gameMode == GameState.GameMode.Match && !game.gameState.paused, 1000));
            Assert.Equal(GameState.WinCondition.None, End.winCondition);
            Assert.Equal(1, game.gameState.redTeam.matchPoints);
            Assert.False(game.gameState.redTeam.snailWin);
        }
    }
}
