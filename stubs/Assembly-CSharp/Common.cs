// Stand-in for the game's helpers: Utils.Create (makes an object from its resource id) and Locale with
// its Language (the current language's texts by key).
using System;
using System.Collections.Generic;
using UnityEngine;

public static class Utils
{
    /// <summary>Instantiates the resource named id at pos, turned by rotation degrees; null when there is none.</summary>
    public static GameObject Create(string id, Vector2 pos, float rotation)
    {
        GameObject prefab = Resources.Load<GameObject>(id);
        return prefab != null ? UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, 0f, rotation)) : null;
    }

    /// <summary>Instantiates the resource named id under parent; null when there is none.</summary>
    public static GameObject Create(string id, Transform parent)
    {
        GameObject prefab = Resources.Load<GameObject>(id);
        return prefab != null ? UnityEngine.Object.Instantiate(prefab, parent) : null;
    }
}

public class Language
{
    public Dictionary<string, string> buildings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> other = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

public static class Locale
{
    public static Language currentLang = new Language();

    /// <summary>The building text for key, or the key itself when there is none.</summary>
    public static string GetBuilding(string key)
    {
        return key != null && currentLang != null && currentLang.buildings.TryGetValue(key, out string text) ? text : key;
    }

    /// <summary>The other text for key, or the key itself when there is none.</summary>
    public static string GetOther(string key)
    {
        return key != null && currentLang != null && currentLang.other.TryGetValue(key, out string text) ? text : key;
    }
}
