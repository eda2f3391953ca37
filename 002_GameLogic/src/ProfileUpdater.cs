/*
 * Applies one match's results to player profiles. Update pairs each stats entry with its profile
 * by player id, adds match stats into the profile totals, and splits players into winners and
 * losers. When the match is rated and both sides have players, it runs a Glicko-2 calculation over
 * the two groups. Each result is then adjusted for dropped players and short-handed losers,
 * floored at 200, and written back through Profile.UpdateRank together with the win/loss record.
 */
using System.Collections.Generic;
using System.Linq;
using GameLogic.Interfaces;
using GameLogic.Ranking;
using static GameLogic.WebService.Model.UpdatePlayerStats;
using Glicko2;

namespace GameLogic
{
    public static class ProfileUpdater
    {
        public class UpdateEntry
        {
            public Profile profile;
            public PlayerStats stats;
            public PlayerCalculation calc;

            public UpdateEntry(Profile profile, PlayerStats stats)
            {
                this.profile = profile;
                this.stats = stats;
            }
        }

        const int RATING_LOWER_BOUND = 200;

        public static void Update(List<PlayerStats> playerStats, List<Profile> profiles, MatchType matchType, ILogger logger)
        {
            Dictionary<string, UpdateEntry> updateEntries = new Dictionary<string, UpdateEntry>();
            // True for both Ranked and Unranked. Any other match type only adds playing-time
            // minutes.
            bool isRanked = matchType == MatchType.Ranked || matchType == MatchType.Unranked;
            List <Profile> winners = new List<Profile>();
            List <Profile> losers = new List<Profile>();
            foreach (PlayerStats stats in playerStats)
            {
                foreach (Profile profile in profiles)
                {
                    if (profile.playerId == stats.externalPlayerId)
                    {
                        // If two stats entries match one profile, the dictionary keeps the later
                        // entry, but the profile joins the winner or loser list once per entry.
                        updateEntries[profile.playerId] = new UpdateEntry(profile, stats);

                        if (isRanked)
                        {
                            profile.stats.berries += stats.berries;
                            profile.stats.deaths += stats.deaths;
                            profile.stats.kills += stats.kills;
                            profile.stats.snailDistance += stats.snailDistance;
                        }

                        // Seconds become minutes, so 90 queen seconds add 1.5 minutes.
                        profile.stats.queenMinutes += stats.queenSeconds / 60.0f;
                        profile.stats.warriorMinutes += stats.warriorSeconds / 60.0f;
                        profile.stats.runnerMinutes += stats.runnerSeconds / 60.0f;

                        if (stats.winner)
                        {
                            winners.Add(profile);
                        }
                        else
                        {
                            losers.Add(profile);
                        }
                    }
                }
            }

            // With no winners, no losers, or an unrated match, ratings and records stay unchanged.
            if ((winners.Count > 0 && losers.Count > 0) && isRanked)
            {
                // Every participating profile needs ranking data for this match type, because
                // GeneratePlayerCalcs reads it without a null check.
                RatingCalculator calculator = new RatingCalculator();
                List<PlayerCalculation> winningCalcs = GeneratePlayerCalcs(calculator, winners, matchType);
                List<PlayerCalculation> losingCalcs = GeneratePlayerCalcs(calculator, losers, matchType);

                Calculator.CalculateResults(calculator, winningCalcs, losingCalcs);

   
                // Attach each PlayerCalculation to its entry by playerId
                foreach (PlayerCalculation calc in winningCalcs.Concat(losingCalcs))
                {
                    updateEntries[calc.playerId].calc = calc;
                }

                int nonDropWinners = 0;
                int nonDropLosers = 0;
                int winners_dropped = 0;
                int losers_dropped = 0;
                
                // Calculate team counts
                foreach(var player in updateEntries) {
                    var stats = player.Value.stats;
                    if (stats.winner) {
                        if (stats.dropped) {
                            winners_dropped += stats.playerCount;
                        }
                        else {
                            nonDropWinners += stats.playerCount;
                        }
                    }
                    else {
                        if (stats.dropped) {
                            losers_dropped += stats.playerCount;
                        }
                        else {
                            nonDropLosers += stats.playerCount;
                        }
                    }
                }

                foreach (var updateEntry in updateEntries)
                {
                    UpdateEntry entry = updateEntry.Value;
                    Profile.Record record = entry.profile.GetRecordForMatchType(matchType);

                    if (entry.stats.dropped)
                    {
                        // A dropped player's change is doubled and forced negative: +10 becomes
                        // -20 and -15 becomes -30. The new deviation and volatility are kept.
                        double deltaRating = entry.calc.newRating.GetRating() - entry.calc.originalRating.GetRating();
                        double newDeltaRating = deltaRating * 2.0;
                        
                        // If rating delta is > 0 then it increased, we want to make sure we cancel that out and then some
                        if (newDeltaRating > 0)
                            newDeltaRating = -newDeltaRating;

                        entry.calc.newRating = new Rating(calculator, entry.calc.originalRating.GetRating() + newDeltaRating, entry.calc.newRating.GetRatingDeviation(), entry.calc.newRating.GetVolatility());

                        // Drops always count as losses
                        record.loss++;
                    }
                    else
                    {
                        if (entry.stats.winner)
                        {
                            record.win++;
                        }
                        else
                        {
                            // A remaining loser is spared when the winners kept more players and
                            // the losers lost more to drops. With 4 winners and none dropped
                            // against 3 losers and 1 dropped, the original rating is restored and
                            // no loss is recorded.
                            if (nonDropWinners > nonDropLosers && losers_dropped > winners_dropped) { 
                                entry.calc.newRating = entry.calc.originalRating;
                            }
                            else { 
                                record.loss++;
                            }
                        }
                    }

                    // Ratings never fall below 200, so a calculated 180 is stored as 200.
                    double newRating = System.Math.Max(RATING_LOWER_BOUND, entry.calc.newRating.GetRating());
                    entry.calc.newRating.SetRating(newRating);

                    entry.profile.UpdateRank(matchType, entry.calc);

                    logger.Debug("- " + entry.profile.playerId + 
                        " - league: " + entry.profile.currentLeague + 
                        " newRecord: " + entry.profile.rankedRecord.win + "/" + entry.profile.rankedRecord.loss +
                        " oR: " + entry.calc.originalRating.GetRating() + 
                        " nR: " + entry.calc.newRating.GetRating() + 
                        " oRD: " + entry.calc.originalRating.GetRatingDeviation() + 
                        " nRD: " + entry.calc.newRating.GetRatingDeviation());
                }
            }
        }

        /// <summary>
        /// Builds one calculation per profile with two separate rating objects from the same stored
        /// values. The original stays as a baseline while the new one receives results.
        /// </summary>
        static List<PlayerCalculation> GeneratePlayerCalcs(RatingCalculator calculator, List<Profile> profiles, MatchType matchType)
        {
            List<PlayerCalculation> calcs = new List<PlayerCalculation>();
            foreach (Profile profile in profiles)
            {
                Profile.RankingData rankingData = profile.GetRankingDataForMatchType(matchType);

                PlayerCalculation calc = new PlayerCalculation();
                calc.playerId = profile.playerId;
                calc.originalRating = new Rating(calculator, rankingData.rating, rankingData.deviation, rankingData.volatility);
                calc.newRating = new Rating(calculator, rankingData.rating, rankingData.deviation, rankingData.volatility);
                calcs.Add(calc);
            }
            return calcs;
        }
    }
}
