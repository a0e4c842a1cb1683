// Stand-in for Steamworks.NET's SteamMatchmaking (Steamworks): lobby data, key and value per lobby,
// kept in memory.
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamMatchmaking
    {
        private static readonly Dictionary<ulong, Dictionary<string, string>> LobbyData = new Dictionary<ulong, Dictionary<string, string>>();

        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            if (!LobbyData.TryGetValue(steamIDLobby.m_SteamID, out var data))
                LobbyData[steamIDLobby.m_SteamID] = data = new Dictionary<string, string>();
            data[pchKey] = pchValue;
            return true;
        }

        /// <summary>The value of a lobby's key, or "" when it has none (as Steam answers).</summary>
        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            return LobbyData.TryGetValue(steamIDLobby.m_SteamID, out var data) && data.TryGetValue(pchKey, out string value) ? value : "";
        }
    }
}
