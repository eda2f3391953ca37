/*
 * Simulates team matches under Glicko-2 ratings to see whether ratings come to reflect a hidden
 * per-player weight. Every player starts from a default rating with a random priority of 1 to 100.
 * Each round sorts players by rating and splits each group of eight into two teams of four with a
 * snake draft. The team with the larger priority sum wins. Every player is then rated against the
 * averaged opposing team, and the calculator updates once per match. Run calls only the large-pool
 * variant, which also tallies wins and losses and prints a final table. The two eight-player
 * variants differ in that one decides winners by priority and the other by coin flip.
 */
using Glicko2;
using GameLogic;
using GameLogic.Utility;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace GameLogic.Tests
{
    public class RankingTests
    {
        /// <summary>
        /// With 800 players and groups of eight, each of the 100 rounds plays 100 matches.
        /// </summary>
        public static void Run()
        {
            TestLargerPoolOfPlayers(100, 800);
        }

        /// <summary>
        /// Pairs a player's rating data with the hidden weight that decides match outcomes.
        /// </summary>
        private class TestRankPlayer
        {
            public GameLogic.Ranking.PlayerCalculation calculation;
            public int priority;
        }

        

        private static void TestLargerPoolOfPlayers(int gamesToSimulate, int playerPoolCount)
        {
            var calulator = new Glicko2.RatingCalculator();
            var random = new System.Random();

            List<TestRankPlayer> players = new List<TestRankPlayer>();
            Dictionary<string, Profile.Record> records = new Dictionary<string, Profile.Record>();

            // Create our players
            for (int i = 1; i <= playerPoolCount; i++)
            {
                var result = new GameLogic.Ranking.PlayerCalculation();
                result.playerId = "player-" + i;
                result.newRating = new Rating(calulator);

                TestRankPlayer trp = new TestRankPlayer();
                trp.calculation = result;
                // Next(1, 101) yields 1 to 100 inclusive.
                trp.priority = random.Next (1, 101);
                players.Add(trp);

                records[result.playerId] = new Profile.Record();
            }

            for (int iteration = 0; iteration < gamesToSimulate; iteration++)
            {
                 // Re-sorted every round by current rating so that each match groups players of
                 // similar rating; ToList fixes the order for the whole round.
                 var playersByRating = players.OrderByDescending(p => p.calculation.newRating.GetRating()).ToList();

                // We always expect players to be more than 4
                int MatchSize = 8;
                for (int bigIndex = 0; bigIndex < playersByRating.Count(); bigIndex += MatchSize)
                {
                    // GetRange throws when fewer than eight players remain from bigIndex, so the
                    // pool size must be a multiple of eight.
                    List<TestRankPlayer> playersForMatch = playersByRating.ToList().GetRange(bigIndex, MatchSize);

                    List<TestRankPlayer> teamA = new List<TestRankPlayer>();
                    List<TestRankPlayer> teamB = new List<TestRankPlayer>();
                    
                    List<TestRankPlayer> construction = teamA;
                    List<TestRankPlayer> alternate = teamB;

                    // This is here to make the algorithm more fair. Starting off with an equal priority of teams is best
                    int index = 0;
                    // Snake draft over the eight sorted players. Step 0 gives rank 0 to A, step 1
                    // gives 1 and 2 to B, step 2 gives 3 and 4 to A, step 3 gives 5 and 6 to B,
                    // and step 4 gives 7 to A. A ends with ranks 0, 3, 4, 7 and B with 1, 2, 5, 6.
                    for (int i = 0; i < 5; i++)
                    {
                        if (i == 0 || i == 4)
                            construction.Add(playersForMatch.ElementAt(index++)); 
                        else
                        {
                            construction.Add(playersForMatch.ElementAt(index++));
                            construction.Add(playersForMatch.ElementAt(index++));
                        }

                        // Swaps the receiving team after every step so picks alternate.
                        var tAlternate = construction;
                        construction = alternate;
                        alternate = tAlternate;
                    }

                    // Debug.Assert only fires in builds with DEBUG defined.
                    Debug.Assert(teamA.Count == 4 && teamB.Count == 4);

                    int priorityA = 0;
                    foreach (var i in teamA)
                    {
                        priorityA += i.priority;
                    }

                    int priorityB = 0;
                    foreach (var i in teamB)
                    {
                        priorityB += i.priority;
                    }

                    List<TestRankPlayer> winners = null;
                    List<TestRankPlayer> losers = null;

                    // A tie in priority sums goes to team B.
                    if (priorityA > priorityB)
                    {
                        winners = teamA;
                        losers = teamB;
                    }
                    else
                    {
                        winners = teamB;
                        losers = teamA;
                    }
                    // Both averages are taken from the ratings as they stand before this match's
                    // update.
                    Rating averageWinner = GenerateAverageRating(winners.Select(x => x.calculation).ToList(), calulator);
                    Rating averageLoser= GenerateAverageRating(losers.Select(x => x.calculation).ToList(), calulator);

                    // All eight results are collected first and applied in a single UpdateRatings
                    // call.
                    RatingPeriodResults results = new RatingPeriodResults();
                    
                    foreach (var p in winners)
                    {
                        // The winning side goes first in AddResult, as the loser loop confirms by
                        // passing the averaged winner first.
                        results.AddResult(p.calculation.newRating, averageLoser);
                        ++records[p.calculation.playerId].win;
                    }

                    foreach (var p in losers)
                    {
                        results.AddResult(averageWinner, p.calculation.newRating);
                        ++records[p.calculation.playerId].loss;
                    }

                    calulator.UpdateRatings (results);
                }
            }

            // The final ordering puts the highest rating first.
            var orderedPlayers = players.OrderByDescending(p => p.calculation.newRating.GetRating());

            System.Console.WriteLine("----- SKILL CALCULATION SIMULATION OF " + gamesToSimulate);
            foreach (var i in orderedPlayers)
            {
                Profile.Record record = records[i.calculation.playerId];
                // One tab-separated row per player: wins, losses, rating, deviation and hidden
                // weight.
                System.Console.WriteLine(i.calculation.playerId + "\t" + 
                    "W: " + record.win + "\t" + 
                    "L: " + record.loss + "\t" + 
                    "R: " + i.calculation.newRating.GetRating() + "\t" + 
                    "RD: " + i.calculation.newRating.GetRatingDeviation() + "\t" + 
                    "Weight: " + i.priority);
            }

        }

        /// <summary>
        /// Same priority-decided scheme on a fixed group of eight players, without win/loss records
        /// or printing; Run does not call it.
        /// </summary>
        private static void TestRankBasedOddsGlicko(int gamesToSimulate)
        {
            var calulator = new Glicko2.RatingCalculator();
            var random = new System.Random();

            List<TestRankPlayer> players = new List<TestRankPlayer>();

            // Create eight (8) players
            for (int i = 1; i <= 8; i++)
            {
                var result = new GameLogic.Ranking.PlayerCalculation();
                result.playerId = "player-" + i;
                result.newRating = new Rating(calulator);

                TestRankPlayer trp = new TestRankPlayer();
                trp.calculation = result;
                trp.priority = random.Next (1, 101);
                players.Add(trp);
            }

            for (int iteration = 0; iteration < gamesToSimulate; iteration++)
            {
                // The ordering is evaluated lazily by each ElementAt call. Ratings stay fixed
                // until UpdateRatings, so every call sees the same order.
                var playersByRating = players.OrderByDescending(p => p.calculation.newRating.GetRating());

                List<TestRankPlayer> teamA = new List<TestRankPlayer>();
                List<TestRankPlayer> teamB = new List<TestRankPlayer>();

                var construction = teamA;
                var alternate = teamB;

                // This is here to make the algorithm more fair. Starting off with an equal priority of teams is best
                int index = 0;
                for (int i = 0; i < 5; i++)
                {
                    if (i == 0 || i == 4)
                        construction.Add(playersByRating.ElementAt(index++)); 
                    else
                    {
                        construction.Add(playersByRating.ElementAt(index++));
                        construction.Add(playersByRating.ElementAt(index++));
                    }

                    var tAlternate = construction;
                    construction = alternate;
                    alternate = tAlternate;
                }

                Debug.Assert(teamA.Count == 4 && teamB.Count == 4);

                int priorityA = 0;
                foreach (var i in teamA)
                {
                    priorityA += i.priority;
                }

                int priorityB = 0;
                foreach (var i in teamB)
                {
                    priorityB += i.priority;
                }

                List<TestRankPlayer> winners = null;
                List<TestRankPlayer> losers = null;

                if (priorityA > priorityB)
                {
                    winners = teamA;
                    losers = teamB;
                }
                else
                {
                    winners = teamB;
                    losers = teamA;
                }


                Rating averageWinner = GenerateAverageRating(winners.Select(x => x.calculation).ToList(), calulator);
                Rating averageLoser = GenerateAverageRating(losers.Select(x => x.calculation).ToList(), calulator);

                RatingPeriodResults results = new RatingPeriodResults();

                foreach (var p in winners)
                {
                    results.AddResult(p.calculation.newRating, averageLoser);
                }

                foreach (var p in losers)
                {
                    results.AddResult(averageWinner, p.calculation.newRating);
                }

                calulator.UpdateRatings (results);
            }
        }

        /// <summary>
        /// Eight players whose winners are picked by coin flip, so no hidden strength exists for
        /// ratings to track; Run does not call it.
        /// </summary>
        private static void TestGlickoRun(int gamesToSimulate)
        {
            var calulator = new Glicko2.RatingCalculator();

            List<GameLogic.Ranking.PlayerCalculation> players = new List<GameLogic.Ranking.PlayerCalculation>();

            // Create eight (8) players
            for (int i = 1; i <= 8; i++)
            {
                var result = new GameLogic.Ranking.PlayerCalculation();
                result.playerId = "player-" + i;
                result.newRating = new Rating(calulator);

                players.Add(result);
            }

            for (int iteration = 0; iteration < gamesToSimulate; iteration++)
            {
                List<GameLogic.Ranking.PlayerCalculation> teamA = new List<GameLogic.Ranking.PlayerCalculation>();
                List<GameLogic.Ranking.PlayerCalculation> teamB = new List<GameLogic.Ranking.PlayerCalculation>();

                var playersByRating = players.OrderByDescending(p => p.newRating.GetRating());

                var construction = teamA;
                var alternate = teamB;

                // This is here to make the algorithm more fair. Starting off with an equal priority of teams is best
                int index = 0;
                for (int i = 0; i < 5; i++)
                {
                    if (i == 0 || i == 4)
                        construction.Add(playersByRating.ElementAt(index++)); 
                    else
                    {
                        construction.Add(playersByRating.ElementAt(index++));
                        construction.Add(playersByRating.ElementAt(index++));
                    }
                    
                    var tAlternate = construction;
                    construction = alternate;
                    alternate = tAlternate;
                }

                Debug.Assert(teamA.Count == 4 && teamB.Count == 4);

                System.Random random = new System.Random();
                // Next(2) yields 0 or 1, giving each team the win with equal odds.
                int result = random.Next(2);

                List<GameLogic.Ranking.PlayerCalculation> winners = null;
                List<GameLogic.Ranking.PlayerCalculation> losers = null;

                if (result == 0)
                {
                    winners = teamA;
                    losers = teamB;
                }
                else
                {
                    winners = teamB;
                    losers = teamA;
                }

                Rating averageWinner = GenerateAverageRating(winners, calulator);
                Rating averageLoser = GenerateAverageRating(losers, calulator);

                RatingPeriodResults results = new RatingPeriodResults();

                foreach (var p in winners)
                {
                    results.AddResult(p.newRating, averageLoser);
                }

                foreach (var p in losers)
                {
                    results.AddResult(averageWinner, p.newRating);
                }

                calulator.UpdateRatings (results);
            }
        }

        /// <summary>
        /// Sums rating, deviation and volatility and divides each by a fixed 4, matching the
        /// four-player teams the callers build. For example, ratings 1600, 1500, 1500 and 1400
        /// average to 1500. The result is a new Rating object built with the same calculator.
        /// </summary>
        private static Rating GenerateAverageRating(List<GameLogic.Ranking.PlayerCalculation> team, RatingCalculator calculator)
        {
            double avgRating = 0.0f;
            double avgRD = 0.0f;
            double avgVol = 0.0f;

            foreach (var p in team)
            {
                avgRating += p.newRating.GetRating ();
                avgRD += p.newRating.GetRatingDeviation();
                avgVol += p.newRating.GetVolatility();
            }

            return new Rating(calculator, avgRating / 4.0, avgRD / 4.0, avgVol / 4.0);
        }
    }
}
