// Stand-in for Unity's Application: the persistent-data folder, which the start sets, and Quit, which the start
// reads to end the game.
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        private static string _persistentDataPath = Path.Combine(Directory.GetCurrentDirectory(), "PersistentData");

        public static string persistentDataPath => _persistentDataPath;

        public static bool StandInQuitRequested { get; private set; }

        public static void Quit() => StandInQuitRequested = true;

        public static void StandInSetPersistentDataPath(string path)
        {
            _persistentDataPath = Path.GetFullPath(path);
            Directory.CreateDirectory(_persistentDataPath);
        }
    }
}
