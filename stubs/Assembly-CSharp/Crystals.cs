// Stand-in for the game's crystals: CrystalBehaviour (colour, light and effects) and CrystalEffect with
// its kinds, each named "Crystal" + the effect's name.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class CrystalEffect
{
    public CrystalBehaviour crystal;

    public virtual void Start()
    {
    }
}

public class CrystalFire : CrystalEffect
{
}

public class CrystalEMP : CrystalEffect
{
}

public class CrystalBehaviour : MonoBehaviour
{
    /// <summary>The effects a crystal can roll: a factory and its weight.</summary>
    public static List<(Func<CrystalEffect> create, float weight)> possibleEffects = new List<(Func<CrystalEffect>, float)>
    {
        (() => new CrystalFire(), 1f),
        (() => new CrystalEMP(), 1f)
    };

    public Light2D light;
    public SpriteRenderer sprite;
    public BuildingEntity build;
    public ChunkScript currentChunk;

    private List<CrystalEffect> effects;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        build = GetComponent<BuildingEntity>();
        sprite = GetComponent<SpriteRenderer>();
        light = GetComponentInChildren<Light2D>(true);
    }

    private void Start()
    {
        if (effects == null)
        {
            SetColor(UnityEngine.Random.value < 0.5f ? Color.magenta : Color.cyan);
            SetUpEffects();
        }
    }

    public void SetColor(Color color)
    {
        if (sprite != null)
        {
            sprite.color = color;
        }
        if (light != null)
        {
            light.color = color;
        }
    }

    /// <summary>Rolls one effect by weight and starts it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetUpEffects()
    {
        effects = new List<CrystalEffect>();
        float total = 0f;
        foreach (var entry in possibleEffects)
        {
            total += entry.weight;
        }
        float roll = UnityEngine.Random.value * total;
        foreach (var entry in possibleEffects)
        {
            roll -= entry.weight;
            if (roll <= 0f)
            {
                CrystalEffect effect = entry.create();
                effect.crystal = this;
                effect.Start();
                effects.Add(effect);
                break;
            }
        }
        if (WorldGeneration.world != null)
        {
            CheckCurrentChunk(WorldGeneration.world.GetClosestChunkScript(transform.position));
        }
    }

    public void CheckCurrentChunk(ChunkScript chunk)
    {
        currentChunk = chunk;
    }
}
