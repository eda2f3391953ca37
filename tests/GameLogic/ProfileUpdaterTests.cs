/*
 * Checks that ProfileUpdater applies a ranked result to two profiles matched to the stats by
 * player ID: their ratings move apart from an equal start, the winner's deviation shrinks, and
 * each ranked record counts the result.
 */
using System.Collections.Generic;
using GameLogic;
using GameLogic.Tests;
using static GameLogic.WebService.Model.UpdatePlayerStats;
using Xunit;

namespace Tests.GameLogic
{
    public class ProfileUpdaterTests
    {
        static Profile NewProfile(string playerId)
        {
            var profile = new Profile { playerId = playerId };
            // Both players start from the same rating, deviation and volatility, so any difference
            // afterwards comes from the result alone.
            profile.rankedRankingData = new Profile.RankingData { rating = 1500, deviation = 350, volatility = 0.06 };
            return profile;
        }

        [Fact]
        public void RankedWinRaisesWinnerAndLowersLoser()
        {
            var winner = NewProfile("winner");
            var loser = NewProfile("loser");
            var stats = new List<PlayerStats>
            {
                new PlayerStats { externalPlayerId = "winner", playerCount = 1, winner = true },
                new PlayerStats { externalPlayerId = "loser", playerCount = 1, winner = false },
            };

            ProfileUpdater.Update(stats, new List<Profile> { winner, loser }, MatchType.Ranked, new Logger());

            Assert.True(winner.rankedRankingData.rating > 1500);
            Assert.True(loser.rankedRankingData.rating < 1500);
            Assert.True(winner.rankedRankingData.deviation < 350);
            Assert.Equal(1, winner.rankedRecord.win);
            Assert.Equal(1, loser.rankedRecord.loss);
        }
    }
}
