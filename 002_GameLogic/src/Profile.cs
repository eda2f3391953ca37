/*
 * Holds a player's account data: separate ranked and unranked ratings and win/loss records,
 * lifetime stats, league standing and a ranked timeout. The match type selects which rating and
 * record a caller reads or updates. UpdateRank writes new rating results into the selected data,
 * and for ranked matches it also tracks the highest rating and the last change.
 */
using System;
using GameLogic.Ranking;
using Glicko2;
 
namespace GameLogic
{
    public class Profile
    {
        public enum Status { Online, Offline, Invited, InGame, Member, CustomMatchLobby, Searching, Hosting };

        public class RankingData
        {
            public double rating = 0.0f;
            public double deviation = 0.0f;
            public double volatility = 0.0f;

            /// <summary>
            /// Floors rather than rounds, so 1499.7 gives 1499.
            /// </summary>
            public int roundedRating => (int)System.Math.Floor(rating);

            public RankingData()
            {
            }

            /// <summary>
            /// Copies rating, deviation and volatility out of a rating object so the profile keeps
            /// plain numbers.
            /// </summary>
            public RankingData(Rating rating)
            {
                this.rating = rating.GetRating();
                deviation = rating.GetRatingDeviation();
                volatility = rating.GetVolatility();
            }
        }

        public class Record
        {
            public int win = 0;
            public int loss = 0;

            public Record()
            {
            }

            public Record(int win, int loss)
            {
                this.win = win;
                this.loss = loss;
            }
        }

        public class Stats
        {
            public int kills = 0;
            public int deaths = 0;
            public int berries = 0;
            public float snailDistance = 0;
            public float runnerMinutes = 0;
            public float warriorMinutes = 0;
            public float queenMinutes = 0;
        }

        public class ExternalIds
        {
            public string discord;
            public string nintendo;
            public string test;
        }

        public string playerId;
        public string displayName;
        public ExternalIds externalIds;
        public double highestRankingRating = 0;
        /// <summary>
        /// Both ranking data fields start null and the constructor leaves them so. They must be
        /// assigned before ranking code uses them.
        /// </summary>
        public RankingData rankedRankingData = null;
        public RankingData unrankedRankingData = null;
        public Record rankedRecord = null;
        public Record unrankedRecord = null;
        public Stats stats = null;
        public short rankingAdjustment;
        public League.Type previousLeague = League.Type.Bronze;
        public League.Type currentLeague = League.Type.Bronze;
        public DateTime timeoutExpiration = default(DateTime);
        public Status status = Status.Online;
        public int partyCount = 0;
        public string avatarUrl;
        public int rankInLeague = 0;
        public int defaultAvatar = 0;
        public float promotionPercentComplete = 0f;
        public float requiredPlacementMatches = 0f;

        /// <summary>
        /// Truncates toward zero, so 2.9 becomes "2".
        /// </summary>
        public string requiredPlacementMatchesString => ((int) requiredPlacementMatches).ToString();

        public Profile()
        {
            rankedRecord = new Record();
            unrankedRecord = new Record();
            stats = new Stats();
            externalIds = new ExternalIds();
        }

        /// <summary>
        /// Returns -1 when no timeout is active, otherwise the seconds left until
        /// timeoutExpiration, measured in UTC.
        /// </summary>
        public float TimeReaminingInRankedTimeout()
        {
            float time = -1f;
            if (InRankedTimeout())
            {
                time = (float)(timeoutExpiration - DateTime.UtcNow).TotalSeconds;
            }
            return time;
        }

        public bool InRankedTimeout()
        {
            // The default expiration is DateTime's minimum value, so a new profile is never in
            // timeout.
            return timeoutExpiration > DateTime.UtcNow;
        }

        public void UpdateRank(MatchType matchType, PlayerCalculation calc)
        {
            // A match type other than Ranked or Unranked, or unset ranking data, yields null, and
            // the update is skipped.
            RankingData rankingData = GetRankingDataForMatchType(matchType);
            if (rankingData != null)
            {
                int previousRating = rankingData.roundedRating;
                rankingData.rating = calc.newRating.GetRating();
                rankingData.deviation = calc.newRating.GetRatingDeviation();
                rankingData.volatility = calc.newRating.GetVolatility();

                if (matchType == MatchType.Ranked)
                {
                    if (rankingData.rating > highestRankingRating)
                        highestRankingRating = rankingData.rating;

                    // The adjustment is the change in floored ratings: 1499.7 to 1512.2 gives 1512
                    // - 1499 = 13. Unranked updates leave highestRankingRating and
                    // rankingAdjustment untouched.
                    rankingAdjustment = (short)(rankingData.roundedRating - previousRating);
                }
            }
        }

        public RankingData GetRankingDataForMatchType(MatchType matchType)
        {
            RankingData rankingData = null;
            switch (matchType)
            {
                case MatchType.Ranked:
                {
                    rankingData = rankedRankingData;
                    break;
                }
                case MatchType.Unranked:
                {
                    rankingData = unrankedRankingData;
                    break;
                }
            }
            return rankingData;
        }

        /// <summary>
        /// Returns null for any match type other than Ranked or Unranked.
        /// </summary>
        public Record GetRecordForMatchType(MatchType matchType)
        {
            Record record = null;
            switch (matchType)
            {
                case MatchType.Ranked:
                {
                    record = rankedRecord;
                    break;
                }
                case MatchType.Unranked:
                {
                    record = unrankedRecord;
                    break;
                }
            }
            return record;
        }
    }
}
