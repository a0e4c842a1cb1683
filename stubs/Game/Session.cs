// The start's multiplayer part (what KrokMp's netcode does for the game): a game hosts a session on a
// 127.0.0.1 port or joins one through CUCoreLib's bridge. The host opens its lobby, and tells the joined
// games its run (seed, layer, distance) whenever it enters a layer; a joined game follows into that layer,
// so both generate the same base layer.
using CUCoreLib.Networking;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Game
{
    public static class Session
    {
        public const string RunChannel = "game.run";

        /// <summary>Hosts on the port (0 takes a free one) and opens the lobby; returns the port.</summary>
        public static int Host(int port)
        {
            int bound = MultiplayerApi.StandInHost(port);
            MultiplayerApi.RegisterServerHandler(RunChannel, _ => CurrentRun());
            KSteam.Server_CreateLobby("Server " + bound);
            var driver = new GameObject("Session") { hideFlags = HideFlags.HideAndDontSave };
            Object.DontDestroyOnLoad(driver);
            driver.AddComponent<HostDriver>();
            Debug.Log($"Hosting on 127.0.0.1:{bound}.");
            return bound;
        }

        /// <summary>Joins the game hosting on the port and follows it into its run.</summary>
        public static void Join(int port)
        {
            MultiplayerApi.StandInJoin(port);
            MultiplayerApi.RegisterClientHandler(RunChannel, Follow);
            MultiplayerApi.RequestServer(RunChannel, new JObject(), Follow);
            Debug.Log($"Joined 127.0.0.1:{port}.");
        }

        /// <summary>The host's current layer, or null while it is in no run.</summary>
        private static JObject CurrentRun()
        {
            var world = WorldGeneration.world;
            if (world == null || !world.worldExists) return null;
            return new JObject { ["seed"] = world.seed, ["depth"] = world.biomeDepth, ["traveled"] = world.totalTraveled, ["debug"] = world.debugWorld };
        }

        private static void Follow(JToken run)
        {
            if (run is not JObject layer) return;
            int seed = layer.Value<int>("seed"), depth = layer.Value<int>("depth"), traveled = layer.Value<int>("traveled");
            var world = WorldGeneration.world;
            if (world != null && world.seed == seed && world.biomeDepth == depth && world.totalTraveled == traveled) return;
            WorldGeneration.runSeed = seed;
            WorldGeneration.runDepth = depth;
            WorldGeneration.runTraveled = traveled;
            WorldGeneration.runDebugWorld = layer.Value<bool>("debug");
            SaveSystem.loadedRun = false;
            Debug.Log($"Following the host into layer {depth + 1} of run {seed}.");
            Scenes.LoadGameplay();
        }

        /// <summary>On the host: each new layer goes to the joined games and into the lobby's data.</summary>
        private sealed class HostDriver : MonoBehaviour
        {
            private WorldGeneration _announced;

            private void Update()
            {
                var world = WorldGeneration.world;
                if (world == null || !world.worldExists || world == _announced) return;
                _announced = world;
                MultiplayerApi.Broadcast(RunChannel, CurrentRun());
                KSteam.Server_UpdateLobbyData();
            }
        }
    }
}
