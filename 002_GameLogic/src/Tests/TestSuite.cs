/*
 * Runs a console self-test of team building, queen assignment, team balancing, shuffling, AI
 * backfill and a priority queue heap, then calls WorldTests with this suite. Each game test builds
 * a fresh Game and fills it through the nested ReservedPlayerTest helper: StartActor opens an
 * actor, AddReservedPlayer adds that actor's players, and End hands every player to the game
 * before the test calls the Game method under test. Every assertion goes through Check, which
 * updates the shared counters. On the first failure Check prints the report and ends the process
 * with exit code 1.
 */
using System;
using System.Collections.Generic;
using GameLogic;
using GameLogic.Base;
using GameLogic.Utility;
using NetLib;
using GameLogic.WebService;
using GameLogic.WebService.Model;
using System.Net.Http;
using GameLogic.AI;
using System.Diagnostics;

namespace GameLogic.Tests
{
	public class TestSuite
	{
		/// <summary>
		/// Pass, fail and total counters, changed only by Check and read by PrintReport; WorldTests
		/// also adds to them through the Check calls it makes on this instance.
		/// </summary>
		int testsTotal = 0;
		int testsSucceeded = 0;
		int testsFailed = 0;
		/// <summary>
		/// Being a const true, the first failed Check always exits the process, so later tests
		/// never run after a failure.
		/// </summary>
		const bool ExitOnFail = true;

        /// <summary>
        /// One Logger instance is handed to every Game these tests construct.
        /// </summary>
        Logger log = new Logger();

        /// <summary>
        /// The same sanitizer instance is passed into every Game built below.
        /// </summary>
        GameLogic.Interfaces.IStringSanitizer stringSanitizer = new PassthroughStringSanitizer();

		public TestSuite ()
		{
		}
		
		public void Run ()
		{
			// The platform singleton is configured before any test runs, so every Game created
			// afterwards with DotNetGamePlatform.Instance shares this dataDir.
			DotNetGamePlatform platform = DotNetGamePlatform.Instance;
            platform.dataDir = "Assets";

            TestTeamsWithEitherRolesGetQueen();
            TestTeamsWithQueenRolesGetQueen();
            TestCanEvenTeams();
            TestMakeTeamsEven();
            TestShuffleTeams();
            TestBackfillWithAI();
            TestPriorityQueue();
            // Passing this suite lets WorldTests record its results in the same counters and the
            // same final report.
            WorldTests.Run(this);

            // Reached only when no check failed, since a failure exits inside Check, so this
            // report always shows zero failures.
            PrintReport();
		}

        /// <summary>
        /// Four Either-role players per team, one player per actor, so the helper produces player
        /// ids "1-0" through "8-0". The test expects AssignQueens to pick exactly one queen on each
        /// team without unbalancing the 4 v 4 split.
        /// </summary>
        private void TestTeamsWithEitherRolesGetQueen()
        {
            var game = new Game(log, DotNetGamePlatform.Instance, stringSanitizer, false);
            var test = new ReservedPlayerTest();

            test.StartActor(game, Team.Color.Blue);
            test.AddReservedPlayer(false, PreferredRole.Either);
            test.StartActor(game, Team.Color.Blue);
            test.AddReservedPlayer(false, PreferredRole.Either);
            test.StartActor(game, Team.Color.Blue);
            test.AddReservedPlayer(false, PreferredRole.Either);
            test.StartActor(game, Team.Color.Blue);
            test.AddReservedPlayer(false, PreferredRole.Either);

            test.StartActor(game, Team.Color.Red);
            test.AddReservedPlayer(false, PreferredRole.Either);
            test.StartActor(game, Team.Color.Red);
            test.AddReservedPlayer(false, PreferredRole.Either);
            test.StartActor(game, Team.Color.Red);
            test.AddReservedPlayer(false, PreferredRole.Either);
            test.StartActor(game, Team.Color.Red);
            test.AddReservedPlayer(false, PreferredRole.Either);
            test.End(game);

            game.AssignQueens();

            Check(game.gameState.EachTeamHasOneQueen(), "Each team has one queen");
            Check(game.TeamsAreEven(), "Teams are even");
        }

        /// <summary>
        /// Same 4 v 4 layout, but one player on each team prefers Queen: blue actor 3 ("3-0") and
        /// red actor 6 ("6-0"). Both must end up as their team's queen.
        /// </summary>
        private void TestTeamsWithQueenRolesGetQueen()
        {
            var game = new Game(log, DotNetGamePlatform.Instance, stringSanitizer, false);
            var test = new ReservedPlayerTest();

            test.StartActor(game, Team.Color.Blue);
            test.AddReservedPlayer(false, PreferredRole.Either);
            test.StartActor(game, Team.Color.Blue);
            test.AddReservedPlayer(false, PreferredRole.Either);
            test.StartActor(game, Team.Color.Blue);
            var player1 = test.AddReservedPlayer(false, PreferredRole.Queen);
            test.StartActor(game, Team.Color.Blue);
            test.AddReservedPlayer(false, PreferredRole.Either);

            test.StartActor(game, Team.Color.Red);
            test.AddReservedPlayer(false, PreferredRole.Either);
            test.StartActor(game, Team.Color.Red);
            var player2 = test.AddReservedPlayer(false, PreferredRole.Queen);
            test.StartActor(game, Team.Color.Red);
            test.AddReservedPlayer(false, PreferredRole.Either);
            test.StartActor(game, Team.Color.Red);
            test.AddReservedPlayer(false, PreferredRole.Either);
            test.End(game);

            game.AssignQueens();

            Check(game.gameState.EachTeamHasOneQueen(), "Each team has one queen");
            // The returned ReservedPlayer is only used for its playerId; the queen flag is read
            // from the game state's own player record for that id.
            Check(game.gameState.GetPlayerByPlayerId(player1.playerId).IsQueen, "Expected queen not queen!");
            Check(game.gameState.GetPlayerByPlayerId(player2.playerId).IsQueen, "Expected queen not queen!");
        }

		/// <summary>
		/// Seven independent scenarios, each with a fresh Game. After MakeTeamsEven, every scenario
		/// requires even teams and one queen per team, across different splits, queen preferences
		/// and party flags.
		/// </summary>
		private void TestMakeTeamsEven ()
        {

            {
                // Multiple queens, but no extras left over
                var game = new Game(log, DotNetGamePlatform.Instance, stringSanitizer, false);
                // Four blue against two red, with a Queen preference only on the first blue
                // player. The six players total can split 3 v 3.
                var test = new ReservedPlayerTest();

                test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer(false, PreferredRole.Queen);
                test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer(false, PreferredRole.Either);
                test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer(false, PreferredRole.Either);
                test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer(false, PreferredRole.Either);
                test.StartActor(game, Team.Color.Red);
                test.AddReservedPlayer(false, PreferredRole.Either);
                test.StartActor(game, Team.Color.Red);
                test.AddReservedPlayer(false, PreferredRole.Either);

                test.End(game);

                game.MakeTeamsEven();

                Check(game.TeamsAreEven(), "Teams are even");
                Check(game.gameState.EachTeamHasOneQueen(), "Each team has one queen");
            }
            {
                // Multiple queens, but no extras left over, different teams
                var game = new Game(log, DotNetGamePlatform.Instance, stringSanitizer, false);
                // The same 4 v 2 split with no Queen preference anywhere, so the queens have to
                // come from Either players.
                var test = new ReservedPlayerTest ();

                test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer (false, PreferredRole.Either);
                test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer (false, PreferredRole.Either);
                test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer (false, PreferredRole.Either);
                test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer (false, PreferredRole.Either);
                test.StartActor(game, Team.Color.Red);
                test.AddReservedPlayer (false, PreferredRole.Either);
                test.StartActor(game, Team.Color.Red);
                test.AddReservedPlayer (false, PreferredRole.Either);

                test.End(game);

                game.MakeTeamsEven ();

                Check(game.TeamsAreEven(), "Teams are even");
                Check(game.gameState.EachTeamHasOneQueen(), "Each team has one queen");
            }

            {
                // Can make teams even because only one player left
                var game = new Game(log, DotNetGamePlatform.Instance, stringSanitizer, false);
                // The mirror case: two blue against four red, with the Queen preference on the red
                // side that has to give up a player.
                var test = new ReservedPlayerTest ();

                test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer (false, PreferredRole.Either);
                test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer (false, PreferredRole.Either);
                test.StartActor(game, Team.Color.Red);
                test.AddReservedPlayer (false, PreferredRole.Queen);
                test.StartActor(game, Team.Color.Red);
                test.AddReservedPlayer (false, PreferredRole.Either);
                test.StartActor(game, Team.Color.Red);
                test.AddReservedPlayer (false, PreferredRole.Either);
                test.StartActor(game, Team.Color.Red);
                test.AddReservedPlayer (false, PreferredRole.Either);

                test.End(game);

                game.MakeTeamsEven ();

                Check(game.TeamsAreEven(), "Teams are even");
                Check(game.gameState.EachTeamHasOneQueen(), "Each team has one queen");
	        }

            {
                // Uneven teams with no queen preference
                var game = new Game(log, DotNetGamePlatform.Instance, stringSanitizer, false);
                // A 2 v 4 split with all players set to Either.
                var test = new ReservedPlayerTest ();

                test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer (false, PreferredRole.Either);
                test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer (false, PreferredRole.Either);
                test.StartActor(game, Team.Color.Red);
                test.AddReservedPlayer (false, PreferredRole.Either);
                test.StartActor(game, Team.Color.Red);
                test.AddReservedPlayer (false, PreferredRole.Either);
                test.StartActor(game, Team.Color.Red);
                test.AddReservedPlayer (false, PreferredRole.Either);
                test.StartActor(game, Team.Color.Red);
                test.AddReservedPlayer (false, PreferredRole.Either);

                test.End(game);

                game.MakeTeamsEven ();

                Check(game.TeamsAreEven(), "Teams are even");
                Check(game.gameState.EachTeamHasOneQueen(), "Each team has one queen");
            }

            {
		// Don't move party members
                var game = new Game(log, DotNetGamePlatform.Instance, stringSanitizer, false);
                // The first two blue players are in a party, one of them preferring Queen, and
                // both must remain blue. Going from 4 v 2 to 3 v 3 therefore has to move one of
                // the two non-party blue players.
                var test = new ReservedPlayerTest ();

                test.StartActor(game, Team.Color.Blue);
                var player1 = test.AddReservedPlayer (true, PreferredRole.Queen);
                test.StartActor(game, Team.Color.Blue);
                var player2 = test.AddReservedPlayer (true, PreferredRole.Either);
                test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer (false, PreferredRole.Either);
                test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer (false, PreferredRole.Either);
                test.StartActor(game, Team.Color.Red);
                test.AddReservedPlayer (false, PreferredRole.Queen);
                test.StartActor(game, Team.Color.Red);
                test.AddReservedPlayer (false, PreferredRole.Either);

                test.End(game);

                game.MakeTeamsEven ();

                Check(game.TeamsAreEven(), "Teams are even");
                Check(game.gameState.EachTeamHasOneQueen(), "Each team has one queen");
                Check(game.gameState.GetPlayerByPlayerId(player1.playerId).team == Team.Color.Blue, "Party member does not change teams");
                Check(game.gameState.GetPlayerByPlayerId(player2.playerId).team == Team.Color.Blue, "Party member does not change teams");
                           
	        }

            {
                 // Make sure red doesn't gets two queens
                var game = new Game(log, DotNetGamePlatform.Instance, stringSanitizer, false);
                // A 4 v 2 split where each team already has a Queen-preferring player. Any blue
                // player moved across joins a red team that already has a queen candidate.
                var test = new ReservedPlayerTest ();

                test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer (false, PreferredRole.Queen);
                test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer (false, PreferredRole.Either);
                test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer (false, PreferredRole.Either);
                test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer (false, PreferredRole.Either);
                test.StartActor(game, Team.Color.Red);
                test.AddReservedPlayer (false, PreferredRole.Queen);
                test.StartActor(game, Team.Color.Red);
                test.AddReservedPlayer (false, PreferredRole.Either);

                test.End(game);

                game.MakeTeamsEven ();

                Check(game.TeamsAreEven(), "Teams have only one queen");
                Check(game.gameState.EachTeamHasOneQueen(), "Each team has one queen");
            }

			// Underpopulated case
			{
				// Only two blue players and no red ones. Both checks have to pass for a two-player
				// game.
				var game = new Game(log, DotNetGamePlatform.Instance, stringSanitizer, false);
                var test = new ReservedPlayerTest ();

                test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer (false, PreferredRole.Queen);
				test.StartActor(game, Team.Color.Blue);
				test.AddReservedPlayer (false, PreferredRole.Either);

				test.End(game);
				
				game.MakeTeamsEven ();
				
				Check(game.TeamsAreEven(), "Teams are even");
				Check(game.gameState.EachTeamHasOneQueen(), "Each team has one queen");
			}
		}

        /// <summary>
        /// Only asks CanEvenTeams; MakeTeamsEven is never called here, so the game state is not
        /// rebalanced by these cases.
        /// </summary>
        private void TestCanEvenTeams()
        {
            {
                // Can't make teams even because no runners
                var game = new Game(log, DotNetGamePlatform.Instance, stringSanitizer, false);
                // A 4 v 2 split where every blue player is in a party, so no blue player is free
                // to move. The expected answer is false.
                var test = new ReservedPlayerTest ();

                test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer (true, PreferredRole.Queen);
                test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer (true, PreferredRole.Either);
                test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer (true, PreferredRole.Either);
                test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer (true, PreferredRole.Either);
                test.StartActor(game, Team.Color.Red);
                test.AddReservedPlayer (false, PreferredRole.Queen);
                test.StartActor(game, Team.Color.Red);
                test.AddReservedPlayer (false, PreferredRole.Either);

                test.End(game);

                Check(!game.CanEvenTeams(), "Teams should not be able to be made even");
            }

            {
                // Can make teams even because we can move people
                var game = new Game(log, DotNetGamePlatform.Instance, stringSanitizer, false);
                // The same 4 v 2 split, but the fourth blue player is not in a party. Moving that
                // one player gives 3 v 3, so the expected answer is true.
                var test = new ReservedPlayerTest ();

                test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer (true, PreferredRole.Queen);
                test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer (true, PreferredRole.Either);
                test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer (true, PreferredRole.Either);
                test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer (false, PreferredRole.Either);
                test.StartActor(game, Team.Color.Red);
                test.AddReservedPlayer (false, PreferredRole.Queen);
                test.StartActor(game, Team.Color.Red);
                test.AddReservedPlayer (false, PreferredRole.Either);

                test.End(game);

                Check(game.CanEvenTeams(), "Teams should be able to be made even");
            }

			{
				// Even teams already even
				var game = new Game(log, DotNetGamePlatform.Instance, stringSanitizer, false);
                // Already 4 v 4 with a Queen preference on each side; nothing needs to move and
                // the answer must be true.
                var test = new ReservedPlayerTest ();
				
                test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer (false, PreferredRole.Queen);
				test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer (false, PreferredRole.Either);
				test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer (false, PreferredRole.Either);
				test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer (false, PreferredRole.Either);
				test.StartActor(game, Team.Color.Red);
                test.AddReservedPlayer (false, PreferredRole.Queen);
				test.StartActor(game, Team.Color.Red);
                test.AddReservedPlayer (false, PreferredRole.Either);
				test.StartActor(game, Team.Color.Red);
                test.AddReservedPlayer (false, PreferredRole.Either);
				test.StartActor(game, Team.Color.Red);
                test.AddReservedPlayer (false, PreferredRole.Either);
				
				test.End(game);

				Check(game.CanEvenTeams(), "Teams should be able to be made even");
			}

			{
				// Underpopulated case
				var game = new Game(log, DotNetGamePlatform.Instance, stringSanitizer, false);
                // Two blue players and no red ones must still count as evenable.
                var test = new ReservedPlayerTest ();

				test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer (false, PreferredRole.Queen);
				test.StartActor(game, Team.Color.Blue);
                test.AddReservedPlayer (false, PreferredRole.Either);
				
				test.End(game);
				
				Check(game.CanEvenTeams(), "Teams should be able to be made even");
			}
        }

        /// <summary>
        /// Shuffles a 4 v 4 game 100 times. After each shuffle it checks even teams and one queen
        /// per team, and that queens have EntitySkin.None while every runner has some skin. It also
        /// counts how often each team's queen differs from the previous pass, and requires at least
        /// one change per team across all passes.
        /// </summary>
        private void TestShuffleTeams()
        {
            var game = new Game(log, DotNetGamePlatform.Instance, stringSanitizer, false);
            var test = new ReservedPlayerTest();

            test.StartActor(game, Team.Color.Blue);
            var queenPlayer1 = test.AddReservedPlayer(false, PreferredRole.Queen);
            test.StartActor(game, Team.Color.Blue);
            test.AddReservedPlayer(false, PreferredRole.Either);
            test.StartActor(game, Team.Color.Blue);
            test.AddReservedPlayer(false, PreferredRole.Either);
            test.StartActor(game, Team.Color.Blue);
            test.AddReservedPlayer(false, PreferredRole.Either);

            test.StartActor(game, Team.Color.Red);
            var queenPlayer2 = test.AddReservedPlayer(false, PreferredRole.Queen);
            test.StartActor(game, Team.Color.Red);
            test.AddReservedPlayer(false, PreferredRole.Either);
            test.StartActor(game, Team.Color.Red);
            test.AddReservedPlayer(false, PreferredRole.Either);
            test.StartActor(game, Team.Color.Red);
            test.AddReservedPlayer(false, PreferredRole.Either);

            test.End(game);

            int blueQueenChanged = 0;
            // Named "gold" but it tracks Team.Color.Red, like goldReservedPlayers in the helper.
            int goldQueenChanged = 0;
            // Comparison starts from the two Queen-preferring players, looked up in the game state
            // before the first shuffle.
            var currentBlueQueenPlayer = game.gameState.GetPlayerByPlayerId(queenPlayer1.playerId);
            var currentGoldQueenPlayer = game.gameState.GetPlayerByPlayerId(queenPlayer2.playerId);
            for (int i = 0; i < 100; ++i)
            {
                game.ShuffleTeams();

				Check(game.TeamsAreEven(), "Teams are even");
                Check(game.gameState.EachTeamHasOneQueen(), "Each team has one queen");

                var newBlueQueen = game.gameState.GetQueenPlayerForTeam(Team.Color.Blue);
                var newGoldQueen = game.gameState.GetQueenPlayerForTeam(Team.Color.Red);
                if (newBlueQueen != currentBlueQueenPlayer)
                {
                    ++blueQueenChanged;
                }
                if (newGoldQueen != currentGoldQueenPlayer)
                {
                    ++goldQueenChanged;
                }

                // Only the first playerCount entries of players are inspected.
                for (int j = 0; j < game.gameState.playerCount; ++j)
                {
                    var player = game.gameState.players[j];
                    if (player.IsQueen)
                    {
                        Check(player.entitySkin == Entity.EntitySkin.None, "Queen has no skin");
                    }
                    else
                    {
                        Check(player.entitySkin != Entity.EntitySkin.None, "Runner has skin");
                    }
                }
                // Updating after every pass means the counters record changes between consecutive
                // shuffles. For example, a queen that moves away and comes back adds two changes.
                currentBlueQueenPlayer = newBlueQueen;
                currentGoldQueenPlayer = newGoldQueen;
            }

            Check(blueQueenChanged > 0, "Blue team queen changed");
            Check(goldQueenChanged > 0, "Gold team queen changed");
        }

        /// <summary>
        /// Enables AI with slot filling on the static Game.gameConfiguration; because it is static,
        /// the flags stay set for WorldTests afterwards. It then loads the level with shorthand
        /// "pod" before any players are added.
        /// </summary>
        private void TestBackfillWithAI()
        {
            var game = new Game (log, DotNetGamePlatform.Instance, stringSanitizer, false);
            // Set after the Game constructor has run, so anything that reads these flags during
            // construction sees the earlier values.
            Game.gameConfiguration.ai.enabled = true;
            Game.gameConfiguration.ai.fillSlots = true;
            game.LoadLevel(Level.GetLevelByShortHand("pod"));
            var test = new ReservedPlayerTest();
            test.StartActor(game, Team.Color.Blue);
            test.AddReservedPlayer(false, PreferredRole.Queen);
            test.StartActor(game, Team.Color.Blue);
            test.AddReservedPlayer(false, PreferredRole.Either);
            test.StartActor(game, Team.Color.Red);
            test.AddReservedPlayer(false, PreferredRole.Queen);
            test.StartActor(game, Team.Color.Red);
            test.AddReservedPlayer(false, PreferredRole.Either);
            test.End(game);

            // AI is spawned after only two humans per team have been assigned.
            game.SpawnAIPlayers();
			
            // Make sure there isn't a new game created by the new players
			
            test.StartActor(game, Team.Color.Blue);
            test.AddReservedPlayer(false, PreferredRole.Either);
            test.StartActor(game, Team.Color.Blue);
            test.AddReservedPlayer(false, PreferredRole.Either);
            test.StartActor(game, Team.Color.Red);
            test.AddReservedPlayer(false, PreferredRole.Either);
            test.StartActor(game, Team.Color.Red);
            test.AddReservedPlayer(false, PreferredRole.Either);
            test.End(game);

            game.AssignQueens();

            // Four humans were reserved per team in total (two in each round); the test expects
            // exactly four players on each team after the AI spawn and the later arrivals.
            Check(game.gameState.NumberOfPlayersOnTeam(Team.Color.Blue) == 4, "4 players on blue team");
            Check(game.gameState.NumberOfPlayersOnTeam(Team.Color.Red) == 4, "4 players on red team");
        }

        /// <summary>
        /// Inserts 100 down to 1, so each new value is smaller than everything already stored. It
        /// then checks the parent-not-greater-than-child rule at every index and pops everything to
        /// confirm non-decreasing order.
        /// </summary>
        private void TestPriorityQueue()
        {
            const int Num = 100;
            // Capacity matches the number of inserts, so the queue is exactly full after the loop.
            var queue = new PriorityQueue<int>(Num);

            for (int i = Num; i > 0; --i)
            {
                queue.Insert(i);
            }

            // Array slots 0 to Num-1 are treated as the heap; Left and Right give the child slots
            // of index i.
            for (int i = 0; i < Num; ++i)
            {
                var parentValue = queue.array[i];
                int leftValue;
                int rightValue;

                var leftChild = queue.Left(i);
                var rightChild = queue.Right(i);

                // Child indexes at or past Num hold no inserted value, so leaf slots skip that
                // comparison.
                if (leftChild < Num)
                {
                    leftValue = queue.array[leftChild];
                    Check(parentValue <= leftValue, "parent is less than left child. parent: " + parentValue + " child " + leftValue);
                }

                if (rightChild < Num)
                {
                    rightValue = queue.array[rightChild];
                    Check(parentValue <= rightValue, "parent is less than right child. parent: " + parentValue + " child " + rightValue);
                }
            }

            // The first Pop seeds prev outside the loop; this is valid only because 100 items were
            // inserted. Popping must then yield 1, 2, ..., 100, each value at least the one before
            // it.
            int prev = queue.Pop();
            while (!queue.IsEmpty())
            {
                int current = queue.Pop();
                Check(current >= prev, "Priority queue elements are popped in correct order");
                prev = current;
            }
        }

		/// <summary>
		/// Every call counts as one test. A false condition prints the message and the current
		/// stack trace, which includes this method's frame. It then prints the running totals and,
		/// with ExitOnFail set, exits with code 1 before returning to the caller.
		/// </summary>
		public void Check (bool condition, string msg)
		{
			testsTotal ++;
			if (condition)
			{
				testsSucceeded ++;
			}
			else
			{
				testsFailed ++;
				Console.WriteLine ("FAILED: " + msg);
				Console.WriteLine (Environment.StackTrace);

				bool ShouldExit = ExitOnFail;
				PrintReport();
				if (ShouldExit)
				{
					Environment.Exit(1);
				}
			}
		}
		
		/// <summary>
		/// Prints a blank line and then the summary; it is called once at the end of Run and again
		/// by Check on a failure.
		/// </summary>
		private void PrintReport ()
		{
			Console.WriteLine ();
			Console.WriteLine ("Ran " + testsTotal + " tests. " + testsSucceeded + " succeeded and " + testsFailed + " failed.");
		}

        /// <summary>
        /// Collects reserved players per actor and per team, then pushes them into a Game in End.
        /// Actor numbers start at 1, and player ids are "&lt;actor&gt;-&lt;index within actor&gt;",
        /// for example "3-0" and "3-1" for the third actor's first two players.
        /// </summary>
        public class ReservedPlayerTest
        {
            /// <summary>
            /// One simulated actor: its number, team and the reserved players added while it was
            /// current.
            /// </summary>
            public class ActorEntry
            {
                public int actorNr;
                public Team.Color team;
                public string playerId;
                public List<ReservedPlayer> reservedPlayers = new List<ReservedPlayer>();

                public ActorEntry(int actorNr, Team.Color team)
                {
                    this.actorNr = actorNr;
                    // The actor number in text form is used only as the prefix for the player ids
                    // built in AddReservedPlayer.
                    this.playerId = actorNr.ToString();
                    this.team = team;
                }
            }

            /// <summary>
            /// Counts upward across every StartActor call on this helper and is never reset, so
            /// actor numbers stay unique even if End is called more than once.
            /// </summary>
            public int nextActorNr = 1;
            /// <summary>
            /// Index of the next player within the current actor; StartActor resets it to 0.
            /// </summary>
            public int nextInputId = 0;
            public List<ActorEntry> actorEntries = new List<ActorEntry>();
            public ActorEntry currentActorEntry;
            /// <summary>
            /// Team lists only ever grow. Players whose team is neither Blue nor Red go into
            /// neither list but remain in their actor entry.
            /// </summary>
            public List<ReservedPlayer> blueReservedPlayers = new List<ReservedPlayer>();
            public List<ReservedPlayer> goldReservedPlayers = new List<ReservedPlayer>();

            /// <summary>
            /// Adds the previous actor, if any, to actorEntries and opens a new one. The last actor
            /// opened is only added to actorEntries by End.
            /// </summary>
            public void StartActor(Game game, Team.Color team)
            {
                if (currentActorEntry != null)
                {
                    actorEntries.Add(currentActorEntry);
                }

                currentActorEntry = new ActorEntry(nextActorNr, team);
                ++nextActorNr;
                nextInputId = 0;
            }

            /// <summary>
            /// Requires a prior StartActor; with no current actor, reading
            /// currentActorEntry.playerId throws a NullReferenceException. The player inherits the
            /// current actor's team, and nextInputId is post-incremented, so successive calls give
            /// "-0", "-1" and so on.
            /// </summary>
            public ReservedPlayer AddReservedPlayer(bool inParty, PreferredRole role)
            {
                var playerId = currentActorEntry.playerId + "-" + nextInputId++;
                var reservedPlayer = new ReservedPlayer { inParty = inParty, team = currentActorEntry.team, preferredRole = role };
                reservedPlayer.SetPlayerId(playerId);
                currentActorEntry.reservedPlayers.Add(reservedPlayer);

                switch (currentActorEntry.team)
                {
                    case Team.Color.Blue:
                        blueReservedPlayers.Add(reservedPlayer);
                        break;
                    case Team.Color.Red:
                        goldReservedPlayers.Add(reservedPlayer);
                        break;
                    default:
                        break;
                }

                return reservedPlayer;
            }

            /// <summary>
            /// All blue reservations are passed before all red ones, independent of the order in
            /// which actors were started.
            /// </summary>
            void AddPlayers(Game game)
            {
                game.AddReservedPlayers(blueReservedPlayers);
                game.AddReservedPlayers(goldReservedPlayers);
            }

            /// <summary>
            /// Each actor's players are assigned under that actor's number, with an empty string as
            /// the third argument.
            /// </summary>
            void AssignPlayers(Game game)
            {
                foreach (var actorEntry in actorEntries)
                {
                    game.AssignReservedPlayers(actorEntry.actorNr, actorEntry.reservedPlayers, "");
                }
            }

            /// <summary>
            /// The order matters: the open actor must be added to actorEntries first, or its
            /// players would be reserved but never assigned. Calling End without any StartActor
            /// adds a null entry, and AssignPlayers would then throw on it.
            /// </summary>
            public void End(Game game)
            {
                actorEntries.Add(currentActorEntry);
                AddPlayers(game);
                AssignPlayers(game);
            }
        }
    }
}
