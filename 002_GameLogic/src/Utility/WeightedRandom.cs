/*
 * Picks values at random in proportion to their weights. Add stores each distinct value with its
 * weight and keeps a running total. Random builds cumulative shares of that total and returns the
 * first value whose share exceeds a uniform draw in [0, 1).
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using GameLogic.Utility;
using GameLogic.Utility.Extensions;

namespace GameLogic.Utility
{
    public class WeightedRandom<T>
    {
        private List<T> values;
        private List<float> weights;
        private float totalWeight;
        private System.Random random;

        public WeightedRandom()
            : this(new System.Random())
        {
        }

        public WeightedRandom(System.Random random)
        {
            values = new List<T>();
            weights = new List<float>();
            totalWeight = 0;
            this.random = random;
        }

        public void Add(T value, float weight)
        {
            Game.staticPlatform.Assert(!values.Contains(value), null);
            values.Add(value);
            weights.Add(weight);
            totalWeight += weight;
        }

        public T Random()
        {
            float[] weightMap = new float[weights.Count];
            float sum = 0;
            for (int i = 0; i < weights.Count; i++)
            {
                // Example: weights 1 and 3 give shares 0.25 and 1.0, so a draw of 0.1 returns the
                // first value and 0.5 the second. If rounding leaves every share below the draw,
                // index stays 0.
                weightMap[i] = sum + weights[i] / totalWeight;
                sum = weightMap[i];
            }

            double rand = random.NextDouble();

            int index = 0;
            for (int i = 0; i < weightMap.Length; i++)
            {
                if (rand < weightMap[i])
                {
                    index = i;
                    break;
                }
            }

            // With no values this index is out of range; HasValues lets callers check first.
            return values[index];
        }

        public bool HasValues()
        {
            return values.Count > 0;
        }
    }
}
