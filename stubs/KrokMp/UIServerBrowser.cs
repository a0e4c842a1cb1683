// Stand-in for KrokMp's server browser window (UIServerBrowser): OnGUI draws one box per listed
// server with its name and its layer's title.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class UIServerBrowser : MonoBehaviour
{
    public static List<NetPublicServerInfo> CurFilteredServerList = new List<NetPublicServerInfo>();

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
