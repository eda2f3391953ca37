// Stand-in: a small Glicko-2 rating calculator (no package registry serves one), with only the
// members the game calls. Written from Glickman's published description of the Glicko-2 method.
using System;
using System.Collections.Generic;

namespace Glicko2
{
    /// <summary>
    /// Converts between the public scale (rating 1500, deviation 350) and Glicko-2's internal one,
    /// and updates every rating that took part in a rating period at once.
    /// </summary>
    public class RatingCalculator
    {
        const double Scale = 173.7178;
        const double ConvergenceTolerance = 0.000001;

        public readonly double defaultRating;
        public readonly double defaultRatingDeviation;
        public readonly double defaultVolatility;
        /// <summary>
        /// System constant tau: how far volatility may move in one period.
        /// </summary>
        readonly double tau;

        public RatingCalculator()
        {
            defaultRating = 1500;
            defaultRatingDeviation = 350;
            defaultVolatility = 0.06;
            tau = 0.5;
        }

        /// <summary>
        /// New values are all worked out from the values before the period, then stored.
        /// </summary>
        public void UpdateRatings(RatingPeriodResults results)
        {
            var updates = new List<(Rating rating, double mu, double phi, double sigma)>();
            foreach (Rating player in results.GetParticipants())
            {
                double mu = (player.GetRating() - defaultRating) / Scale;
                double phi = player.GetRatingDeviation() / Scale;
                double sigma = player.GetVolatility();

                double vInverse = 0;
                double scoreSum = 0;
                foreach (var result in results.GetResults(player))
                {
                    Rating opponent = result.winner == player ? result.loser : result.winner;
                    double score = result.winner == player ? 1 : 0;
                    double opponentPhi = opponent.GetRatingDeviation() / Scale;
                    double g = 1 / System.Math.Sqrt(1 + 3 * opponentPhi * opponentPhi / (System.Math.PI * System.Math.PI));
                    double e = 1 / (1 + System.Math.Exp(-g * (mu - (opponent.GetRating() - defaultRating) / Scale)));
                    vInverse += g * g * e * (1 - e);
                    scoreSum += g * (score - e);
                }
                double v = 1 / vInverse;
                double delta = v * scoreSum;

                double newSigma = NewVolatility(sigma, phi, v, delta);
                double phiStar = System.Math.Sqrt(phi * phi + newSigma * newSigma);
                double newPhi = 1 / System.Math.Sqrt(1 / (phiStar * phiStar) + 1 / v);
                updates.Add((player, mu + newPhi * newPhi * scoreSum, newPhi, newSigma));
            }

            // The stub stores the new values here and returns, leaving the period's games in
            // results, so a second call on the same RatingPeriodResults rates them again. The
            // library instead clears the results once it has applied the new ratings.
            foreach (var update in updates)
            {
                update.rating.SetRating(update.mu * Scale + defaultRating);
                update.rating.SetRatingDeviation(update.phi * Scale);
                update.rating.SetVolatility(update.sigma);
            }
        }

        /// <summary>
        /// Solves for the new volatility by the Illinois variant of regula falsi on f(x) = 0, with
        /// x = ln(sigma^2).
        /// </summary>
        double NewVolatility(double sigma, double phi, double v, double delta)
        {
            double a = System.Math.Log(sigma * sigma);
            Func<double, double> f = x =>
            {
                double ex = System.Math.Exp(x);
                double d = phi * phi + v + ex;
                return ex * (delta * delta - phi * phi - v - ex) / (2 * d * d) - (x - a) / (tau * tau);
            };

            double A = a;
            double B;
            if (delta * delta > phi * phi + v)
            {
                B = System.Math.Log(delta * delta - phi * phi - v);
            }
            else
            {
                int k = 1;
                while (f(a - k * tau) < 0)
                {
                    k++;
                }
                B = a - k * tau;
            }

            double fA = f(A);
            double fB = f(B);
            while (System.Math.Abs(B - A) > ConvergenceTolerance)
            {
                double C = A + (A - B) * fA / (fB - fA);
                double fC = f(C);
                if (fC * fB <= 0)
                {
                    A = B;
                    fA = fB;
                }
                else
                {
                    fA = fA / 2;
                }
                B = C;
                fB = fC;
            }
            return System.Math.Exp(A / 2);
        }
    }

    public class Rating
    {
        double rating;
        double ratingDeviation;
        double volatility;

        public Rating(RatingCalculator calculator)
            : this(calculator, calculator.defaultRating, calculator.defaultRatingDeviation, calculator.defaultVolatility)
        {
        }

        public Rating(RatingCalculator calculator, double rating, double ratingDeviation, double volatility)
        {
            this.rating = rating;
            this.ratingDeviation = ratingDeviation;
            this.volatility = volatility;
        }

        public double GetRating() { return rating; }
        public double GetRatingDeviation() { return ratingDeviation; }
        public double GetVolatility() { return volatility; }
        public void SetRating(double rating) { this.rating = rating; }
        internal void SetRatingDeviation(double ratingDeviation) { this.ratingDeviation = ratingDeviation; }
        internal void SetVolatility(double volatility) { this.volatility = volatility; }
    }

    /// <summary>
    /// The games of one rating period, each a win of one rating over another.
    /// </summary>
    public class RatingPeriodResults
    {
        readonly List<(Rating winner, Rating loser)> results = new List<(Rating winner, Rating loser)>();

        public void AddResult(Rating winner, Rating loser)
        {
            results.Add((winner, loser));
        }

        internal IEnumerable<(Rating winner, Rating loser)> GetResults(Rating player)
        {
            return results.FindAll(r => r.winner == player || r.loser == player);
        }

        internal IEnumerable<Rating> GetParticipants()
        {
            var participants = new List<Rating>();
            foreach (var result in results)
            {
                if (!participants.Contains(result.winner)) participants.Add(result.winner);
                if (!participants.Contains(result.loser)) participants.Add(result.loser);
            }
            return participants;
        }
    }
}
