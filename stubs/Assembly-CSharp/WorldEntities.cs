// Stand-in for the game's entity spawning in a generated layer: a small rules table (id, amount per chunk,
// placement) copied into each layer's WorldGeneration.entityRules, and the per-chunk spawning from it
// that runs after the layer generation.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>One entity the layer spawns: how many per chunk (the fraction a chance) and where.</summary>
public class EntitySpawnRule
{
    public string id;
    public float minPerChunk;
    public float maxPerChunk;
    /// <summary>ground, ceiling, side (against a wall) or embedded (inside a block).</summary>
    public string placement = "ground";
    /// <summary>Distance from the block it rests on, give or take offsetDeviation.</summary>
    public float spawnOffset;
    public float offsetDeviation;
    /// <summary>Turned by up to this many degrees either way.</summary>
    public float randomRotation;
    public bool randomFlip;
    public bool forceFlip;
    public bool isTrap;

    public EntitySpawnRule Copy() => (EntitySpawnRule)MemberwiseClone();
}

public partial class WorldGeneration
{
    /// <summary>The game's own entity spawns of every layer.</summary>
    public static readonly EntitySpawnRule[] EntityRuleTable =
    {
        new EntitySpawnRule { id = "glowplant", minPerChunk = 0f, maxPerChunk = 0.4f, placement = "ground" },
        new EntitySpawnRule { id = "coldpuff", minPerChunk = 0f, maxPerChunk = 0.2f, placement = "ceiling" },
        new EntitySpawnRule { id = "pussack", minPerChunk = 0f, maxPerChunk = 0.2f, placement = "side" },
    };

    /// <summary>This layer's entity spawns, copied from the table by the layer generation.</summary>
    public List<EntitySpawnRule> entityRules = new List<EntitySpawnRule>();

    /// <summary>Spawns each rule's entities per chunk, each on a random block of the chunk that fits its placement.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnEntities()
    {
        System.Random rng = new System.Random(seed * 31 + biomeDepth + 1);
        foreach (ChunkScript chunk in chunks)
        {
            foreach (EntitySpawnRule rule in entityRules)
            {
                float amount = rule.minPerChunk + (float)rng.NextDouble() * (rule.maxPerChunk - rule.minPerChunk);
                int count = (int)amount + (rng.NextDouble() < amount - (int)amount ? 1 : 0);
                for (int i = 0; i < count; i++)
                {
                    for (int attempt = 0; attempt < 8; attempt++)
                    {
                        Vector2Int cell = new Vector2Int(chunk.chunkPos.x * CHUNKSIZE + rng.Next(CHUNKSIZE), chunk.chunkPos.y * CHUNKSIZE + rng.Next(CHUNKSIZE));
                        if (!TryGetSupport(rule.placement, cell, out Vector2Int support))
                        {
                            continue;
                        }
                        float offset = rule.spawnOffset + (float)(rng.NextDouble() * 2.0 - 1.0) * rule.offsetDeviation;
                        Vector2 pos = BlockToWorldPos(cell) - (Vector2)support * offset;
                        float rotation = (float)(rng.NextDouble() * 2.0 - 1.0) * rule.randomRotation;
                        bool flip = rule.forceFlip || rule.randomFlip && rng.Next(2) == 0;
                        GameObject spawned = Utils.Create(rule.id, pos, rotation);
                        if (spawned != null && flip)
                        {
                            spawned.transform.localScale = new Vector3(-1f, 1f, 1f);
                        }
                        break;
                    }
                }
            }
        }
    }

    /// <summary>The direction of the block an entity rests on (zero inside a block), when the cell fits the placement.</summary>
    private bool TryGetSupport(string placement, Vector2Int cell, out Vector2Int support)
    {
        support = Vector2Int.zero;
        bool solid = GetBlock(cell) > 0;
        if (placement == "embedded")
        {
            return solid;
        }
        if (solid)
        {
            return false;
        }
        Vector2Int[] directions = placement == "ceiling" ? new[] { Vector2Int.up }
            : placement == "side" ? new[] { Vector2Int.left, Vector2Int.right }
            : new[] { Vector2Int.down };
        foreach (Vector2Int direction in directions)
        {
            if (GetBlock(cell + direction) > 0)
            {
                support = direction;
                return true;
            }
        }
        return false;
    }
}
