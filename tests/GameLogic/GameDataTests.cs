using System;
using System.IO;
using System.Linq;
using GameLogic;
using GameLogic.Base;
using GameLogic.Tests;
using GameLogic.WebService.Model;
using Xunit;

// Game keeps its configuration, attacks and brain parameters in statics, so tests that build a
// Game must not run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests.GameLogic
{
    // The client (001) has a view mode of the same name in the global namespace.
    using MatchGameMode = global::GameLogic.MatchGameMode;

    public class GameDataTests
    {
        [Fact]
        public void OwnTestSuiteRunsAndPasses()
        {
            // TestSuite ends the process on its first failed check, so reaching the report is a pass.
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                new TestSuite().Run();
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Matches(@"Ran [1-9]\d* tests\. \d+ succeeded and 0 failed\.", output.ToString());
        }

        [Fact]
        public void AShuffleLeavesAPartyOnItsTeamAndFillsBothTeamsEvenly()
        {
            // A party of two on blue, as the post match's shuffle finds it, and six players on their own.
            var game = new Game(new Logger(), DotNetGamePlatform.Instance, new PassthroughStringSanitizer());
            var roster = new TestSuite.ReservedPlayerTest();
            roster.StartActor(game, Team.Color.Blue);
            roster.AddReservedPlayer(true, PreferredRole.Either);
            roster.AddReservedPlayer(true, PreferredRole.Either);
            for (int i = 0; i < 6; i++)
            {
                roster.StartActor(game, i < 2 ? Team.Color.Blue : Team.Color.Red);
                roster.AddReservedPlayer(false, PreferredRole.Either);
            }
            roster.End(game);

            game.ShuffleTeams();

            Assert.Equal(Team.Color.Blue, game.gameState.GetPlayer(1, 0).team);
            Assert.Equal(Team.Color.Blue, game.gameState.GetPlayer(1, 1).team);
            Assert.Equal(4, game.gameState.NumberOfPlayersOnTeam(Team.Color.Blue));
            Assert.Equal(4, game.gameState.NumberOfPlayersOnTeam(Team.Color.Red));
        }

        [Fact]
        public void OwnRankingSimulationRanksThePlayersWhoCarryTheirTeamsHigher()
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                RankingTests.Run();
            }
            finally
            {
                Console.SetOut(console);
            }

            // The table lists the players by rating, highest first, each with its weight (1 to 100); the team with the
            // greater sum of weights wins. Unranked, the halves' mean weights would differ by a few points at most.
            int[] weights = output.ToString().Split('\n').Where(line => line.StartsWith("player-"))
                .Select(line => int.Parse(line.Substring(line.LastIndexOf(' ') + 1))).ToArray();
            Assert.Equal(800, weights.Length);
            Assert.True(weights.Take(400).Average() - weights.Skip(400).Average() > 25);
        }

        [Fact]
        public void GameLoadsEveryShippedLevel()
        {
            var game = new Game(new Logger(), DotNetGamePlatform.Instance, new PassthroughStringSanitizer());

            foreach (var level in Game.gameConfiguration.levels)
            {
                game.LoadLevel(level);
                Assert.Equal(level.id, game.gameState.levelId);
                if (!level.playable)
                {
                    continue;
                }

                foreach (var team in new[] { game.gameState.blueTeam, game.gameState.redTeam })
                {
                    Assert.NotEmpty(team.berryDepositIDs);
                    Assert.NotEmpty(team.runnerSpawnLocations);
                    for (int queenDeaths = 0; queenDeaths < MatchGameMode.MaxQueenLives; queenDeaths++)
                    {
                        Assert.NotNull(team.CurrentQueenSpawn(queenDeaths));
                    }
                }
                var entities = game.gameState.entities.Where(e => e.inUse).ToList();
                var snail = entities.Single(e => e.isSnail);
                var snailGates = entities.Where(e => e.isSnailGate).ToList();
                Assert.Equal(2, snailGates.Count);
                Assert.All(snailGates, gate => Assert.Equal(snail.id, gate.entityReferenceIds[0]));
                Assert.Contains(entities, e => e.isBerryStack);
                Assert.Contains(entities, e => e.entityType == Entity.EntityType.TransformGate);
            }

            // Levels the code asks for by id, short name or asset name.
            int[] namedLevels = { Level.PostMatchID, Level.TeamSelectionGalleryID, Level.MainMenuID, Level.TutorialSelectionID,
                Level.SpectateID, Level.RoleSelectID, Level.SkinSelectID, Level.LoadingID, Level.WaitingForConnectionsID,
                Level.CustomMatchLobbyID, Level.IntroLoad };
            Assert.All(namedLevels, id => Assert.NotNull(Level.GetLevelById(id)));
            Assert.NotNull(Level.GetLevelByShortHand("pod"));
            Assert.NotNull(Level.GetLevelByAssetName("TestScene"));
            Assert.All(TutorialLevel.TutorialLevels(), tutorial => Assert.True(tutorial.level.playable));
        }
    }
}
