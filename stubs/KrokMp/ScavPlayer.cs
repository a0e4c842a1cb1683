// Stand-in for KrokMp's network player (ScavPlayer): the local player and its team colour.
using UnityEngine;

public class ScavPlayer : MonoBehaviour
{
    public static ScavPlayer LocalPlayer;

    public Color32 playerColor;
}
