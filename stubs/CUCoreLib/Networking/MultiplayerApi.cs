// Stand-in for CUCoreLib's multiplayer bridge to the KrokMp mod (CUCoreLib.Networking): mods register
// message handlers per channel and send JSON payloads; the KrokMp lookups resolve KrokMp's types and
// members by name. This form is single-player: no session runs, so nothing is sent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Newtonsoft.Json.Linq;

namespace CUCoreLib.Networking
{
    public static class MultiplayerApi
    {
        /// <summary>The GUID under which the KrokMp mod is present in the chainloader.</summary>
        public const string KrokMpGuid = "KrokMp";

        private const BindingFlags AnyMember = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        private static readonly Dictionary<string, Action<JToken>> ClientHandlers = new Dictionary<string, Action<JToken>>();
        private static readonly Dictionary<string, Func<JToken, JToken>> ServerHandlers = new Dictionary<string, Func<JToken, JToken>>();

        public static bool IsAvailable => Chainloader.PluginInfos.ContainsKey(KrokMpGuid);
        public static bool IsRunning => false;
        public static bool IsClient => false;
        public static bool IsServer => false;
        public static bool IsHost => false;
        public static bool BridgeReceiversInstalled => IsAvailable;

        public static void RegisterClientHandler(string channel, Action<JToken> handler)
        {
            ClientHandlers[channel] = handler;
        }

        public static void RegisterServerHandler(string channel, Func<JToken, JToken> handler)
        {
            ServerHandlers[channel] = handler;
        }

        /// <summary>Sends to every client; false when no session runs.</summary>
        public static bool Broadcast(string channel, JObject payload)
        {
            return IsRunning;
        }

        /// <summary>Sends to the server's handler for the channel; false when no session runs.</summary>
        public static bool SendToServer(string channel, JObject payload)
        {
            return IsRunning;
        }

        /// <summary>Sends to the server's handler, whose reply goes to onReply; false when no session runs.</summary>
        public static bool RequestServer(string channel, JObject payload, Action<JToken> onReply)
        {
            return IsRunning;
        }

        /// <summary>A type of the KrokMp mod (or a library it brings) by full name; null when KrokMp is absent.</summary>
        public static Type ResolveKrokMpType(string typeName)
        {
            if (!IsAvailable || string.IsNullOrEmpty(typeName))
                return null;
            Type type = KrokMpAssembly()?.GetType(typeName);
            return type ?? AppDomain.CurrentDomain.GetAssemblies()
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

        private static Assembly KrokMpAssembly()
        {
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "KrokMp");
            if (loaded != null)
                return loaded;
            try
            {
                return Assembly.Load("KrokMp");
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
