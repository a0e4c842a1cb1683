// Stand-in for KrokMp's Steam lobby layer (KSteam): the current lobby, whose data the host publishes
// through Steam matchmaking.
using System.Collections.Generic;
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

    /// <summary>Publishes the host's server name as the current lobby's data.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Server_UpdateLobbyData()
    {
        if (CURRENT_LOBBY == null || Net.MY_SERVER_INFO == null)
            return;
        SteamMatchmaking.SetLobbyData(CURRENT_LOBBY.lobby_steamID, "name", Net.MY_SERVER_INFO.name ?? "");
    }
}
