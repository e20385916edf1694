/*
 * Wraps one shared System.Random behind static helpers, so rules code can be made repeatable by
 * seeding it.
 */
using System;

namespace LastReliquary.Rules
{
    // Seedable random source for deterministic rules tests.
    public static class GameRandom
    {
        private static Random rng = new Random();

        /// <summary>
        /// Replaces the generator, so later draws repeat for the same seed.
        /// </summary>
        public static void Seed(int seed) => rng = new Random(seed);

        public static float Value() => (float)rng.NextDouble();

        public static int Range(int minInclusive, int maxExclusive) => rng.Next(minInclusive, maxExclusive);

        public static bool Chance(float probability) => rng.NextDouble() < probability;

        /// <summary>
        /// Rounds halves upward: 2.5 gives 3, and -2.5 gives -2.
        /// </summary>
        public static int Round(double value) => (int)Math.Floor(value + 0.5);
    }
}
