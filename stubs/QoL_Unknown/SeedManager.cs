// Stand-in for the QoL mod's seeded-run state (QoL_Unknown.SeedManager): whether the run is seeded
// and its seed. The start sets them with SetSeed.
namespace QoL_Unknown
{
    public static class SeedManager
    {
        public static bool IsSeeded;
        public static int CurrentSeed;

        public static void SetSeed(int seed)
        {
            IsSeeded = true;
            CurrentSeed = seed;
            SeededRunPatcher.Restart();
        }
    }
}
