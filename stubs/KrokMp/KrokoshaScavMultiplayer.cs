// Stand-in for KrokMp's main type (KrokoshaScavMultiplayer): the host's server rules.
public static class KrokoshaScavMultiplayer
{
    public static ServerRules rules = new ServerRules();

    public class ServerRules
    {
        public bool sv_cheats;
        public bool AllowClientCheatCommands;
    }
}
