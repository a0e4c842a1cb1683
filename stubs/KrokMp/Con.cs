// Stand-in for KrokMp's console window (Con): whether it is open.
public static class Con
{
    public static bool consoleOpen;

    public static bool IsConsoleOpen() => consoleOpen;
}
