// Stand-in for KrokMp's multiplayer main-menu window (UIMainMenu): whether it is open.
public static class UIMainMenu
{
    public static bool open;

    public static bool IsOpen() => open;
}
