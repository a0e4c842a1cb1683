// Stand-in for KrokMp's Steam lobby layer (KSteam): the current lobby, whose data the host publishes
// through Steam matchmaking: the server's name and the layer it is on.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Steamworks;

public static class KSteam
{
    public static Lobby CURRENT_LOBBY;

    public class Lobby
    {
        public CSteamID lobby_steamID;
        public Dictionary<string, string> metadata = new Dictionary<string, string>();
    }

    /// <summary>Opens the host's lobby under the server's name and publishes its data.</summary>
    public static void Server_CreateLobby(string serverName)
    {
        CURRENT_LOBBY = new Lobby { lobby_steamID = SteamMatchmaking.CreateLobby() };
        Net.MY_SERVER_INFO = new NetPublicServerInfo { name = serverName, steam_lobby_info = CURRENT_LOBBY };
        Server_UpdateLobbyData();
    }

    /// <summary>Publishes the host's server name and its current layer (1 up) as the current lobby's data.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Server_UpdateLobbyData()
    {
        if (CURRENT_LOBBY == null || Net.MY_SERVER_INFO == null)
            return;
        Net.MY_SERVER_INFO.layer = WorldGeneration.world != null ? WorldGeneration.world.biomeDepth + 1 : 1;
        SteamMatchmaking.SetLobbyData(CURRENT_LOBBY.lobby_steamID, "name", Net.MY_SERVER_INFO.name ?? "");
        SteamMatchmaking.SetLobbyData(CURRENT_LOBBY.lobby_steamID, "layer", Net.MY_SERVER_INFO.layer.ToString(CultureInfo.InvariantCulture));
    }
}
