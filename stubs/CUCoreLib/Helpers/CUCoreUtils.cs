// Stand-in for CUCoreLib's helpers (CUCoreLib.Helpers): whether the game is the demo, and running one
// console line.
namespace CUCoreLib.Helpers
{
    public static class CUCoreUtils
    {
        /// <summary>The stand-in game is the full game, never the demo.</summary>
        public static bool IsDemo()
        {
            return false;
        }

        public static void ConsoleRunCommand(ConsoleScript console, string line)
        {
            console.ExecuteCommand(line);
        }
    }
}
