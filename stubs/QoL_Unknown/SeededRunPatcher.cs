// Stand-in for the QoL mod's seeded random numbers (QoL_Unknown.SeededRunPatcher): one stream
// seeded from SeedManager.CurrentSeed, so the same seed gives the same sequence of values.
using System;

namespace QoL_Unknown
{
    public static class SeededRunPatcher
    {
        private static Random random;
        private static int randomSeed;

        public static void Restart()
        {
            randomSeed = SeedManager.CurrentSeed;
            random = new Random(randomSeed);
        }

        public static int GetSeededRange(int min, int max)
        {
            return max <= min ? min : Stream().Next(min, max);
        }

        public static float GetSeededRange(float min, float max)
        {
            return min + (float)Stream().NextDouble() * (max - min);
        }

        public static float GetSeededValue()
        {
            return (float)Stream().NextDouble();
        }

        private static Random Stream()
        {
            if (random == null || randomSeed != SeedManager.CurrentSeed)
                Restart();
            return random;
        }
    }
}
