// Stand-in for KrokMp's NetObjectRegistry: the objects the host shares over the network, each with a
// network id. Items and buildings must be networked; other objects can be ignored.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class NetObjectRegistry
{
    private static readonly Dictionary<GameObject, int> NetIds = new Dictionary<GameObject, int>();
    private static int nextNetId = 1;

    public static bool IsNetworkRegistered(GameObject obj) => obj != null && NetIds.ContainsKey(obj);

    public static void Server_EnsureItemIsNetworkRegistered(GameObject obj)
    {
        if (obj == null || NetIds.ContainsKey(obj) || ObjectCanBeIgnoredForNetwork(obj))
            return;
        NetIds[obj] = nextNetId++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool ObjectCanBeIgnoredForNetwork(GameObject obj)
    {
        return obj == null || (obj.GetComponent<Item>() == null && obj.GetComponent<BuildingEntity>() == null);
    }

    public static void SafeDestroyObject(GameObject obj)
    {
        if (obj == null)
            return;
        NetIds.Remove(obj);
        Object.Destroy(obj);
    }
}
