using System.IO;
using Xunit;
namespace CustomStructures.Tests
{
    public class ScratchTests
    {
        [Fact] public void A() { if (Isolated.Run()) return; Log("A"); }
        [Fact] public void B() { if (Isolated.Run()) return; Log("B"); }
        [Fact] public void C() { if (Isolated.Run()) return; using var game = new TestGame(); game.Host.Start(); Log("C"); }
        private static void Log(string n) => File.AppendAllText("/tmp/tb2.txt", n + " " + (HarmonyLib.AccessTools.TypeByName("PreRunScript") == typeof(PreRunScript)) + " " + (HarmonyLib.AccessTools.TypeByName("AdaptiveButton") == typeof(AdaptiveButton)) + "\n");
    }
}
