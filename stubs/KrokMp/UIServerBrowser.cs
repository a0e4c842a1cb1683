// Stand-in for KrokMp's server browser window (UIServerBrowser): it lists the Steam lobbies when it opens,
// and OnGUI draws one box per listed server with its name and its layer's title.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Steamworks;
using UnityEngine;

public class UIServerBrowser : MonoBehaviour
{
    public static List<NetPublicServerInfo> CurFilteredServerList = new List<NetPublicServerInfo>();

    private void OnEnable()
    {
        Refresh();
    }

    /// <summary>Lists the lobbies with a server name: name, layer and the lobby with its data.</summary>
    public static void Refresh()
    {
        CurFilteredServerList.Clear();
        foreach (var (lobby, data) in SteamMatchmaking.StandInLobbyList())
        {
            if (!data.TryGetValue("name", out string name))
                continue;
            data.TryGetValue("layer", out string layer);
            CurFilteredServerList.Add(new NetPublicServerInfo
            {
                name = name,
                layer = int.TryParse(layer, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) ? number : 0,
                steam_lobby_info = new KSteam.Lobby { lobby_steamID = lobby, metadata = data }
            });
        }
    }

    private void OnGUI()
    {
        _GUI_RenderServerBrowser();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void _GUI_RenderServerBrowser()
    {
        foreach (NetPublicServerInfo server in CurFilteredServerList)
        {
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(server.name ?? "");
            string title = null;
            if (Locale.currentLang?.other == null || !Locale.currentLang.other.TryGetValue("layertitle" + server.layer, out title))
                title = server.layer.ToString();
            GUILayout.Label(title);
            GUILayout.EndVertical();
        }
    }
}
