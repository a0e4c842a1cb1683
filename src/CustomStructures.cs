/*
 * Holds the data a structure is placed from, and a frame time budget that placement coroutines
 * share. CustomStructure pairs Width by Height grids of tile, background and liquid IDs with
 * entity and wall note definitions and lists of precomputed placements, which PlacementCachesBuilt
 * marks as filled. PlacementFrameBudget keeps its timer and frame in static fields, so every
 * caller in one frame draws on the same budget.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Custom_Structures
{
internal static class PlacementFrameBudget
{
    private const double BudgetMs = 30;
    private static readonly Stopwatch Timer = new Stopwatch();
    private static int lastFrame = -1;

    // Tells placement coroutines to yield once about 30 ms of the current frame have been spent.
    public static bool ShouldYield()
    {
        // A new frame restarts the shared timer and returns false, so the budget is counted from
        // the first call of each frame, not from the frame's start.
        int frame = Time.frameCount;
        if (frame != lastFrame)
        {
            lastFrame = frame;
            Timer.Restart();
            return false;
        }
        return Timer.Elapsed.TotalMilliseconds >= BudgetMs;
    }
}

public class CustomStructure
{
    public int Width, Height;
    public int[,] BlockIDs;
    public int[,] BackgroundIDs;
    public string[,] CustomTileIDs;
    public string[,] BackgroundCustomTileIDs;
    public int[,] LiquidIDs;
    public List<StructureEntityDef> Entities = new List<StructureEntityDef>(); 
    public List<WallNoteDef> WallNotes = new List<WallNoteDef>();
    public List<StructureTilePlacement> ForegroundPlacements = new List<StructureTilePlacement>();
    public List<StructureTilePlacement> HiddenForegroundPlacements = new List<StructureTilePlacement>();
    public List<List<StructureTilePlacement>> HiddenForegroundLayerPlacements = new List<List<StructureTilePlacement>>();
    public List<StructureLiquidPlacement> LiquidPlacements = new List<StructureLiquidPlacement>();
    public List<StructureBackgroundPlacement> BackgroundPlacements = new List<StructureBackgroundPlacement>();
    public bool PlacementCachesBuilt;
}

public class StructureEntityDef
{
    public string ItemID;
    public string TileFallbackID;
    public bool PreferBuildingThenTile;
        public Dictionary<string, string> CustomProperties;
    public float X, Y;
    public int GridX = -1, GridY = -1;
    public float Chance = 1f;
    public float Rotation = 0f;
    public bool FlipX = false;
    public bool FlipY = false;
    public float Scale = 1f;
}
}
