/*
 * Updates Glicko-2 ratings for a two-team match. Each opposing team is treated as a single
 * opponent whose rating is the team's average.
 */
using System.Collections.Generic;
using Glicko2;
using GameLogic.Stats;

namespace GameLogic.Ranking;

public class PlayerCalculation
{
    public string playerId;
    public Rating originalRating;
    public Rating newRating;
}

public class Calculator // Glicko2 calculator
{
    /// <summary>
    /// Each winner is recorded as beating the losing team's average, and each loser as losing to
    /// the winning team's average. The averages read originalRating, but the results are attached
    /// to each player's newRating, so newRating must be set before this is called.
    /// </summary>
    public static void CalculateResults(RatingCalculator calculator, List<PlayerCalculation> winningTeamCalcs, List<PlayerCalculation> losingTeamCalcs)
    {
        Rating winnerRating = Calculator.GenerateAverageTeamPlayerRating(calculator, winningTeamCalcs);
        Rating loserRating = Calculator.GenerateAverageTeamPlayerRating(calculator, losingTeamCalcs);
        var results = new RatingPeriodResults();
        foreach (var winnerCalc in winningTeamCalcs)
        {
            results.AddResult(winnerCalc.newRating, loserRating);
        }

        foreach (var loserCalc in losingTeamCalcs)
        {
            results.AddResult(winnerRating, loserCalc.newRating);
        }

        calculator.UpdateRatings(results);
    }

    /// <summary>
    /// Takes the plain mean of rating, deviation and volatility over the team. An empty team
    /// divides 0 by 0, which yields NaN for all three.
    /// </summary>
    private static Rating GenerateAverageTeamPlayerRating(RatingCalculator calculator, List<PlayerCalculation> team)
    {
        double totalRating = 0;
        double totalRD = 0;
        double totalVolatility = 0;
        double numPlayers = team.Count;
        foreach (PlayerCalculation calc in team)
        {
            totalRating += calc.originalRating.GetRating();
            totalRD += calc.originalRating.GetRatingDeviation();
            totalVolatility += calc.originalRating.GetVolatility();
        }

        return new Rating(calculator, totalRating / numPlayers, totalRD / numPlayers, totalVolatility / numPlayers);
    }
}
