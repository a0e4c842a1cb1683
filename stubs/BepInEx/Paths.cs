// Stand-in for BepInEx 5's Paths (BepInEx): the game and BepInEx folders. The start names the game
// folder with StandInSetGameRoot; the BepInEx folders are derived from it as BepInEx lays them out.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string PluginPath { get; private set; }
        public static string CachePath { get; private set; }

        public static void StandInSetGameRoot(string root)
        {
            string bepInExRoot = Path.Combine(Path.GetFullPath(root), "BepInEx");
            PluginPath = Path.Combine(bepInExRoot, "plugins");
            CachePath = Path.Combine(bepInExRoot, "cache");
        }
    }
}
