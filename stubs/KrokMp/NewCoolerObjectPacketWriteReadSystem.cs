// Stand-in for KrokMp's object packet reader (NewCoolerObjectPacketWriteReadSystem): a replicated
// object arrives as a resource name and a position and is made from that resource.
using System.Runtime.CompilerServices;
using UnityEngine;

public static class NewCoolerObjectPacketWriteReadSystem
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject LoadObjectResource(string resourceName, Vector3 position)
    {
        GameObject prefab = Resources.Load<GameObject>(resourceName);
        if (prefab == null)
        {
            log.error("Resource does not exist: " + resourceName, false);
            return null;
        }
        return Object.Instantiate(prefab, position, Quaternion.identity);
    }
}
