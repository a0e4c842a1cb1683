// Stand-in for Steamworks.NET's SteamMatchmaking (Steamworks): lobbies and their data, key and value per
// lobby, kept in memory; the lobby list is the lobbies known here.
using System.Collections.Generic;
using System.Linq;

namespace Steamworks
{
    public static class SteamMatchmaking
    {
        private static readonly Dictionary<ulong, Dictionary<string, string>> LobbyData = new Dictionary<ulong, Dictionary<string, string>>();
        private static ulong nextLobby = 109775240000000001UL;

        /// <summary>A new lobby with no data.</summary>
        public static CSteamID CreateLobby()
        {
            var id = new CSteamID(nextLobby++);
            LobbyData[id.m_SteamID] = new Dictionary<string, string>();
            return id;
        }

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

        /// <summary>The lobby list: every lobby with a copy of its data.</summary>
        public static List<(CSteamID Lobby, Dictionary<string, string> Data)> StandInLobbyList()
        {
            return LobbyData.Select(pair => (new CSteamID(pair.Key), new Dictionary<string, string>(pair.Value))).ToList();
        }
    }
}
