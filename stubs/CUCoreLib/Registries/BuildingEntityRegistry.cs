// Stand-in for CUCoreLib's custom building registry (CUCoreLib.Registries): mods register a prefab
// under an id, and Spawn makes a copy of it at a position.
using System.Collections.Generic;
using UnityEngine;

namespace CUCoreLib.Registries
{
    public static class BuildingEntityRegistry
    {
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        public static void Register(string id, GameObject prefab)
        {
            Prefabs[id] = prefab;
        }

        public static bool IsRegistered(string id)
        {
            return id != null && Prefabs.ContainsKey(id);
        }

        public static GameObject Spawn(string id, Vector2 position, Quaternion rotation)
        {
            return IsRegistered(id) ? Object.Instantiate(Prefabs[id], position, rotation) : null;
        }
    }
}
