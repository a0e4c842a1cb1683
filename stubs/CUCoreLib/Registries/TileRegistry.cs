// Stand-in for CUCoreLib's custom tile registry (CUCoreLib.Registries): mods register custom tile ids,
// each gets an index, and SetBlock writes an index into a world's custom-tile layer (kept here per
// world; 0 is no custom tile).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CUCoreLib.Registries
{
    public static class TileRegistry
    {
        private static readonly List<string> Ids = new List<string>();
        private static readonly ConditionalWeakTable<WorldGeneration, Dictionary<Vector2Int, ushort>> Layers =
            new ConditionalWeakTable<WorldGeneration, Dictionary<Vector2Int, ushort>>();

        /// <summary>Registers a custom tile id and returns its index (the same index when already registered).</summary>
        public static ushort Register(string id)
        {
            int existing = Ids.IndexOf(id);
            if (existing >= 0)
                return (ushort)(existing + 1);
            Ids.Add(id);
            return (ushort)Ids.Count;
        }

        public static bool TryGetIndex(string id, out ushort index)
        {
            int found = Ids.IndexOf(id);
            index = found >= 0 ? (ushort)(found + 1) : (ushort)0;
            return found >= 0;
        }

        /// <summary>The custom tile id at a position of the world, or null.</summary>
        public static string GetTileId(WorldGeneration world, Vector2Int position)
        {
            return Layers.TryGetValue(world, out var layer) && layer.TryGetValue(position, out ushort index) ? Ids[index - 1] : null;
        }

        public static bool SetBlock(WorldGeneration world, Vector2Int position, ushort index)
        {
            if (!SetBlockNoUpdate(world, position, index))
                return false;
            world.UpdateChunk(new Vector2Int(position.x / WorldGeneration.CHUNKSIZE, position.y / WorldGeneration.CHUNKSIZE));
            return true;
        }

        /// <summary>False for an unknown index or a position outside the world.</summary>
        public static bool SetBlockNoUpdate(WorldGeneration world, Vector2Int position, ushort index)
        {
            if (world == null || index == 0 || index > Ids.Count
                || position.x < 0 || position.y < 0 || position.x >= world.width || position.y >= world.height)
                return false;
            Layers.GetOrCreateValue(world)[position] = index;
            return true;
        }
    }
}
