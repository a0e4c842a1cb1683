// Stand-in for CUCoreLib's multiplayer bridge to the KrokMp mod (CUCoreLib.Networking): mods register
// message handlers per channel and send JSON payloads; the KrokMp lookups resolve KrokMp's types and
// members by name. Here the bridge itself carries the messages over TCP on 127.0.0.1: one game hosts on a
// port (StandInHost), others join it (StandInJoin). Each message is one line of JSON:
// {"type":"broadcast"|"send"|"request"|"reply","channel":..,"id":..,"payload":..}. Received messages are
// queued and handled on the main thread, once a frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using System.Threading;
using BepInEx.Bootstrap;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace CUCoreLib.Networking
{
    public static class MultiplayerApi
    {
        /// <summary>The GUID under which the KrokMp mod is present in the chainloader.</summary>
        public const string KrokMpGuid = "KrokMp";

        private const BindingFlags AnyMember = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        private static readonly Dictionary<string, Action<JToken>> ClientHandlers = new Dictionary<string, Action<JToken>>();
        private static readonly Dictionary<string, Func<JToken, JToken>> ServerHandlers = new Dictionary<string, Func<JToken, JToken>>();
        private static readonly Dictionary<int, Action<JToken>> PendingReplies = new Dictionary<int, Action<JToken>>();
        private static readonly ConcurrentQueue<(Connection From, JObject Message)> Inbox = new ConcurrentQueue<(Connection, JObject)>();
        private static readonly List<Connection> Connections = new List<Connection>();
        private static TcpListener listener;
        private static Pump pump;
        private static bool hosting;
        private static bool joined;
        private static int nextRequestId = 1;

        public static bool IsAvailable => Chainloader.PluginInfos.ContainsKey(KrokMpGuid);
        public static bool IsRunning => hosting || joined;
        public static bool IsClient => IsRunning;
        public static bool IsServer => hosting;
        public static bool IsHost => hosting;
        public static bool BridgeReceiversInstalled => IsAvailable;

        public static void RegisterClientHandler(string channel, Action<JToken> handler)
        {
            ClientHandlers[channel] = handler;
        }

        public static void RegisterServerHandler(string channel, Func<JToken, JToken> handler)
        {
            ServerHandlers[channel] = handler;
        }

        /// <summary>Sends to every joined client's handler for the channel; false when this game does not host.</summary>
        public static bool Broadcast(string channel, JObject payload)
        {
            if (!hosting)
                return false;
            var message = new JObject { ["type"] = "broadcast", ["channel"] = channel, ["payload"] = payload };
            foreach (Connection connection in ConnectionsNow())
                connection.Write(message);
            return true;
        }

        /// <summary>Sends to the host's handler for the channel; false when this game has not joined one.</summary>
        public static bool SendToServer(string channel, JObject payload)
        {
            return joined && ConnectionsNow().All(c => c.Write(new JObject { ["type"] = "send", ["channel"] = channel, ["payload"] = payload }));
        }

        /// <summary>Sends to the host's handler, whose reply goes to onReply; false when this game has not joined one.</summary>
        public static bool RequestServer(string channel, JObject payload, Action<JToken> onReply)
        {
            if (!joined)
                return false;
            int id = nextRequestId++;
            PendingReplies[id] = onReply;
            return ConnectionsNow().All(c => c.Write(new JObject { ["type"] = "request", ["channel"] = channel, ["id"] = id, ["payload"] = payload }));
        }

        /// <summary>Hosts a session on 127.0.0.1 (port 0 takes a free one); returns the port.</summary>
        public static int StandInHost(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            hosting = true;
            StartPump();
            TcpListener accepting = listener;
            new Thread(() =>
            {
                try
                {
                    while (true)
                        Open(accepting.AcceptTcpClient());
                }
                catch (Exception)
                {
                    // The listener was stopped.
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>Joins the session hosted on 127.0.0.1 at the port.</summary>
        public static void StandInJoin(int port)
        {
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            joined = true;
            StartPump();
            Open(client);
        }

        /// <summary>Ends the session: closes the listener and every connection.</summary>
        public static void StandInStop()
        {
            hosting = joined = false;
            listener?.Stop();
            listener = null;
            foreach (Connection connection in ConnectionsNow())
                connection.Close();
            lock (Connections)
                Connections.Clear();
            PendingReplies.Clear();
        }

        private static List<Connection> ConnectionsNow()
        {
            lock (Connections)
                return Connections.ToList();
        }

        private static void Open(TcpClient client)
        {
            var connection = new Connection(client);
            lock (Connections)
                Connections.Add(connection);
            new Thread(connection.Read) { IsBackground = true }.Start();
        }

        private static void StartPump()
        {
            if (pump != null)
                return;
            var go = new GameObject("MultiplayerBridge") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(go);
            pump = go.AddComponent<Pump>();
        }

        /// <summary>Handles the received messages on the main thread; a joined game whose host went away leaves the session.</summary>
        private static void HandleInbox()
        {
            while (Inbox.TryDequeue(out var item))
            {
                JObject message = item.Message;
                if (message == null)
                {
                    lock (Connections)
                        Connections.Remove(item.From);
                    if (joined)
                        StandInStop();
                    continue;
                }
                string channel = message.Value<string>("channel");
                JToken payload = message["payload"];
                try
                {
                    switch (message.Value<string>("type"))
                    {
                        case "broadcast" when joined && ClientHandlers.TryGetValue(channel, out var clientHandler):
                            clientHandler(payload);
                            break;
                        case "send" when hosting && ServerHandlers.TryGetValue(channel, out var serverHandler):
                            serverHandler(payload);
                            break;
                        case "request" when hosting:
                            JToken reply = ServerHandlers.TryGetValue(channel, out var handler) ? handler(payload) : null;
                            item.From.Write(new JObject { ["type"] = "reply", ["id"] = message["id"], ["payload"] = reply });
                            break;
                        case "reply" when joined:
                            int id = message.Value<int>("id");
                            if (PendingReplies.TryGetValue(id, out var onReply))
                            {
                                PendingReplies.Remove(id);
                                onReply?.Invoke(payload);
                            }
                            break;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"[CUCoreLib] Multiplayer message on '{channel}' failed: {e}");
                }
            }
        }

        private sealed class Pump : MonoBehaviour
        {
            private void Update() => HandleInbox();
        }

        /// <summary>One TCP connection: lines of JSON each way; a closed connection queues a null message.</summary>
        private sealed class Connection
        {
            private readonly TcpClient _client;
            private readonly StreamWriter _writer;
            private readonly StreamReader _reader;

            public Connection(TcpClient client)
            {
                _client = client;
                _client.NoDelay = true;
                _writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false));
                _reader = new StreamReader(client.GetStream(), new UTF8Encoding(false));
            }

            public bool Write(JObject message)
            {
                try
                {
                    lock (_writer)
                    {
                        _writer.Write(message.ToString(Formatting.None) + "\n");
                        _writer.Flush();
                    }
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            public void Read()
            {
                try
                {
                    string line;
                    while ((line = _reader.ReadLine()) != null)
                    {
                        JObject message;
                        try
                        {
                            message = JObject.Parse(line);
                        }
                        catch (JsonException)
                        {
                            continue;
                        }
                        Inbox.Enqueue((this, message));
                    }
                }
                catch (Exception)
                {
                    // The connection was closed.
                }
                Inbox.Enqueue((this, null));
            }

            public void Close() => _client.Close();
        }

        /// <summary>A type of the KrokMp mod (or a library it brings) by full name; null when KrokMp is absent.</summary>
        public static Type ResolveKrokMpType(string typeName)
        {
            if (!IsAvailable || string.IsNullOrEmpty(typeName))
                return null;
            Type type = KrokMpAssembly()?.GetType(typeName);
            return type ?? GameContext().Assemblies
                .Select(a => a.GetType(typeName))
                .FirstOrDefault(t => t != null);
        }

        public static MethodInfo FindKrokMpMethod(string typeName, string methodName, params Type[] parameterTypes)
        {
            return FindKrokMpMethod(ResolveKrokMpType(typeName), methodName, parameterTypes);
        }

        /// <summary>Null parameter types take the first method of that name.</summary>
        public static MethodInfo FindKrokMpMethod(Type type, string methodName, params Type[] parameterTypes)
        {
            if (type == null)
                return null;
            return parameterTypes == null
                ? type.GetMethods(AnyMember).FirstOrDefault(m => m.Name == methodName)
                : type.GetMethod(methodName, AnyMember, null, parameterTypes, null);
        }

        public static MemberInfo FindKrokMpMember(Type type, string memberName)
        {
            return type?.GetMember(memberName, AnyMember).FirstOrDefault();
        }

        /// <summary>The load context of the game's assemblies (the process's default one when the game runs alone).</summary>
        private static AssemblyLoadContext GameContext() => AssemblyLoadContext.GetLoadContext(typeof(MultiplayerApi).Assembly);

        private static Assembly KrokMpAssembly()
        {
            try
            {
                return GameContext().LoadFromAssemblyName(new AssemblyName("KrokMp"));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
