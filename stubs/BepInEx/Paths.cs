// Stand-in for BepInEx 5's Paths (BepInEx): the game and BepInEx folders. The start names the game
// folder with StandInSetGameRoot; the BepInEx folders are derived from it as BepInEx lays them out.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string CachePath { get; private set; }

        public static void StandInSetGameRoot(string root)
        {
            GameRootPath = Path.GetFullPath(root);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            CachePath = Path.Combine(BepInExRootPath, "cache");
        }
    }
}
