// Stand-in for KrokMp's console commands: the host's server rules (sv_cheats, sv_allowclientcheats) and
// the server browser window (serverbrowser opens or closes it).
using System;
using UnityEngine;

public static class KrokMpCommands
{
    public static void Register()
    {
        ConsoleScript.Commands.Add(new Command("sv_cheats", "KrokMp: cheat commands on the server: sv_cheats <0|1>", args =>
        {
            KrokoshaScavMultiplayer.rules.sv_cheats = ParseSwitch(args);
            ConsoleScript.instance.LogToConsole("sv_cheats " + (KrokoshaScavMultiplayer.rules.sv_cheats ? 1 : 0));
        }));
        ConsoleScript.Commands.Add(new Command("sv_allowclientcheats", "KrokMp: clients may use cheat commands: sv_allowclientcheats <0|1>", args =>
        {
            KrokoshaScavMultiplayer.rules.AllowClientCheatCommands = ParseSwitch(args);
            ConsoleScript.instance.LogToConsole("sv_allowclientcheats " + (KrokoshaScavMultiplayer.rules.AllowClientCheatCommands ? 1 : 0));
        }));
        ConsoleScript.Commands.Add(new Command("serverbrowser", "KrokMp: opens or closes the server browser.", args =>
        {
            UIServerBrowser open = UnityEngine.Object.FindObjectOfType<UIServerBrowser>();
            if (open != null)
            {
                UnityEngine.Object.Destroy(open.gameObject);
                return;
            }
            var window = new GameObject("UIServerBrowser");
            UnityEngine.Object.DontDestroyOnLoad(window);
            window.AddComponent<UIServerBrowser>();
        }));
    }

    private static bool ParseSwitch(string[] args)
    {
        if (args.Length < 2 || (args[1] != "0" && args[1] != "1"))
            throw new Exception("Usage: " + args[0] + " <0|1>");
        return args[1] == "1";
    }
}
