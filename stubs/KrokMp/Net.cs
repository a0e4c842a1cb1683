// Stand-in for KrokMp's network state (Net) and a server's public listing (NetPublicServerInfo): the
// local server's listing, and per listing its lobby, name and the layer it is on.
public static class Net
{
    public static NetPublicServerInfo MY_SERVER_INFO;
}

public class NetPublicServerInfo
{
    public KSteam.Lobby steam_lobby_info;
    public string name;
    public int layer;
}
