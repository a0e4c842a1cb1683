/*
 * Plain data holders: public fields with defaults and no logic, so every rule about their values
 * lives in the code that fills and reads them. StructureDef is the root for one structure and owns
 * its shape arrays, char- and int-keyed assignment maps, loot rules and pools, wall notes and
 * terrain areas. TerrainGenAreaDef groups tile, marker and structure rules, and all three inherit
 * one set of noise settings. WorldLayerDef holds its own terrain areas and entity rules beside a
 * few scalar settings.
 */
namespace Custom_Structures
{
    public class EntityPrecisePos
    {
        public int GridX;
        public int GridY;
        public float OffsetX;
        public float OffsetY;
        public float Rotation;
        public bool FlipX;
        public bool FlipY;
        /// <summary>
        /// Scale is the only field here with a non-zero default (1); the rest start at 0 or false.
        /// </summary>
        public float Scale = 1f;
    }

    /// <summary>
    /// No collection or array field here has an initializer, so each stays null until set and
    /// readers must check for null, unlike TerrainGenAreaDef and WorldLayerDef, whose lists start
    /// empty.
    /// </summary>
    public class StructureDef
    {
        public string[] Shape;
        public string[] BackgroundShape;
        public string[] HiddenForegroundShape;
        /// <summary>
        /// A single array and a list of arrays sit side by side, and nothing in this class ties one
        /// to the other, so each is set and read on its own.
        /// </summary>
        public System.Collections.Generic.List<string[]> HiddenForegroundShapes;
        public bool AvoidOverlap;
        public float Decay;
        public System.Collections.Generic.Dictionary<char, string> EntityMap;
        public System.Collections.Generic.Dictionary<int, ItemAssignmentDef> ItemAssignmentsByCell;
        public System.Collections.Generic.Dictionary<int, string> ObjectAssignmentsByCell;
        public System.Collections.Generic.Dictionary<int, string> TileAssignmentsByCell;
        public System.Collections.Generic.Dictionary<int, System.Collections.Generic.Dictionary<string, string>> ItemCustomPropertiesByCell;
        public System.Collections.Generic.Dictionary<int, System.Collections.Generic.Dictionary<string, string>> ObjectCustomPropertiesByCell;
        public string SequentialItems;
        public System.Collections.Generic.Dictionary<char, int> BlockMapOverrides;
        public System.Collections.Generic.List<EntityPrecisePos> PrecisePlacements;
        public int[] SpawnCounts;
        /// <summary>
        /// The dictionary key and LootRuleDef.Marker are separate copies, and nothing here keeps
        /// them equal.
        /// </summary>
        public System.Collections.Generic.Dictionary<char, LootRuleDef> LootRulesByMarker;
        public System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<LootPoolEntryDef>> LootPools;
        public System.Collections.Generic.List<WallNoteDef> WallNotes;
        public System.Collections.Generic.List<TerrainGenAreaDef> TerrainGenAreas;
        public System.Collections.Generic.Dictionary<char, int> EffectiveBlockMap;
        public System.Collections.Generic.Dictionary<char, string> EffectiveCustomTileMap;
        public CustomStructure CompiledStructure;
        public bool HasDynamicGeneration;
    }

    public class TerrainGenMaskBoundsDef
    {
        public int MinX;
        public int MinY;
        public int MaxX;
        public int MaxY;
    }

    /// <summary>
    /// Each tile, marker and structure rule inherits its own copy of these fields, so a rule built
    /// without them gets these defaults, for example Frequency 0.08, Octaves 4 and Threshold 0.55.
    /// </summary>
    public class TerrainGenNoiseSettingsDef
    {
        /// <summary>
        /// Held as free text rather than an enum, so this class rejects no value; the same holds
        /// for StripeDirection.
        /// </summary>
        public string NoiseType = "fbm";
        public float Frequency = 0.08f;
        public int Octaves = 4;
        public float Lacunarity = 2f;
        public float Gain = 0.5f;
        public float Threshold = 0.55f;
        public bool Invert = false;
        public float BandWidth = 0.2f;
        public string StripeDirection = "none";
    }

    public class TerrainGenTileRuleDef : TerrainGenNoiseSettingsDef
    {
        public string Id;
        public string Name;
        public bool Enabled = true;
        /// <summary>
        /// A string rather than a char, so it can hold zero or several characters, and code that
        /// needs one char must handle that.
        /// </summary>
        public string TileChar = "#";
    }

    public class TerrainGenMarkerRuleDef : TerrainGenNoiseSettingsDef
    {
        public string Id;
        public string Name;
        public bool Enabled = true;
        public string Kind = "item";
        public string IdList;
        /// <summary>
        /// Starts null and is not filled from IdList by anything in this class.
        /// </summary>
        public System.Collections.Generic.List<string> ParsedIdList;
        public string PlacementMode = "all";
        public string SideDirection = "both";
        public float Density = 0.02f;
        public int AttemptCount = 48;
        public int MinSpacing = 3;
        public int ClearRadius = 1;
        public int Offset = 0;
    }

    public class TerrainGenStructureRuleDef : TerrainGenNoiseSettingsDef
    {
        public string Id;
        public string Name;
        public bool Enabled = true;
        public string StructureName;
        /// <summary>
        /// Nothing in this class derives this from StructureName; it is set separately.
        /// </summary>
        public string NormalizedStructureName;
        /// <summary>
        /// These defaults differ from the marker rule's (0.005, 24 and 12 here against 0.02, 48 and
        /// 3), so whether a rule is a marker or a structure rule changes what an unset field means.
        /// </summary>
        public float Density = 0.005f;
        public int AttemptCount = 24;
        public int MinSpacing = 12;
    }

    public class TerrainGenAreaDef
    {
        public string Id;
        public string Name;
        /// <summary>
        /// Has no initializer and stays null until set, unlike the rule lists below.
        /// </summary>
        public TerrainGenMaskBoundsDef Bounds;
        public System.Collections.Generic.List<int> MaskIndices = new System.Collections.Generic.List<int>();
        public bool Enabled = true;
        public string Scope = "mask";
        public System.Collections.Generic.List<TerrainGenTileRuleDef> TileRules = new System.Collections.Generic.List<TerrainGenTileRuleDef>();
        public System.Collections.Generic.List<TerrainGenMarkerRuleDef> MarkerRules = new System.Collections.Generic.List<TerrainGenMarkerRuleDef>();
        public System.Collections.Generic.List<TerrainGenStructureRuleDef> StructureRules = new System.Collections.Generic.List<TerrainGenStructureRuleDef>();
    }

    public class ItemAssignmentEntryDef
    {
        public string Value;
        /// <summary>
        /// Both percent fields default to 100.
        /// </summary>
        public float Percent = 100f;
        public float ConditionPercent = 100f;
    }

    public class ItemAssignmentDef
    {
        /// <summary>
        /// A new assignment starts with mode "single", no entries, one drop and RollIndependent
        /// true.
        /// </summary>
        public string Mode = "single";
        public System.Collections.Generic.List<ItemAssignmentEntryDef> Entries = new System.Collections.Generic.List<ItemAssignmentEntryDef>();
        public int MaxDrops = 1;
        public bool RollIndependent = true;
    }

    public class LootPoolEntryDef
    {
        public string ItemID;
        public int Weight = 1;
    }

    public class LootRuleDef
    {
        public char Marker;
        public string PoolID;
        public float Chance = 1f;
        public int Min = 1;
        /// <summary>
        /// Min and Max both default to 1, and nothing here checks that Min is at most Max.
        /// </summary>
        public int Max = 1;
    }

    public class WallNoteDef
    {
        public int X;
        public int Y;
        public float OffsetX;
        public float OffsetY;
        public string Text;
        public string Font;
        public string LayerID;
        public int Size = 14;
        /// <summary>
        /// Stored as text and not parsed or checked here.
        /// </summary>
        public string Color = "#FFFFFF";
    }

    public class CustomWorldLayerEntityRuleDef
    {
        public string ID;
        public float MinPerChunk;
        /// <summary>
        /// Both per-chunk bounds default to 0, and nothing here checks that the minimum is at most
        /// the maximum.
        /// </summary>
        public float MaxPerChunk;
        public float SpawnOffset;
        public float OffsetDeviation;
        public float RandomRotation;
        public bool RandomFlip;
        public bool ForceFlip;
        public bool IsTrap;
        public bool Enabled = true;
        /// <summary>
        /// Behavior and Placement are free text, defaulting to "inherit" and "ground".
        /// </summary>
        public string Behavior = "inherit";
        public string Placement = "ground";
    }

    public class WorldLayerDef
    {
        public int TargetDepth;
        public float OverridePercent;
        public int SeedOffset;
        public string Title;
        public string SourceFile;
        /// <summary>
        /// Both lists start empty, so they can be walked without a null check.
        /// </summary>
        public System.Collections.Generic.List<TerrainGenAreaDef> TerrainGenAreas = new System.Collections.Generic.List<TerrainGenAreaDef>();
        public System.Collections.Generic.List<CustomWorldLayerEntityRuleDef> LegacyEntityRules = new System.Collections.Generic.List<CustomWorldLayerEntityRuleDef>();
    }
}
