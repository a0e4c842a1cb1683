using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using CUCoreLib.Registries;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Tilemaps;
using Random = UnityEngine.Random;

namespace Custom_Structures
{
    public static class StructureHelper
    {
        /// <summary>
        /// True only while SpawnEntity runs its force-create, CUCoreLib, prefab and Utils.Create
        /// attempts; a finally block lowers it again even if one of those calls throws. Internal
        /// visibility lets the rest of the assembly read it.
        /// </summary>
        internal static bool SpawningStructureEntity;
        /// <summary>
        /// Lazily built by GetCleanTemplate and kept across scene loads; a missing "stoneplant"
        /// resource leaves it null, so every later call retries the load.
        /// </summary>
        private static GameObject _cachedBgTemplate;
        /// <summary>
        /// Deduplicated union of every ItemLootPool category except "unobtainable", built on the
        /// first "Category:all" drop and set back to null by ClearRuntimeCaches.
        /// </summary>
        private static List<string> CachedAllLootCategoryItemIds;

        #region JSON Contracts

        /// <summary>
        /// One row of the lootboxDropRows JSON array. DataMember without an explicit Name uses the
        /// member name, so the lowercase property names are the JSON keys the data must use.
        /// </summary>
        [DataContract]
        private class LootboxDropRowDef
        {
            [DataMember]
            public float chancePercent { get; set; }

            [DataMember]
            public string name { get; set; }
        }

        /// <summary>
        /// One row of containerFillRows; both percents are scaled by 0.01 in
        /// TryApplyContainerFillRows, and a conditionPercent of 0 or less means full condition.
        /// </summary>
        [DataContract]
        private class ContainerFillRowDef
        {
            [DataMember]
            public float chancePercent { get; set; }

            [DataMember]
            public float conditionPercent { get; set; }

            [DataMember]
            public string itemId { get; set; }
        }

        /// <summary>
        /// One row of liquidFillRows; maxMl is the amount added when the row's chance roll passes,
        /// and rows with 0 or less are skipped.
        /// </summary>
        [DataContract]
        private class LiquidFillRowDef
        {
            [DataMember]
            public float chancePercent { get; set; }

            [DataMember]
            public float maxMl { get; set; }

            [DataMember]
            public string liquidId { get; set; }
        }

        /// <summary>
        /// Keys looked up in StructureEntityDef.CustomProperties; the JSON row keys hold serialized
        /// arrays that TryDeserializeJson parses when the entity spawns.
        /// </summary>
        private const string ContainerFillRowsKey = "containerFillRows";
        private const string LootboxDropRowsKey = "lootboxDropRows";
        private const string LiquidFillRowsKey = "liquidFillRows";
        private const string ConditionPercentKey = "conditionPercent";
        private const string AmmoAmountKey = "ammoAmount";
        /// <summary>
        /// PlushieVisualKey and VisualKey hold the same text, so one "Visual" property is read both
        /// by the plushie sprite picker and by the corpse resource resolver.
        /// </summary>
        private const string PlushieVisualKey = "Visual";
        private const string VisualKey = "Visual";
        private const string HealthKey = "health";
        private const string BackgroundifyKey = "backgroundify";
        private const string LifepodLightIntensityKey = "intensity";
        /// <summary>
        /// AddEntity writes these two keys into every grid entity's properties, overwriting any
        /// same-named entries, so spawned objects can read the structure's size.
        /// </summary>
        private const string StructureRangeWidthKey = "__structureWidth";
        private const string StructureRangeHeightKey = "__structureHeight";
        /// <summary>
        /// Bounds for the lifepod light percent before it becomes a multiplier: "5" clamps to 10
        /// (0.1x) and "250%" clamps to 200 (2.0x).
        /// </summary>
        private const float LifepodLightIntensityMinPercent = 10f;
        private const float LifepodLightIntensityMaxPercent = 200f;
        /// <summary>
        /// Lootbox row names with this prefix (matched case-insensitively) draw a random item from
        /// a loot category; for example "Category:Food" uses category "food" and "Category:all"
        /// draws from every category.
        /// </summary>
        private const string CategoryPrefix = "Category:";
        #endregion

        /// <summary>
        /// Result of rolling one '*' cell. ConditionPercent is null for entries taken from the
        /// sequential fallback queue and set (clamped to 0..200) for entries from an item
        /// assignment.
        /// </summary>
        private class ResolvedItemAssignmentEntry
        {
            public string ItemID;
            public float? ConditionPercent;
        }

        // Lifepod light direction map:
        // down=180, left=270, up=0, right=90.
        private static readonly Dictionary<string, float> LifepodLightRotationByDirection = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
        {
            { "down", 180f },
            { "left", 270f },
            { "up", 0f },
            { "right", 90f }
        };
        /// <summary>
        /// Used when neither the precise rotation (0) nor a recognised lightDirection gives a
        /// value; it equals the "down" entry of the direction map.
        /// </summary>
        private const float DefaultLifepodLightRotation = 180f;
        /// <summary>
        /// Resources.Load results keyed by resource path, including null results, so a missing path
        /// is loaded only once until ClearRuntimeCaches runs.
        /// </summary>
        private static readonly Dictionary<string, GameObject> EntityPrefabCache = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Utils.Create id lists keyed by trimmed item id plus a newline plus trimmed resource id,
        /// so each pair is built once.
        /// </summary>
        private static readonly Dictionary<string, string[]> CreateCandidateCache = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// TileRegistry index lookups keyed by trimmed custom tile id; unknown ids are stored as
        /// null so they are not queried again.
        /// </summary>
        private static readonly Dictionary<string, ushort?> CustomTileIndexCache = new Dictionary<string, ushort?>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These ids skip prefab loading and are spawned through BackgroundObjectSpawner with an
        /// inline definition whose sprite and collision paths are empty.
        /// </summary>
        private static readonly HashSet<string> LegacyDecorativeObjectIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "lifepodscreenbackdrop",
            "pipeoutside",
            "arrowtip",
            "podbutton"
        };
        /// <summary>
        /// Ids that go through Utils.Create first, before the CUCoreLib registry and prefab
        /// instantiation; SpawnEntity does not call Utils.Create again for them when that first
        /// attempt fails.
        /// </summary>
        private static readonly HashSet<string> ForceCreateEntityIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "jetpack"
            ,"flashlight"
            ,"emergencylight"
            ,"torch"
            ,"liquidcentrifuge"
            ,"pistol"
        };
        /// <summary>
        /// Applied by CanonicalizeItemId after trimming and without regard to case, so "Mushball"
        /// becomes "aquapple"; this covers container rows, drop validation and the fallback of
        /// entity normalization.
        /// </summary>
        private static readonly Dictionary<string, string> ItemIdAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "mushball", "aquapple" },
            { "purpleherb", "helluce" },
            { "geigefruit", "popfruit" }
        };

        /// <summary>
        /// Checked before ItemIdAliases in CanonicalizeStructureEntityId, so these keys never reach
        /// the item alias table.
        /// </summary>
        private static readonly Dictionary<string, string> EntityIdAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "mushplant", "hydreed" },
            { "plantiation", "pop" }
        };

        /// <summary>
        /// Used only to pick a Resources path; def.ItemID keeps the authored id, so a "wallnote"
        /// entity still matches id checks as "wallnote" while its prefab loads from "LoreNote".
        /// </summary>
        private static readonly Dictionary<string, string> ResourceIdAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "holidaytree", "special/holidaytree" },
            { "lifepodlight", "LifePodLight" },
            { "mushroomrope", "Special/mushroomrope" },
            { "sandvine", "Special/sandvinerope" },
            { "lorenote", "LoreNote" },
            { "wallnote", "LoreNote" },
            { "wallnotes", "LoreNote" },
            { "coldpuffopen", "coldpuff" },
            { "pussackopen", "pussack" },
            { "wallholes", "Special/wallholes" }
        };
        /// <summary>
        /// Custom property keys and the default shape for wall holes, geysers and block attachment.
        /// </summary>
        private const string WallHoleShapeKey = "shape";
        private const string DefaultWallHoleShape = "medium";
        private const string GeyserLiquidTypeKey = "liquidType";
        private const string AttachToBlockKey = "attachToBlock";
        /// <summary>
        /// Pixel rectangles inside the wall-hole sprite. TryApplyWallHoleShape converts y with
        /// "height minus top", so each rect's y counts down from the sprite's top edge.
        /// </summary>
        private static readonly Dictionary<string, RectInt> WallHoleShapeRects = new Dictionary<string, RectInt>(StringComparer.OrdinalIgnoreCase)
        {
            { "large", new RectInt(278, 27, 139, 118) },
            { "medium", new RectInt(73, 364, 64, 65) },
            { "oval", new RectInt(432, 478, 80, 34) },
            { "crack", new RectInt(267, 421, 46, 53) },
            { "slit", new RectInt(263, 274, 18, 43) },
            { "sliver", new RectInt(0, 0, 17, 31) },
            { "streak", new RectInt(25, 205, 44, 14) },
            { "chip", new RectInt(253, 199, 26, 12) },
            { "tiny", new RectInt(370, 361, 6, 9) },
            { "speck", new RectInt(104, 91, 7, 6) }
        };
        /// <summary>
        /// Holds one cropped sprite per shape name, shared by every wall hole after the first crop;
        /// ClearRuntimeCaches does not empty it.
        /// </summary>
        private static readonly Dictionary<string, Sprite> WallHoleSpriteCache = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Shared empty arrays written into lootbox BuildingEntity fields to clear their random and
        /// category drops.
        /// </summary>
        private static readonly ItemDrop[] EmptyItemDropArray = new ItemDrop[0];
        private static readonly string[] EmptyStringArray = new string[0];
        /// <summary>
        /// Compared after CanonicalizeLootboxObjectId, so an entity authored as "foodcrate" is
        /// treated as "foodbox".
        /// </summary>
        private static readonly HashSet<string> SupportedLootboxIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "foodbox",
            "medcrate",
            "containercrate",
            "lifepodchest",
            "dropcapsule"
        };
        /// <summary>
        /// Resolved by assembly-qualified name; when TextMeshPro cannot be found this is null and
        /// ApplyTmpOverrides returns at once.
        /// </summary>
        private static readonly Type TmpTextType = Type.GetType("TMPro.TMP_Text, Unity.TextMeshPro");
        private static readonly Type ColorUtilityType = typeof(ColorUtility);
        /// <summary>
        /// Reflection handles for CrystalBehaviour's non-public effects list and public light
        /// field, read and written by the crystal patches and color helpers below.
        /// </summary>
        private static readonly FieldInfo CrystalEffectsField = typeof(CrystalBehaviour).GetField("effects", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo CrystalLightField = typeof(CrystalBehaviour).GetField("light", BindingFlags.Instance | BindingFlags.Public);

        /// <summary>
        /// Empties the prefab, create-candidate and tile-index caches and drops the all-category
        /// loot list; the wall-hole sprite cache and the background template are kept.
        /// </summary>
        public static void ClearRuntimeCaches()
        {
            EntityPrefabCache.Clear();
            CreateCandidateCache.Clear();
            CustomTileIndexCache.Clear();
            CachedAllLootCategoryItemIds = null;
        }

        /// <summary>
        /// rows must be non-empty; the width comes from rows[0]. Cells beyond the end of a shorter
        /// row are never visited, so they keep the array default of block 0 and liquid 0 rather
        /// than -1.
        /// </summary>
        public static CustomStructure ParseStringGrid(
            string[] rows,
            Dictionary<char, int> blockMap,
            Dictionary<char, string> entityMap = null,
            Dictionary<int, ItemAssignmentDef> itemAssignmentsByCell = null,
            Dictionary<int, string> objectAssignmentsByCell = null,
            Dictionary<int, string> tileAssignmentsByCell = null,
            Dictionary<int, Dictionary<string, string>> itemCustomPropertiesByCell = null,
            Dictionary<int, Dictionary<string, string>> objectCustomPropertiesByCell = null,
            string sequentialItems = null,
            List<EntityPrecisePos> precisePositions = null,
            Dictionary<char, int> liquidMap = null,
            Dictionary<char, LootRuleDef> lootRulesByMarker = null,
            Dictionary<string, List<LootPoolEntryDef>> lootPools = null,
            Dictionary<char, string> customTileMap = null)
        {
            int height = rows.Length;
            int width = rows[0].Length;
            // Text row y is drawn at world row topWorldY - y: with 4 rows, row 0 lands at y 3 and
            // row 3 at y 0.
            int topWorldY = height - 1;
            bool hasEntityMap = entityMap != null && entityMap.Count > 0;
            bool hasCustomTileMap = customTileMap != null && customTileMap.Count > 0;
            bool hasLiquidMap = liquidMap != null && liquidMap.Count > 0;
            
            var struc = new CustomStructure
            {
                Width = width,
                Height = height,
                BlockIDs = new int[width, height],
                CustomTileIDs = new string[width, height],
                LiquidIDs = new int[width, height]
            };

            // Comma-separated item ids consumed one per '*' cell that has no usable assignment, in
            // scan order (top row first, left to right); empty pieces are dropped and the rest
            // trimmed.
            Queue<string> sequentialQueue = new Queue<string>();
            if (!string.IsNullOrEmpty(sequentialItems))
            {
                string[] parts = sequentialItems.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                foreach(var part in parts)
                {
                    sequentialQueue.Enqueue(part.Trim());
                }
            }
            
            // Scratch lists reused for every '*' cell; ResolveAssignedItems clears them on entry.
            var resolvedEntries = new List<ResolvedItemAssignmentEntry>(4);
            var eligibleEntries = new List<ResolvedItemAssignmentEntry>(8);
            Dictionary<int, EntityPrecisePos> preciseByCell = null;
            if (precisePositions != null && precisePositions.Count > 0)
            {
                preciseByCell = new Dictionary<int, EntityPrecisePos>(precisePositions.Count);
                for (int i = 0; i < precisePositions.Count; i++)
                {
                    EntityPrecisePos pp = precisePositions[i];
                    if (pp == null || pp.GridX < 0 || pp.GridX >= width || pp.GridY < 0 || pp.GridY >= height)
                    {
                        continue;
                    }
                    // AddEntity looks these keys up with the bottom-up world row, so GridY here is
                    // read as a world row, not a text row; out-of-range entries are dropped and a
                    // later duplicate replaces an earlier one.
                    int key = pp.GridY * width + pp.GridX;
                    preciseByCell[key] = pp;
                }
            }

            for (int y = 0; y < height; y++)
            {
                string currentRow = rows[y];
                for (int x = 0; x < width; x++)
                {
                    if (x < currentRow.Length)
                    {
                        char c = currentRow[x];
                        // Per-cell assignment dictionaries are keyed by text-row order: with width
                        // 5, text row 1 column 2 is key 7, whatever its world row.
                        int linearIndex = y * width + x;

                        // Calculate world Y (from bottom up)
                        int worldY = topWorldY - y;

                        string mappedEntityId = null;
                        // A character can match several maps; the if/else chain below chooses the
                        // block id, while custom tile ids are written independently.
                        bool isMappedEntity = hasEntityMap && entityMap.TryGetValue(c, out mappedEntityId);
                        string mappedCustomTileId = null;
                        bool hasMappedCustomTile = hasCustomTileMap && customTileMap.TryGetValue(c, out mappedCustomTileId);

                        int blockId = -1;
                        int liquidId = 0;
                        bool isItemSpawn = c == '*';
                        bool isObjectMarker = c == '0';
                        // Priority for the block id: entity, '*' or '0' marker, then liquid, then
                        // custom tile, each writing 0; then blockMap; otherwise -1. A character
                        // found in both liquidMap and customTileMap gets block 0, its liquid and
                        // its custom tile id.
                        if (isMappedEntity || isItemSpawn || isObjectMarker)
                        {
                            // Ordinary tiles are reserved exclusively for visible structure geometry.
                            blockId = 0;
                        }
                        else if (hasLiquidMap && liquidMap.TryGetValue(c, out liquidId))
                        {
                            blockId = 0;
                        }
                        else if (hasMappedCustomTile)
                        {
                            blockId = 0;
                        }
                        else if (blockMap.TryGetValue(c, out int mappedBlockId))
                        {
                            blockId = mappedBlockId;
                        }

                        struc.BlockIDs[x, worldY] = blockId;
                        // A character's custom tile mapping wins over a per-cell tile assignment;
                        // blank ids become null through NormalizeCustomTileId.
                        if (hasMappedCustomTile)
                        {
                            struc.CustomTileIDs[x, worldY] = NormalizeCustomTileId(mappedCustomTileId);
                        }
                        else if (tileAssignmentsByCell != null &&
                                 tileAssignmentsByCell.TryGetValue(linearIndex, out string assignedCustomTileId))
                        {
                            struc.CustomTileIDs[x, worldY] = NormalizeCustomTileId(assignedCustomTileId);
                        }
                        struc.LiquidIDs[x, worldY] = liquidId;
                        
                        // Parse Entities
                        string objectAssignmentId = null;
                        Dictionary<string, string> mergedEntityCustomProperties = null;
                        // A '0' marker takes its object id from the per-cell assignment first and
                        // only falls back to the entity map when '0' itself is a mapped character;
                        // with neither, no object is added and the loot rules below get a chance.
                        if (isObjectMarker)
                        {
                            if (objectAssignmentsByCell != null &&
                                objectAssignmentsByCell.TryGetValue(linearIndex, out string assignedObjectId) &&
                                !string.IsNullOrWhiteSpace(assignedObjectId))
                            {
                                objectAssignmentId = assignedObjectId;
                            }
                            else if (isMappedEntity)
                            {
                                objectAssignmentId = mappedEntityId;
                            }

                            if (objectCustomPropertiesByCell != null &&
                                objectCustomPropertiesByCell.TryGetValue(linearIndex, out Dictionary<string, string> objectCustomProperties))
                            {
                                mergedEntityCustomProperties = new Dictionary<string, string>(objectCustomProperties);
                            }
                        }
                        else if (isItemSpawn)
                        {
                            // May add zero, one or several entries; in "list" mode each chosen
                            // item becomes its own entity on the same cell.
                            ResolveAssignedItems(linearIndex, itemAssignmentsByCell, sequentialQueue, resolvedEntries, eligibleEntries);
                            if (itemCustomPropertiesByCell != null &&
                                itemCustomPropertiesByCell.TryGetValue(linearIndex, out var itemCustomProperties))
                            {
                                mergedEntityCustomProperties = new Dictionary<string, string>(itemCustomProperties);
                            }
                            if (resolvedEntries.Count > 0)
                            {
                                for (int ei = 0; ei < resolvedEntries.Count; ei++)
                                {
                                    ResolvedItemAssignmentEntry entry = resolvedEntries[ei];
                                    // Each entry gets its own copy of the cell properties, so
                                    // adding conditionPercent for one item does not leak into the
                                    // next.
                                    Dictionary<string, string> resolvedProps = mergedEntityCustomProperties != null
                                        ? new Dictionary<string, string>(mergedEntityCustomProperties)
                                        : null;
                                    // An explicit conditionPercent in the cell's properties beats
                                    // the assignment's value; the assignment value is written in
                                    // invariant culture so TryApplyItemCondition can parse it
                                    // back.
                                    if (entry != null && entry.ConditionPercent.HasValue)
                                    {
                                        if (resolvedProps == null || !resolvedProps.ContainsKey(ConditionPercentKey))
                                        {
                                            if (resolvedProps == null)
                                            {
                                                resolvedProps = new Dictionary<string, string>();
                                            }
                                            resolvedProps[ConditionPercentKey] = entry.ConditionPercent.Value.ToString(CultureInfo.InvariantCulture);
                                        }
                                    }
                                    // Items pass false for the lifepod direction fallback and no
                                    // tile fallback, unlike the object path below.
                                    AddEntity(struc, entry != null ? entry.ItemID : null, x, worldY, preciseByCell, width, height, resolvedProps, false, null, false);
                                }
                            }
                        }
                        else if (isMappedEntity)
                        {
                            // A mapped entity character that is not '0' always uses the map's id;
                            // per-cell object assignments are ignored here, but per-cell object
                            // properties still apply.
                            objectAssignmentId = mappedEntityId;
                            if (objectCustomPropertiesByCell != null &&
                                objectCustomPropertiesByCell.TryGetValue(linearIndex, out var mappedObjectCustomProperties))
                            {
                                mergedEntityCustomProperties = new Dictionary<string, string>(mappedObjectCustomProperties);
                            }
                        }

                        // Object entities carry the mapped custom tile id as a tile fallback, and
                        // only '0' markers ask SpawnEntity to try the CUCoreLib building before a
                        // custom tile.
                        if (!string.IsNullOrWhiteSpace(objectAssignmentId))
                        {
                            AddEntity(struc, objectAssignmentId, x, worldY, preciseByCell, width, height, mergedEntityCustomProperties, true, hasMappedCustomTile ? mappedCustomTileId : null, isObjectMarker);
                        }
                        else if (lootRulesByMarker != null && lootRulesByMarker.TryGetValue(c, out LootRuleDef lootRule))
                        {
                            // Loot rules run only for cells that produced no object id. Example:
                            // Chance 0.5, Min 0, Max 3 gives a 50% roll, then a count drawn with
                            // bounds 1 and 4.
                            float spawnChance = Mathf.Clamp01(lootRule.Chance);
                            if (SeededRandom.Value <= spawnChance)
                            {
                                // Min is raised to at least 1 and Max to at least Min, so a
                                // passing roll always yields at least one draw.
                                int minCount = Mathf.Max(1, lootRule.Min);
                                int maxCount = Mathf.Max(minCount, lootRule.Max);
                                int spawnCount = SeededRandom.Range(minCount, maxCount + 1);
                                for (int i = 0; i < spawnCount; i++)
                                {
                                    string lootId = RollLootItem(lootRule, lootPools);
                                    if (string.IsNullOrWhiteSpace(lootId))
                                    {
                                        continue;
                                    }
                                    // Loot entities are added directly rather than through
                                    // AddEntity, so they get no precise offset, no custom
                                    // properties, no structure-size keys and no grid cell.
                                    struc.Entities.Add(new StructureEntityDef
                                    {
                                        ItemID = NormalizeEntityId(lootId),
                                        X = x,
                                        Y = worldY
                                    });
                                }
                            }
                        }
                    }
                }
            }

            // Built here so PlaceStructureIncremental can skip the rebuild when
            // PlacementCachesBuilt is already set.
            BuildPlacementCaches(struc);
            return struc;
        }

        /// <summary>
        /// Flattens the per-cell arrays into placement lists; call it again after editing BlockIDs,
        /// CustomTileIDs, LiquidIDs or the background arrays, since placement reads only the lists.
        /// </summary>
        public static void BuildPlacementCaches(CustomStructure struc)
        {
            if (struc == null)
            {
                return;
            }

            if (struc.ForegroundPlacements == null)
            {
                struc.ForegroundPlacements = new List<StructureTilePlacement>();
            }
            if (struc.HiddenForegroundPlacements == null)
            {
                struc.HiddenForegroundPlacements = new List<StructureTilePlacement>();
            }
            if (struc.LiquidPlacements == null)
            {
                struc.LiquidPlacements = new List<StructureLiquidPlacement>();
            }
            if (struc.BackgroundPlacements == null)
            {
                struc.BackgroundPlacements = new List<StructureBackgroundPlacement>();
            }

            // Existing lists are reused and emptied, so a rebuild replaces earlier results; this
            // method adds nothing to HiddenForegroundPlacements after clearing it.
            struc.ForegroundPlacements.Clear();
            struc.HiddenForegroundPlacements.Clear();
            struc.LiquidPlacements.Clear();
            struc.BackgroundPlacements.Clear();

            // Column-major order: every y of column 0, then column 1, so placement order follows
            // columns.
            for (int x = 0; x < struc.Width; x++)
            {
                for (int y = 0; y < struc.Height; y++)
                {
                    string customTileId = struc.CustomTileIDs != null ? struc.CustomTileIDs[x, y] : null;
                    int blockId = struc.BlockIDs != null ? struc.BlockIDs[x, y] : -1;
                    // Any block id other than -1 is placed, including 0; marker, liquid and entity
                    // cells therefore write block 0 into the world, while -1 cells leave the world
                    // block untouched.
                    if (!string.IsNullOrWhiteSpace(customTileId) || blockId != -1)
                    {
                        struc.ForegroundPlacements.Add(new StructureTilePlacement
                        {
                            X = x,
                            Y = y,
                            BlockID = blockId,
                            CustomTileID = customTileId
                        });
                    }

                    int liquidId = struc.LiquidIDs != null ? struc.LiquidIDs[x, y] : 0;
                    // Liquid id 0 means no liquid, so only positive ids become placements.
                    if (liquidId > 0)
                    {
                        struc.LiquidPlacements.Add(new StructureLiquidPlacement
                        {
                            X = x,
                            Y = y,
                            LiquidID = liquidId
                        });
                    }

                    string bgCustomTileId = struc.BackgroundCustomTileIDs != null ? struc.BackgroundCustomTileIDs[x, y] : null;
                    int backgroundBlockId = struc.BackgroundIDs != null ? struc.BackgroundIDs[x, y] : 0;
                    // Cells with a background custom tile id are left out of this list, as are
                    // background ids of 0 or less.
                    if (string.IsNullOrWhiteSpace(bgCustomTileId) && backgroundBlockId > 0)
                    {
                        struc.BackgroundPlacements.Add(new StructureBackgroundPlacement
                        {
                            X = x,
                            Y = y,
                            BlockID = backgroundBlockId
                        });
                    }
                }
            }

            // Tells PlaceStructureIncremental that the lists match the arrays.
            struc.PlacementCachesBuilt = true;
        }
        
        // Helpers for string parsing
        private static void AddEntity(CustomStructure struc, string entityID, int x, int worldY, Dictionary<int, EntityPrecisePos> preciseByCell, int structureWidth, int structureHeight, Dictionary<string, string> customProperties, bool useLifepodDirectionFallback, string tileFallbackId = null, bool preferBuildingThenTile = false)
        {
            // Normalization keeps only the first non-blank comma-separated piece and applies
            // aliases; an id that normalizes to nothing adds no entity.
            entityID = NormalizeEntityId(entityID);
            if (string.IsNullOrWhiteSpace(entityID))
            {
                return;
            }

            float entityX = x;
            float entityY = worldY;
            float rotation = 0f;
            bool flipX = false;
            bool flipY = false;
            float scale = 1f;

            if (preciseByCell != null)
            {
                // Same key scheme as preciseByCell in ParseStringGrid (world row times width plus
                // column); a match adds its offset to the cell position and replaces rotation,
                // flips and scale.
                int key = worldY * structureWidth + x;
                if (preciseByCell.TryGetValue(key, out EntityPrecisePos p))
                {
                    entityX += p.OffsetX;
                    entityY += p.OffsetY;
                    rotation = p.Rotation;
                    flipX = p.FlipX;
                    flipY = p.FlipY;
                    scale = p.Scale;
                }
            }

            // Runs after the precise data, so a valid lightDirection property overrides even a
            // precise rotation.
            if (useLifepodDirectionFallback)
            {
                rotation = ResolveLifepodLightRotation(entityID, customProperties, rotation);
            }

            // Always produces a fresh dictionary, so the entity never shares the caller's property
            // map.
            Dictionary<string, string> resolvedCustomProperties = customProperties != null
                ? new Dictionary<string, string>(customProperties)
                : new Dictionary<string, string>();
            // Math.Max keeps both values at least 1 even for a zero-sized call.
            resolvedCustomProperties[StructureRangeWidthKey] = Math.Max(1, structureWidth).ToString(CultureInfo.InvariantCulture);
            resolvedCustomProperties[StructureRangeHeightKey] = Math.Max(1, structureHeight).ToString(CultureInfo.InvariantCulture);

            struc.Entities.Add(new StructureEntityDef
            {
                ItemID = entityID,
                TileFallbackID = tileFallbackId,
                PreferBuildingThenTile = preferBuildingThenTile,
                GridX = x,
                GridY = worldY,
                CustomProperties = resolvedCustomProperties,
                X = entityX,
                Y = entityY,
                Rotation = rotation,
                FlipX = flipX,
                FlipY = flipY,
                Scale = scale
            });
        }
        
        /// <summary>
        /// Returns fallback unchanged for any entity other than the lifepod light (id compared
        /// without regard to case).
        /// </summary>
        private static float ResolveLifepodLightRotation(string entityID, Dictionary<string, string> customProperties, float fallback)
        {
            if (!string.Equals(entityID, "lifepodlight", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(entityID, "LifePodLight", StringComparison.OrdinalIgnoreCase))
            {
                return fallback;
            }

            // A rotation of 0 is treated as unset and becomes 180. Example: precise rotation 45
            // with lightDirection "Left" gives 270; with "diagonal" it stays 45.
            float resolved = Mathf.Approximately(fallback, 0f) ? DefaultLifepodLightRotation : fallback;

            if (customProperties == null ||
                !customProperties.TryGetValue("lightDirection", out string rawDirection) ||
                string.IsNullOrWhiteSpace(rawDirection))
            {
                return resolved;
            }

            if (LifepodLightRotationByDirection.TryGetValue(rawDirection.Trim(), out float mapped))
            {
                return mapped;
            }

            return resolved;
        }
        
        /// <summary>
        /// Fills resolved with the item ids for one '*' cell; both lists belong to the caller and
        /// are cleared first so the previous cell's results never carry over.
        /// </summary>
        private static void ResolveAssignedItems(int linearIndex, Dictionary<int, ItemAssignmentDef> itemAssignmentsByCell, Queue<string> fallbackQueue, List<ResolvedItemAssignmentEntry> resolved, List<ResolvedItemAssignmentEntry> eligible)
        {
            resolved.Clear();
            eligible.Clear();
            
            if (itemAssignmentsByCell != null && itemAssignmentsByCell.TryGetValue(linearIndex, out ItemAssignmentDef def) && def != null)
            {
                // A missing or blank Mode means "single"; any mode other than "list" also behaves
                // as single.
                string mode = string.IsNullOrWhiteSpace(def.Mode) ? "single" : def.Mode.Trim().ToLowerInvariant();
                int maxDrops = Mathf.Max(1, def.MaxDrops);

                if (def.Entries != null)
                {
                    foreach (var e in def.Entries)
                    {
                        if (e == null)
                        {
                            continue;
                        }
                        string normalized = NormalizeEntityId(e.Value);
                        if (string.IsNullOrWhiteSpace(normalized))
                        {
                            continue;
                        }
                        // Each entry rolls on its own: Percent is clamped to 0..100 and scaled, so
                        // 40 becomes 0.4, and the entry is eligible when SeededRandom.Value is at
                        // most that.
                        float chance = Mathf.Clamp(e.Percent, 0f, 100f) * 0.01f;
                        if (SeededRandom.Value <= chance)
                        {
                            // ConditionPercent is always set for assignment entries, so an
                            // authored 0 travels on as "0", which TryApplyItemCondition treats as
                            // full condition.
                            eligible.Add(new ResolvedItemAssignmentEntry
                            {
                                ItemID = normalized,
                                ConditionPercent = Mathf.Clamp(e.ConditionPercent, 0f, 200f)
                            });
                        }
                    }
                }
                
                // List mode returns even when nothing passed its roll, so the sequential queue is
                // not consumed for that cell.
                if (mode == "list")
                {
                    if (eligible.Count == 0) return;
                    
                    // Fisher-Yates shuffle using SeededRandom
                    for (int i = eligible.Count - 1; i > 0; i--)
                    {
                        int j = SeededRandom.Range(0, i + 1);
                        ResolvedItemAssignmentEntry temp = eligible[i];
                        eligible[i] = eligible[j];
                        eligible[j] = temp;
                    }
                    
                    // Example: three eligible entries and MaxDrops 2 gives two of the three in
                    // shuffled order; MaxDrops below 1 was already raised to 1.
                    int numToPick = Mathf.Min(maxDrops, eligible.Count);
                    for (int i = 0; i < numToPick; i++)
                    {
                        resolved.Add(eligible[i]);
                    }
                    return;
                }

                // Single mode keeps the first eligible entry in authored order; later eligible
                // entries are discarded.
                if (eligible.Count > 0)
                {
                    resolved.Add(eligible[0]);
                    return;
                }
            }

            // Reached when the cell has no assignment or single mode found nothing eligible. One
            // queue item is taken even if it normalizes to nothing, in which case the cell spawns
            // no item.
            if (fallbackQueue != null && fallbackQueue.Count > 0)
            {
                string raw = fallbackQueue.Dequeue();
                string normalized = NormalizeEntityId(raw);
                if (!string.IsNullOrWhiteSpace(normalized))
                {
                    resolved.Add(new ResolvedItemAssignmentEntry { ItemID = normalized });
                }
            }
        }
        
        /// <summary>
        /// Forwards an OnUse call on its GameObject to StructureSignalRuntime.EmitUseSignals for
        /// that object.
        /// </summary>
        private sealed class StructureSignalUseRelay : MonoBehaviour
        {
            public void OnUse()
            {
                StructureSignalRuntime.EmitUseSignals(gameObject);
            }
        }

        /// <summary>
        /// Holds a wall note's text, font, size and color and re-applies them in its first two
        /// LateUpdate calls, then removes itself.
        /// </summary>
        private sealed class WallNoteOverrideApplier : MonoBehaviour
        {
            public string Text;
            public string Font;
            public float Size = 14f;
            public string Color = "#FFFFFF";
            private int _frames;

            /// <summary>
            /// Any exception during re-application is swallowed so the frame counter still advances
            /// and the component still removes itself.
            /// </summary>
            private void LateUpdate()
            {
                try
                {
                    Component survivorNote = gameObject.GetComponent("SurvivorNote");
                    if (survivorNote != null)
                    {
                        SetStringFieldIfPresent(survivorNote, "loreString", FormatWallNoteLoreString(Text, Font));
                        ApplySurvivorNoteFontOverride(survivorNote, Font);
                    }

                    ApplyTmpOverrides(gameObject, new WallNoteDef
                    {
                        Text = Text ?? string.Empty,
                        Font = Font,
                        Size = Mathf.Max(1, Mathf.RoundToInt(Size)),
                        Color = Color
                    });
                }
                catch
                {
                }

                // The counter starts at 0, so the overrides run on exactly two LateUpdates before
                // Destroy.
                _frames++;
                if (_frames >= 2)
                {
                    Destroy(this);
                }
            }
        }

        /// <summary>
        /// Sets a public or non-public instance field by name only when it exists and is declared
        /// as string; otherwise it does nothing.
        /// </summary>
        private static void SetStringFieldIfPresent(Component component, string fieldName, string value)
        {
            if (component == null)
            {
                return;
            }
            FieldInfo field = component.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null || field.FieldType != typeof(string))
            {
                return;
            }
            field.SetValue(component, value);
        }

        /// <summary>
        /// Trimmed, case-insensitive comparison with "epda"; a null font name gives false.
        /// </summary>
        private static bool IsEpdaWallNoteFont(string fontName)
        {
            return string.Equals(fontName?.Trim(), "epda", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only the "epda" font keeps the text bare; every other font, including none, wraps it in
        /// double quotes, so Help becomes "Help" with quotes.
        /// </summary>
        private static string FormatWallNoteLoreString(string text, string fontName)
        {
            string safeText = text ?? string.Empty;
            if (IsEpdaWallNoteFont(fontName))
            {
                return safeText;
            }
            return "\"" + safeText + "\"";
        }

        /// <summary>
        /// Needs both the "fonts" array and the "fontAsset" field; with either missing, or a blank
        /// font name, the note keeps its current font.
        /// </summary>
        private static void ApplySurvivorNoteFontOverride(Component survivorNoteComponent, string fontName)
        {
            if (survivorNoteComponent == null || string.IsNullOrWhiteSpace(fontName))
            {
                return;
            }

            FieldInfo fontsField = survivorNoteComponent.GetType().GetField("fonts", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            FieldInfo fontAssetField = survivorNoteComponent.GetType().GetField("fontAsset", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (fontsField == null || fontAssetField == null)
            {
                return;
            }

            // Setting fontAsset to null here makes the note use its own default font.
            if (IsEpdaWallNoteFont(fontName))
            {
                // Use the lore note's own default font path.
                fontAssetField.SetValue(survivorNoteComponent, null);
                return;
            }

            Array fontAssets = fontsField.GetValue(survivorNoteComponent) as Array;
            if (fontAssets == null || fontAssets.Length == 0)
            {
                return;
            }

            // Names map to fixed slots: "experiement" or "experiment" is 0, "milky" 1, "dune" 2;
            // any other name, or a slot past the array's end, leaves the font unchanged.
            int index = -1;
            string normalized = fontName.Trim().ToLowerInvariant();
            if (normalized == "experiement" || normalized == "experiment")
            {
                index = 0;
            }
            else if (normalized == "milky")
            {
                index = 1;
            }
            else if (normalized == "dune")
            {
                index = 2;
            }

            if (index < 0 || index >= fontAssets.Length)
            {
                return;
            }

            object fontAsset = fontAssets.GetValue(index);
            if (fontAsset != null)
            {
                fontAssetField.SetValue(survivorNoteComponent, fontAsset);
            }
        }

        /// <summary>
        /// Writes text, size and color to every TMP_Text under the root, inactive children
        /// included, all through reflection.
        /// </summary>
        private static void ApplyTmpOverrides(GameObject root, WallNoteDef note)
        {
            if (root == null || TmpTextType == null || note == null)
            {
                return;
            }

            Component[] textComponents = root.GetComponentsInChildren(TmpTextType, true);
            if (textComponents == null || textComponents.Length == 0)
            {
                return;
            }

            // Starts as white because of the out parameter; the color is written only when parsing
            // succeeded, so an invalid color string leaves each text's color as it was.
            Color parsedColor = Color.white;
            bool hasParsedColor = !string.IsNullOrWhiteSpace(note.Color) &&
                                  ParseHtmlColor(note.Color.Trim(), out parsedColor);
            // Size is at least 1 whatever the note says.
            float fontSize = Mathf.Max(1f, note.Size);

            for (int i = 0; i < textComponents.Length; i++)
            {
                Component tmp = textComponents[i];
                PropertyInfo textProp = TmpTextType.GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
                PropertyInfo fontSizeProp = TmpTextType.GetProperty("fontSize", BindingFlags.Instance | BindingFlags.Public);
                PropertyInfo colorProp = TmpTextType.GetProperty("color", BindingFlags.Instance | BindingFlags.Public);

                if (textProp != null && textProp.CanWrite)
                {
                    textProp.SetValue(tmp, note.Text, null);
                }
                if (fontSizeProp != null && fontSizeProp.CanWrite)
                {
                    fontSizeProp.SetValue(tmp, fontSize, null);
                }
                if (hasParsedColor && colorProp != null && colorProp.CanWrite)
                {
                    colorProp.SetValue(tmp, parsedColor, null);
                }
            }
        }

        /// <summary>
        /// Calls ColorUtility.TryParseHtmlString through reflection; Invoke writes the out argument
        /// back into args[1], which is read only after a true result.
        /// </summary>
        private static bool ParseHtmlColor(string html, out Color color)
        {
            object[] args = new object[] { html, null };
            MethodInfo tryParse = ColorUtilityType.GetMethod("TryParseHtmlString", BindingFlags.Public | BindingFlags.Static);
            if (tryParse != null && (bool)tryParse.Invoke(null, args))
            {
                color = (Color)args[1];
                return true;
            }

            color = Color.white;
            return false;
        }

        /// <summary>
        /// Drives the incremental enumerator to the end in one call, so every frame-budget yield is
        /// passed through without waiting; no progress callback and no decay are used.
        /// </summary>
        public static void PlaceStructure(Vector2 worldPos, CustomStructure struc)
        {
            IEnumerator enumerator = PlaceStructureIncremental(worldPos, struc);
            while (enumerator.MoveNext()) { }
        }

        /// <summary>
        /// Placement is centered on worldPos. Example: width 7 and center column 100 gives startX
        /// 97 and columns 97..103; width 6 gives 97..102.
        /// </summary>
        public static IEnumerator PlaceStructureIncremental(Vector2 worldPos, CustomStructure struc, Action<float> progress = null, float decay = 0f)
        {
            if (struc == null)
            {
                yield break;
            }
            // Rebuilding here lets callers pass a structure whose lists were never built.
            if (!struc.PlacementCachesBuilt)
            {
                BuildPlacementCaches(struc);
            }


            WorldGeneration world = WorldGeneration.world;
            Vector2Int basePos = world.WorldToBlockPos(worldPos);
            int startX = basePos.x - struc.Width / 2;
            int startY = basePos.y - struc.Height / 2;
            int worldWidth = (int)world.width;
            int worldHeight = (int)world.height;
            HashSet<Vector2Int> placedCustomTileCells = new HashSet<Vector2Int>();
            HashSet<Vector2Int> dirtyChunks = new HashSet<Vector2Int>();
            // Progress counts foreground, liquid, background, entity and wall note operations;
            // hidden layers and chunk flushes are not counted.
            int totalOps = struc.ForegroundPlacements.Count
                + struc.LiquidPlacements.Count
                + struc.BackgroundPlacements.Count
                + struc.Entities.Count
                + (struc.WallNotes != null ? struc.WallNotes.Count : 0);
            int doneOps = 0;

            for (int i = 0; i < struc.ForegroundPlacements.Count; i++)
            {
                StructureTilePlacement placement = struc.ForegroundPlacements[i];
                int tx = startX + placement.X;
                int ty = startY + placement.Y;
                // Counted before the bounds check so cells outside the world still advance
                // progress.
                doneOps++;
                if (tx < 0 || tx >= worldWidth || ty < 0 || ty >= worldHeight)
                {
                    continue;
                }

                // Decay only removes solid placements (block above 0 or a custom tile); a skipped
                // cell keeps whatever the world had there. Example: decay 0.25 skips roughly a
                // quarter of the solid cells.
                bool isSolid = placement.BlockID > 0 || !string.IsNullOrWhiteSpace(placement.CustomTileID);
                if (decay > 0f && isSolid && SeededRandom.Value < decay)
                {
                    continue;
                }

                // Cells that really received a custom tile are recorded so SpawnEntity can skip
                // tile-fallback entities on the same world cell.
                if (!string.IsNullOrWhiteSpace(placement.CustomTileID))
                {
                    Vector2Int tilePos = new Vector2Int(tx, ty);
                    if (TryPlaceCustomTile(world, tilePos, placement.CustomTileID, dirtyChunks))
                    {
                        placedCustomTileCells.Add(tilePos);
                    }
                }
                else
                {
                    SetBlockDeferred(world, new Vector2Int(tx, ty), (ushort)placement.BlockID, dirtyChunks);
                }

                // Progress is only reported when yielding, so callers see it at yield points and
                // at the end.
                if (PlacementFrameBudget.ShouldYield())
                {
                    ReportPlacementProgress(progress, doneOps, totalOps);
                    yield return null;
                }
            }

            // Blocks above were written without chunk refresh; each touched chunk is refreshed
            // once here, after all foreground writes, and the flush's own yields are passed
            // through.
            IEnumerator chunkFlush = FlushDirtyChunks(world, dirtyChunks);
            while (chunkFlush.MoveNext())
            {
                yield return chunkFlush.Current;
            }

            // Without per-layer lists, the flat hidden list becomes a single layer.
            List<List<StructureTilePlacement>> hiddenLayers = struc.HiddenForegroundLayerPlacements;
            if (hiddenLayers == null || hiddenLayers.Count == 0)
            {
                hiddenLayers = new List<List<StructureTilePlacement>> { struc.HiddenForegroundPlacements };
            }
            for (int layerIndex = 0; layerIndex < hiddenLayers.Count; layerIndex++)
            {
                foreach (var group in GroupHiddenPlacements(
                             hiddenLayers[layerIndex],
                             startX,
                             startY,
                             worldWidth,
                             worldHeight))
                {
                    // Earlier layers get higher sorting orders: with 3 layers, layer 0 is 3002,
                    // layer 1 is 3001 and layer 2 is 3000. Each connected group gets its own
                    // tilemap.
                    chunkFlush = SpawnHiddenForegroundTilemap(group, 3000 + hiddenLayers.Count - 1 - layerIndex);
                    while (chunkFlush.MoveNext())
                    {
                        yield return chunkFlush.Current;
                    }
                }
            }

            // Liquids go in after foreground tiles, so a liquid cell also has block 0 written
            // beneath it.
            for (int i = 0; i < struc.LiquidPlacements.Count; i++)
            {
                StructureLiquidPlacement liquidPlacement = struc.LiquidPlacements[i];
                int tx = startX + liquidPlacement.X;
                int ty = startY + liquidPlacement.Y;
                doneOps++;
                if (tx >= 0 && tx < worldWidth && ty >= 0 && ty < worldHeight)
                {
                    FluidManager.main.SetLiquid(tx, ty, (byte)liquidPlacement.LiquidID);
                }
                if (PlacementFrameBudget.ShouldYield())
                {
                    ReportPlacementProgress(progress, doneOps, totalOps);
                    yield return null;
                }
            }

            // Background cells are translated to world coordinates and collected first, then drawn
            // by one tilemap.
            var backgroundPlacements = new List<StructureBackgroundPlacement>();
            for (int i = 0; i < struc.BackgroundPlacements.Count; i++)
            {
                StructureBackgroundPlacement backgroundPlacement = struc.BackgroundPlacements[i];
                int tx = startX + backgroundPlacement.X;
                int ty = startY + backgroundPlacement.Y;
                doneOps++;
                if (tx >= 0 && tx < worldWidth && ty >= 0 && ty < worldHeight)
                {
                    backgroundPlacements.Add(new StructureBackgroundPlacement
                    {
                        X = tx,
                        Y = ty,
                        BlockID = backgroundPlacement.BlockID
                    });
                    // The yield check sits inside the in-bounds branch, so runs of out-of-bounds
                    // cells never yield.
                    if (PlacementFrameBudget.ShouldYield())
                    {
                        ReportPlacementProgress(progress, doneOps, totalOps);
                        yield return null;
                    }
                }
            }

            chunkFlush = SpawnBackgroundTilemap(backgroundPlacements);
            while (chunkFlush.MoveNext())
            {
                yield return chunkFlush.Current;
            }

            // Entity X and Y are offsets added to the world position of the structure's origin
            // cell.
            Vector2 worldBase = world.BlockToWorldPos(new Vector2Int(startX, startY));
            // Every entity spawned until EndPlacement is recorded under this instance id; wall
            // notes come after EndPlacement and are not recorded.
            int placementInstanceId = StructureTriggerRuntime.BeginPlacement(worldBase, struc.Width, struc.Height);
            foreach (StructureEntityDef entityDef in struc.Entities)
            {
                doneOps++;
                // Per-entity chance is rolled at placement time.
                if (SeededRandom.Value > entityDef.Chance)
                {
                    continue;
                }
                // The per-entity chance test just above skips an entity when SeededRandom.Value
                // exceeds its Chance.
                Vector2 pos = worldBase + new Vector2(entityDef.X, entityDef.Y);
                SpawnEntity(entityDef, pos, placedCustomTileCells, startX, startY, placementInstanceId);
                if (PlacementFrameBudget.ShouldYield())
                {
                    ReportPlacementProgress(progress, doneOps, totalOps);
                    yield return null;
                }
            }
            StructureTriggerRuntime.EndPlacement(placementInstanceId);

            if (struc.WallNotes != null && struc.WallNotes.Count > 0)
            {
                foreach (WallNoteDef wallNote in struc.WallNotes)
                {
                    doneOps++;
                    TrySpawnWallNote(wallNote, startX, startY);
                    if (PlacementFrameBudget.ShouldYield())
                    {
                        ReportPlacementProgress(progress, doneOps, totalOps);
                        yield return null;
                    }
                }
            }

            // Always ends with a full progress report, even when nothing was placed.
            ReportPlacementProgress(progress, totalOps, totalOps);
        }

        /// <summary>
        /// Sends done/total clamped to 0..1, or 1 when total is 0. Example: 30 of 120 reports 0.25.
        /// </summary>
        private static void ReportPlacementProgress(Action<float> progress, int done, int total)
        {
            if (progress == null)
            {
                return;
            }
            progress(total > 0 ? Mathf.Clamp01((float)done / total) : 1f);
        }

        /// <summary>
        /// Spawns one entity at a world position, outside any structure: no placed-tile set and
        /// placement instance 0, so trigger records go under instance 0.
        /// </summary>
        public static void SpawnWorldgenEntity(string itemId, Vector2 pos, Dictionary<string, string> customProperties = null)
        {
            if (string.IsNullOrWhiteSpace(itemId))
            {
                return;
            }
            string normalizedItemId = NormalizeEntityId(itemId);
            if (string.IsNullOrWhiteSpace(normalizedItemId))
            {
                return;
            }
            // The caller's properties are copied so later changes to the caller's dictionary do
            // not reach the def.
            StructureEntityDef dummyDef = new StructureEntityDef
            {
                ItemID = normalizedItemId,
                CustomProperties = customProperties != null ? new Dictionary<string, string>(customProperties) : null,
                X = 0f,
                Y = 0f,
                Chance = 1f,
                Rotation = 0f,
                FlipX = false,
                FlipY = false,
                Scale = 1f
            };

            SpawnEntity(dummyDef, pos, null);
        }

        /// <summary>
        /// Weighted pick from the rule's pool; a missing pool id, an empty pool or a total weight
        /// of 0 or less gives null, which the caller skips.
        /// </summary>
        private static string RollLootItem(LootRuleDef rule, Dictionary<string, List<LootPoolEntryDef>> pools)
        {
            if (rule == null || pools == null || string.IsNullOrEmpty(rule.PoolID))
            {
                return null;
            }
            if (!pools.TryGetValue(rule.PoolID, out List<LootPoolEntryDef> entries) || entries == null || entries.Count == 0)
            {
                return null;
            }

            // Negative weights count as 0. Example: weights 3, 0, 1 give total 4; tickets 0..2
            // select the first entry and ticket 3 the third, while the zero-weight entry can never
            // be chosen.
            int totalWeight = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                totalWeight += Mathf.Max(0, entries[i].Weight);
            }
            if (totalWeight <= 0)
            {
                return null;
            }

            int ticket = SeededRandom.Range(0, totalWeight);
            int cumulative = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                int weight = Mathf.Max(0, entries[i].Weight);
                cumulative += weight;
                if (ticket < cumulative)
                {
                    return entries[i].ItemID;
                }
            }

            // Reached only if the ticket is not below the running total at any entry; the last
            // entry is returned.
            return entries[entries.Count - 1].ItemID;
        }

        /// <summary>
        /// Spawns a lore note prefab for a wall note; notes with blank text are skipped.
        /// </summary>
        private static void TrySpawnWallNote(WallNoteDef note, int startX, int startY)
        {
            if (note == null || string.IsNullOrWhiteSpace(note.Text))
            {
                return;
            }

            // Note X and Y are cell offsets from the structure origin, and OffsetX and OffsetY are
            // added in world units after the cell conversion.
            int tx = startX + note.X;
            int ty = startY + note.Y;
            Vector2 pos = WorldGeneration.world.BlockToWorldPos(new Vector2Int(tx, ty));
            pos += new Vector2(note.OffsetX, note.OffsetY);

            GameObject prefab = GetCachedEntityPrefab("LoreNote");
            GameObject spawned = prefab != null ? UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity) : null;
            if (spawned == null)
            {
                Debug.LogWarning($"[MoreStructures] WallNote fallback(log-only): LoreNote prefab missing at ({tx},{ty}). Text='{note.Text}'");
                return;
            }
            // MarkLocalObject runs right after instantiation, while RegisterSpawnedObject sits
            // inside the try and is skipped if applying the overrides throws.
            MoreStructuresMpCompat.MarkLocalObject(spawned);

            try
            {
                Component survivorNote = spawned.GetComponent("SurvivorNote");
                if (survivorNote != null)
                {
                    SetStringFieldIfPresent(survivorNote, "loreString", FormatWallNoteLoreString(note.Text, note.Font));
                    ApplySurvivorNoteFontOverride(survivorNote, note.Font);
                }

                ApplyTmpOverrides(spawned, note);

                // The overrides are applied once now and again by the applier over the next two
                // frames; an applier already on the prefab is reused.
                WallNoteOverrideApplier applier = spawned.GetComponent<WallNoteOverrideApplier>();
                if (applier == null)
                {
                    applier = spawned.AddComponent<WallNoteOverrideApplier>();
                }
                applier.Text = note.Text;
                applier.Font = note.Font;
                applier.Size = note.Size;
                applier.Color = note.Color;
                MoreStructuresMpCompat.RegisterSpawnedObject(spawned);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[MoreStructures] WallNote fallback(partial): failed to apply overrides at ({tx},{ty}) - {ex.Message}");
            }
        }

        /// <summary>
        /// Builds a hidden copy of the "stoneplant" prefab that survives scene loads and has only
        /// Transform and SpriteRenderer left, with all children removed.
        /// </summary>
        private static GameObject GetCleanTemplate()
        {
            if (_cachedBgTemplate != null) return _cachedBgTemplate;

            GameObject stoneRef = Resources.Load<GameObject>("stoneplant");
            if (stoneRef == null) return null;

            _cachedBgTemplate = UnityEngine.Object.Instantiate(stoneRef);
            UnityEngine.Object.DontDestroyOnLoad(_cachedBgTemplate);
            _cachedBgTemplate.name = "Structure_BG_Template";
            _cachedBgTemplate.SetActive(false);

            // Keep only Transform and SpriteRenderer, and drop all children
            var components = _cachedBgTemplate.GetComponents<Component>();
            // DestroyImmediate removes components and children at once, so the returned template
            // is already stripped.
            foreach (var comp in components)
            {
                if (!(comp is Transform) && !(comp is SpriteRenderer)) 
                    UnityEngine.Object.DestroyImmediate(comp);
            }
            for (int i = _cachedBgTemplate.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(_cachedBgTemplate.transform.GetChild(i).gameObject);

            return _cachedBgTemplate;
        }

        /// <summary>
        /// Draws all background cells of one placement in a single new tilemap; placements carry
        /// world block coordinates and are used as cell positions directly.
        /// </summary>
        private static IEnumerator SpawnBackgroundTilemap(List<StructureBackgroundPlacement> placements)
        {
            if (placements == null || placements.Count == 0 || WorldGeneration.world == null)
            {
                yield break;
            }

            GameObject bgObj = new GameObject("StructureBackgroundTilemap");
            if (WorldGeneration.world.worldGrid != null)
            {
                bgObj.transform.SetParent(WorldGeneration.world.worldGrid.transform);
                // Shifting the tilemap by minus half the world size lines its cell grid up with
                // world block coordinates; without a world grid the object is neither parented nor
                // shifted.
                bgObj.transform.localPosition = new Vector3(-WorldGeneration.world.halfWidth, -WorldGeneration.world.halfHeight, 0f);
            }

            UnityEngine.Tilemaps.Tilemap tilemap = bgObj.AddComponent<UnityEngine.Tilemaps.Tilemap>();
            Renderer renderer = bgObj.AddComponent<UnityEngine.Tilemaps.TilemapRenderer>();
            renderer.sharedMaterial = WorldGeneration.world.defaultMat;
            // The tilemap color multiplies every tile, so background tiles draw at 35% brightness;
            // sorting order -998 puts them behind renderers with higher orders.
            tilemap.color = new Color(0.35f, 0.35f, 0.35f, 1f);
            renderer.sortingOrder = -998;

            List<Vector3Int> positions = new List<Vector3Int>(placements.Count);
            List<TileBase> tiles = new List<TileBase>(placements.Count);
            for (int i = 0; i < placements.Count; i++)
            {
                StructureBackgroundPlacement placement = placements[i];
                // Ids outside the world's tile array are skipped rather than indexing out of
                // range.
                if (placement.BlockID < 0 || placement.BlockID >= WorldGeneration.world.tiles.Length)
                {
                    continue;
                }
                positions.Add(new Vector3Int(placement.X, placement.Y, 0));
                tiles.Add(WorldGeneration.world.tiles[placement.BlockID]);
            }

            if (positions.Count > 0)
            {
                tilemap.SetTiles(positions.ToArray(), tiles.ToArray());
            }
            // The yield happens after SetTiles, so registration with MoreStructuresMpCompat always
            // follows a fully filled tilemap.
            if (PlacementFrameBudget.ShouldYield())
            {
                yield return null;
            }
            MoreStructuresMpCompat.RegisterSpawnedObject(bgObj);
        }

        /// <summary>
        /// Routes one entity to the first handler that claims it: trigger, activation zone, light,
        /// occupied-tile skip, remote-client skip, tile or building preference, background object,
        /// decorative id, climbing rope, then the force-create, CUCoreLib, prefab and Utils.Create
        /// attempts, and finally applies per-entity properties.
        /// </summary>
        private static void SpawnEntity(StructureEntityDef def, Vector2 pos, HashSet<Vector2Int> placedCustomTileCells = null, int structureStartX = 0, int structureStartY = 0, int placementInstanceId = 0)
        {
            if (def == null || string.IsNullOrWhiteSpace(def.ItemID))
            {
                return;
            }

            // Writes the normalized id back into the def, so later code and any later placement of
            // the same def see the canonical id.
            def.ItemID = NormalizeEntityId(def.ItemID);
            if (string.IsNullOrWhiteSpace(def.ItemID))
            {
                return;
            }

            if (StructureTriggerRuntime.IsTriggerEntity(def.ItemID))
            {
                StructureTriggerRuntime.SpawnTrigger(placementInstanceId, def, pos);
                return;
            }

            if (StructureActivationZone.IsZoneEntity(def.ItemID))
            {
                StructureActivationZone.Spawn(placementInstanceId, def, pos);
                return;
            }

            if (StructureLight.IsLightEntity(def.ItemID))
            {
                StructureLight.Spawn(def, pos);
                return;
            }

            // A tile-fallback entity is dropped when its own cell already received a custom tile
            // during this placement; GridX and GridY are only set for entities that came through
            // AddEntity.
            if (!string.IsNullOrWhiteSpace(def.TileFallbackID) && placedCustomTileCells != null)
            {
                Vector2Int structureTileCell = new Vector2Int(
                    structureStartX + def.GridX,
                    structureStartY + def.GridY);
                if (placedCustomTileCells.Contains(structureTileCell))
                {
                    // Avoid stacking a decorative/entity spawn on top of a real placed custom tile.
                    return;
                }
            }

            // Remote clients must not instantiate replicated gameplay objects locally.
            if (MoreStructuresMpCompat.IsRemoteClient && IsNetworkedEntityId(def.ItemID) && !IsCrystalEntityId(def.ItemID))
            {
                return;
            }

            GameObject obj = null;
            // Object markers try the CUCoreLib building first and then place the id itself as a
            // custom tile; if both fail the normal routes below still run.
            if (def.PreferBuildingThenTile)
            {
                obj = TrySpawnEntityViaCuCoreLib(def, pos);
                if (obj == null && WorldGeneration.world != null)
                {
                    Vector2Int tileCell = WorldGeneration.world.WorldToBlockPos(pos);
                    if (TryPlaceCustomTile(WorldGeneration.world, tileCell, def.ItemID))
                    {
                        return;
                    }
                }
            }
            else if (!string.IsNullOrWhiteSpace(def.TileFallbackID))
            {
                // Mapped-tile entities try the fallback custom tile first and only then the
                // CUCoreLib building.
                Vector2Int tileCell = WorldGeneration.world?.WorldToBlockPos(pos) ?? Vector2Int.zero;
                if (WorldGeneration.world != null && TryPlaceCustomTile(WorldGeneration.world, tileCell, def.TileFallbackID))
                {
                    return;
                }

                obj = TrySpawnEntityViaCuCoreLib(def, pos);
            }

            // Registered background objects are spawned and recorded even when TrySpawn returns
            // null; no transforms or properties are applied to them.
            if (obj == null && BackgroundObjectRegistry.TryGet(def.ItemID, out BackgroundObjectDefinition backgroundObjectDefinition))
            {
                GameObject backgroundObject = BackgroundObjectSpawner.TrySpawn(def, pos, backgroundObjectDefinition);
                StructureTriggerRuntime.RecordSpawned(placementInstanceId, def, backgroundObject);
                MoreStructuresMpCompat.RegisterSpawnedObject(backgroundObject);
                return;
            }

            // Lowercased copy used for the decorative, force-create and rope sets; def.ItemID
            // keeps its normalized casing.
            string normalizedObjectId = def.ItemID.Trim().ToLowerInvariant();
            if (LegacyDecorativeObjectIds.Contains(normalizedObjectId))
            {
                BackgroundObjectDefinition legacyDefinition = new BackgroundObjectDefinition
                {
                    Id = normalizedObjectId,
                    SpritePath = string.Empty,
                    PivotX = 0.5f,
                    PivotY = 0.5f,
                    PixelsPerUnit = 8f,
                    SortingOrder = 0,
                    SortingLayer = string.Empty,
                    CollisionMaskPath = string.Empty,
                    Trigger = null,
                    Collider = null
                };
                MoreStructuresMpCompat.RegisterSpawnedObject(BackgroundObjectSpawner.TrySpawn(def, pos, legacyDefinition));
                return;
            }

            // Aliases, lootbox ids and corpse visuals are applied to find the Resources path; the
            // prefab is loaded and cached here even for the rope case below.
            string resourceId = ResolveEntityResourceId(def);
            GameObject prefab = GetCachedEntityPrefab(resourceId);
            bool forceCreateEntity = ForceCreateEntityIds.Contains(normalizedObjectId);
            // Ropes are built by their own routine and return early, so scale, rotation and custom
            // properties are not applied to them.
            if (IsClimbingRopeEntityId(normalizedObjectId))
            {
                SpawnClimbingRopeLikeVanilla(pos);
                return;
            }
            SpawningStructureEntity = true;
            try
            {
                // Force-create ids go through Utils.Create first.
                if (forceCreateEntity)
                {
                    obj = TrySpawnEntityViaCreate(def, pos, resourceId);
                }

                // CUCoreLib custom building entity; before Utils.Create for built-in ids where a string fallback could mis-resolve.
                if (obj == null)
                {
                    obj = TrySpawnEntityViaCuCoreLib(def, pos);
                }

                // Resolved prefab is next for legacy / packaged ids not covered above.
                if (obj == null && prefab != null)
                {
                    obj = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                    MoreStructuresMpCompat.RegisterSpawnedObject(obj);
                }

                // Then Utils.Create; not for force-create ids, which already had first pass.
                if (obj == null)
                {
                    if (!forceCreateEntity)
                    {
                        obj = TrySpawnEntityViaCreate(def, pos, resourceId);
                    }
                }
            }
            finally
            {
                SpawningStructureEntity = false;
            }

            // When every route failed, nothing further happens for this entity.
            if (obj == null)
            {
                return;
            }

            // Remote clients keep no local item or building copies.
            if (MoreStructuresMpCompat.IsRemoteClient && !IsCrystalEntityId(def.ItemID) &&
                (obj.GetComponent<Item>() != null || obj.GetComponent<BuildingEntity>() != null))
            {
                UnityEngine.Object.Destroy(obj);
                return;
            }

            // Apply transforms
            if (def.Rotation != 0)
            {
                // Rotation is negated so a positive authored value turns the object clockwise: 90
                // becomes a z angle of -90. A rotation of exactly 0 keeps the prefab's own
                // rotation.
                obj.transform.rotation = Quaternion.Euler(0, 0, -1f * def.Rotation);
            }
            // Flips become negative scale: Scale 2 with FlipX gives (-2, 2).
            float scaleX = def.FlipX ? -def.Scale : def.Scale;
            float scaleY = def.FlipY ? -def.Scale : def.Scale;
            // Called before localScale is set because it reads rope points through the
            // still-unscaled transform and scales them itself.
            ApplyClimbableScale(obj, scaleX, scaleY);
            if (scaleX != 1f || scaleY != 1f)
            {
                obj.transform.localScale = new Vector3(scaleX, scaleY, 1f);
            }

            // Building logic
            if (obj.TryGetComponent(out BuildingEntity bldg))
            {
                // The building rests on a block found along its own down direction when
                // attachToBlock is "true"; otherwise on the block half a unit below its position.
                // Ground is not required afterwards.
                bldg.blockPlacedOn = TryGetAttachedBlock(def, obj, pos, out Vector2Int attachedBlock)
                    ? attachedBlock
                    : WorldGeneration.world.WorldToBlockPos(pos + Vector2.down * 0.5f);
                bldg.requireGround = false;
                TryApplyBuildingEntityHealth(def, bldg);
                TryApplyBuildingEntityBackgroundify(def, bldg);
            }

            if (obj.TryGetComponent(out TraderScript trader))
            {
                // Traders may wander 5 units either side of their spawn x.
                trader.MoveRange = new RangeF(pos.x - 5f, pos.x + 5f);
            }

            // Each applier checks its own id or property key and returns when not relevant, so all
            // of them can be called for every object.
            TryApplyItemCondition(def, obj);
            TryApplyAmmoAmount(def, obj);
            TryApplyCrystalProperties(def, obj);
            TryApplyPlushieVisual(def, obj);
            TryApplyUsedOpenVariant(def, obj);
            TryApplyWallHoleShape(def, obj);
            TryApplyGeyserLiquidType(def, obj);
            TryApplyLifepodLightIntensity(def, obj);
            TryApplyLifepodLightColor(def, obj);
            TryApplyLiquidFillRows(def, obj);
            TryApplyContainerFillRows(def, obj, pos);
            TryApplyLootboxDropRows(def, obj);
            // Signal nodes are attached from the entity's custom properties, and pumps are pointed
            // at the nearest pipe.
            StructureSignalRuntime.TryAttachNode(obj, def.CustomProperties, def.ItemID);
            StructureSignalRuntime.TrySetPumpOutputToNearestPipe(obj, forcePipeCacheRefresh: false);
            StructureTriggerRuntime.RecordSpawned(placementInstanceId, def, obj);
            // Register the root and, for containers, each child item.
            MoreStructuresMpCompat.RegisterSpawnedObject(obj);
            // Container children, such as items loaded by TryApplyContainerFillRows, are
            // registered alongside the container.
            Container spawnedContainer = obj.GetComponent<Container>();
            if (spawnedContainer != null)
            {
                foreach (Transform child in spawnedContainer.transform)
                {
                    MoreStructuresMpCompat.RegisterSpawnedObject(child?.gameObject);
                }
            }
        }

        /// <summary>
        /// Copies the crystal's property list and color strings into a marker component, then calls
        /// SetUpEffects, whose Harmony prefix reads that marker to build the effects.
        /// </summary>
        private static void TryApplyCrystalProperties(StructureEntityDef def, GameObject obj)
        {
            if (def == null || obj == null || !IsCrystalEntityId(NormalizeEntityId(def.ItemID)))
            {
                return;
            }

            CrystalBehaviour crystal = obj.GetComponent<CrystalBehaviour>();
            if (crystal == null)
            {
                return;
            }

            string raw = null;
            if (def.CustomProperties != null && def.CustomProperties.TryGetValue("crystalProperties", out string crystalProperties))
            {
                raw = crystalProperties;
            }

            // A marker that is already initialized means effects were built before, so nothing is
            // overwritten.
            CrystalPropertiesMarker marker = obj.GetComponent<CrystalPropertiesMarker>();
            if (marker == null)
            {
                marker = obj.AddComponent<CrystalPropertiesMarker>();
            }
            if (marker.Initialized)
            {
                return;
            }

            marker.Value = raw;
            if (def.CustomProperties != null)
            {
                def.CustomProperties.TryGetValue("crystalColorR", out marker.ColorR);
                def.CustomProperties.TryGetValue("crystalColorG", out marker.ColorG);
                def.CustomProperties.TryGetValue("crystalColorB", out marker.ColorB);
            }
            // A random magenta or cyan color is set first; a full custom RGB in the marker
            // replaces it inside the SetUpEffects prefix.
            crystal.SetColor(SeededRandom.Value < 0.5f ? Color.magenta : Color.cyan);
            crystal.SetUpEffects();
        }

        /// <summary>
        /// Builds the effect list from comma-separated names: each name is trimmed, duplicates are
        /// ignored without regard to case, and names that match no effect are logged and skipped.
        /// </summary>
        private static List<CrystalEffect> CreateCrystalEffects(string raw)
        {
            List<CrystalEffect> effects = new List<CrystalEffect>();
            HashSet<string> added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string[] names = (raw ?? string.Empty).Split(new[] { ',' });
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i].Trim();
                if (name.Length == 0 || !added.Add(name))
                {
                    continue;
                }

                int before = effects.Count;
                // Every factory is invoked until one produces a type named "Crystal" plus the
                // name, compared without regard to case; so "emp" matches a type named CrystalEMP.
                foreach (var data in CrystalBehaviour.possibleEffects)
                {
                    CrystalEffect effect = data.Item1();
                    if (string.Equals(effect.GetType().Name, "Crystal" + name, StringComparison.OrdinalIgnoreCase))
                    {
                        effects.Add(effect);
                        break;
                    }
                }
                if (effects.Count == before)
                {
                    UnityEngine.Debug.LogWarning("[MoreStructures] Unknown crystal property '" + name + "'.");
                }
            }
            return effects;
        }

        /// <summary>
        /// The five crystal sizes; crystals count as networked and are exempt from the
        /// remote-client skips in SpawnEntity.
        /// </summary>
        private static bool IsCrystalEntityId(string id)
        {
            string normalized = NormalizeEntityId(id);
            return normalized == "crystalsmall"
                || normalized == "crystalmini"
                || normalized == "crystalmedium"
                || normalized == "crystalbig"
                || normalized == "crystalmassive";
        }

        /// <summary>
        /// Turns a comma list into display text with duplicates removed: "emp, SLOW,slow" becomes
        /// "EMP, Slow".
        /// </summary>
        private static string FormatCrystalPropertyNames(string raw)
        {
            List<string> names = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string[] split = (raw ?? string.Empty).Split(new[] { ',' });
            for (int i = 0; i < split.Length; i++)
            {
                string name = split[i].Trim();
                if (name.Length == 0 || !seen.Add(name))
                {
                    continue;
                }
                names.Add(name.Equals("emp", StringComparison.OrdinalIgnoreCase)
                    ? "EMP"
                    : char.ToUpperInvariant(name[0]) + name.Substring(1).ToLowerInvariant());
            }
            return string.Join(", ", names.ToArray());
        }

        /// <summary>
        /// Per-crystal data carried from spawning into the Harmony patches; Initialized is set the
        /// first time effects are built so later SetUpEffects calls do nothing.
        /// </summary>
        private sealed class CrystalPropertiesMarker : MonoBehaviour
        {
            public string Value;
            public string ColorR;
            public string ColorG;
            public string ColorB;
            public bool Initialized;
        }

        /// <summary>
        /// Temporarily appends the crystal's effect names to the hovered building's description and
        /// restores the original text after the hovered method finishes.
        /// </summary>
        [HarmonyPatch(typeof(PlayerCamera), "HandleBuildingHover")]
        private static class CrystalDescriptionPatch
        {
            /// <summary>
            /// Only crystals with a marker, and only when the player's body is less than 10 units
            /// away, get the extra line; otherwise __state stays null and the finalizer does
            /// nothing.
            /// </summary>
            private static void Prefix(PlayerCamera __instance, BuildingEntity build, out string __state)
            {
                __state = null;
                if (build == null || build.GetComponent<CrystalPropertiesMarker>() == null || __instance.body == null)
                {
                    return;
                }
                if (Vector2.Distance(__instance.body.transform.position, build.transform.position) >= 10f)
                {
                    return;
                }

                CrystalBehaviour crystal = build.GetComponent<CrystalBehaviour>();
                if (crystal == null)
                {
                    return;
                }
                List<CrystalEffect> effects = CrystalEffectsField.GetValue(crystal) as List<CrystalEffect>;
                if (effects == null || effects.Count == 0)
                {
                    return;
                }

                List<string> names = new List<string>();
                foreach (CrystalEffect effect in effects)
                {
                    // Effect type names lose their "Crystal" prefix, so CrystalEMP is listed as
                    // "EMP" after formatting.
                    names.Add(effect.GetType().Name.Substring("Crystal".Length));
                }

                __state = build.description ?? string.Empty;
                build.description = __state + "\n\nProperties: " +
                    FormatCrystalPropertyNames(string.Join(",", names.ToArray()));
            }

            /// <summary>
            /// Harmony runs finalizers even when the patched method throws, so the original
            /// description is always put back.
            /// </summary>
            private static void Finalizer(BuildingEntity build, string __state)
            {
                if (build != null && __state != null)
                {
                    build.description = __state;
                }
            }
        }

        /// <summary>
        /// After every crystal's Awake, marked or not, its light intensity is set to 0.
        /// </summary>
        [HarmonyPatch(typeof(CrystalBehaviour), "Awake")]
        private static class CrystalLightDefaultPatch
        {
            private static void Postfix(CrystalBehaviour __instance)
            {
                TrySetCrystalLightIntensity(__instance != null ? CrystalLightField.GetValue(__instance) : null, 0f);
            }
        }

        /// <summary>
        /// Replaces SetUpEffects for marked crystals so their effects come from the marker rather
        /// than the game's own setup.
        /// </summary>
        [HarmonyPatch(typeof(CrystalBehaviour), "SetUpEffects")]
        private static class CrystalEffectsPatch
        {
            /// <summary>
            /// Unmarked crystals run the original method; a marker already initialized skips the
            /// original so effects are not rebuilt.
            /// </summary>
            private static bool Prefix(CrystalBehaviour __instance)
            {
                CrystalPropertiesMarker marker = __instance != null
                    ? __instance.GetComponent<CrystalPropertiesMarker>()
                    : null;
                if (marker == null)
                {
                    return true;
                }
                if (marker.Initialized)
                {
                    return false;
                }
                marker.Initialized = true;

                // Effects are stored, linked to this crystal and started before the custom color
                // is applied.
                List<CrystalEffect> effects = CreateCrystalEffects(marker.Value);
                CrystalEffectsField.SetValue(__instance, effects);
                foreach (CrystalEffect effect in effects)
                {
                    effect.crystal = __instance;
                    effect.Start();
                }

                ApplyCrystalColor(__instance, marker);

                // The distortion overlay is added only with two or more effects; its strength is
                // 0.015 per effect, so three effects give 0.045.
                if (effects.Count > 1)
                {
                    GameObject distortObj = Utils.Create("Special/CrystalDistort", __instance.transform);
                    if (distortObj != null)
                    {
                        distortObj.transform.localPosition = Vector3.zero;
                        distortObj.transform.localScale = Vector3.one;
                        distortObj.transform.rotation = Quaternion.identity;
                        distortObj.GetComponent<SpriteRenderer>()?.material.SetFloat("_DistortStrength", effects.Count * 0.015f);
                    }
                }

                if (effects.Count > 0 && WorldGeneration.world != null)
                {
                    __instance.CheckCurrentChunk(WorldGeneration.world.GetClosestChunkScript(__instance.transform.position));
                }

                return false;
            }

            /// <summary>
            /// Harmony runs this postfix even when the prefix skipped the original, so marked
            /// crystals also get the rewritten description.
            /// </summary>
            private static void Postfix(CrystalBehaviour __instance)
            {
                if (__instance == null || __instance.build == null)
                {
                    return;
                }
                List<CrystalEffect> effects = CrystalEffectsField.GetValue(__instance) as List<CrystalEffect>;
                if (effects == null || effects.Count == 0)
                {
                    return;
                }

                __instance.build.description = Locale.GetBuilding(__instance.build.id + "dsc");
                // One to four effects use the matching numbered key; five or more use
                // "crystaleffectmany".
                string key = effects.Count == 1 ? "crystaleffect1"
                    : effects.Count == 2 ? "crystaleffect2"
                    : effects.Count == 3 ? "crystaleffect3"
                    : effects.Count == 4 ? "crystaleffect4"
                    : "crystaleffectmany";
                __instance.build.description += " " + Locale.GetOther(key);
                // The description is rebuilt from the locale base text with the count line
                // appended, and this flag is set on the building.
                __instance.build.skipDescriptionSet = true;
            }
        }

        /// <summary>
        /// Applies the marker's RGB only when all three channels are valid, tinting both the sprite
        /// and the crystal's light.
        /// </summary>
        private static void ApplyCrystalColor(CrystalBehaviour crystal, CrystalPropertiesMarker marker)
        {
            if (!TryGetCustomCrystalColor(marker, out Color color))
            {
                return;
            }

            if (crystal.sprite != null)
            {
                crystal.sprite.color = color;
            }
            TrySetCrystalLightColor(crystal, color);
        }

        /// <summary>
        /// Sets the light's color through reflection, and only when it has a writable Color
        /// property.
        /// </summary>
        private static void TrySetCrystalLightColor(CrystalBehaviour crystal, Color color)
        {
            if (crystal == null)
            {
                return;
            }

            object light = CrystalLightField.GetValue(crystal);
            if (light == null)
            {
                return;
            }

            PropertyInfo colorProperty = light.GetType().GetProperty("color", BindingFlags.Instance | BindingFlags.Public);
            if (colorProperty != null && colorProperty.CanWrite && colorProperty.PropertyType == typeof(Color))
            {
                colorProperty.SetValue(light, color, null);
            }
        }

        /// <summary>
        /// Writes intensity through a float property named "intensity", or else a public float
        /// field of that name; other types are left alone.
        /// </summary>
        private static void TrySetCrystalLightIntensity(object light, float intensity)
        {
            if (light == null)
            {
                return;
            }

            PropertyInfo intensityProperty = light.GetType().GetProperty(LifepodLightIntensityKey, BindingFlags.Instance | BindingFlags.Public);
            if (intensityProperty != null && intensityProperty.CanWrite && intensityProperty.PropertyType == typeof(float))
            {
                intensityProperty.SetValue(light, intensity, null);
                return;
            }

            FieldInfo intensityField = light.GetType().GetField(LifepodLightIntensityKey, BindingFlags.Instance | BindingFlags.Public);
            if (intensityField != null && intensityField.FieldType == typeof(float))
            {
                intensityField.SetValue(light, intensity);
            }
        }

        /// <summary>
        /// Needs all three channels; any missing or invalid channel gives false and leaves the
        /// random color in place.
        /// </summary>
        private static bool TryGetCustomCrystalColor(CrystalPropertiesMarker marker, out Color color)
        {
            color = default;
            byte r;
            byte g;
            byte b;
            if (marker == null ||
                !TryParseCrystalColorChannel(marker.ColorR, out r) ||
                !TryParseCrystalColorChannel(marker.ColorG, out g) ||
                !TryParseCrystalColorChannel(marker.ColorB, out b))
            {
                return false;
            }

            color = new Color32(r, g, b, 255);
            return true;
        }

        /// <summary>
        /// Accepts whole numbers 0..255 in invariant culture; "256", "-1", "12.5" and null all
        /// fail.
        /// </summary>
        private static bool TryParseCrystalColorChannel(string raw, out byte channel)
        {
            channel = 0;
            int value;
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return false;
            }
            if (value < 0 || value > 255)
            {
                return false;
            }
            channel = (byte)value;
            return true;
        }

        /// <summary>
        /// Fades a hidden tilemap out while the player's torso or a foot overlaps one of its tiles
        /// and fades it back in otherwise.
        /// </summary>
        private sealed class HiddenForegroundFade : MonoBehaviour
        {
            private Tilemap _tilemap;
            private float _baseAlpha;

            public void Initialize(Tilemap tilemap)
            {
                _tilemap = tilemap;
                // The alpha at initialization is the visible level that the fade returns to.
                _baseAlpha = tilemap.color.a;
            }

            private void LateUpdate()
            {
                if (_tilemap == null)
                {
                    return;
                }

                Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
                bool revealed = false;
                if (body != null && body.limbs != null)
                {
                    foreach (Limb limb in body.limbs)
                    {
                        if (limb == null || !IsRevealLimbAllowed(limb))
                        {
                            continue;
                        }

                        Collider2D limbCollider = limb.GetComponent<Collider2D>();
                        if (limbCollider == null || !limbCollider.isActiveAndEnabled ||
                            !TouchesOccupiedCell(limbCollider))
                        {
                            continue;
                        }

                        revealed = true;
                        break;
                    }
                }

                // Frame-rate independent smoothing: at a delta of 1/60 s, t is about 0.154, so
                // each frame closes roughly 15% of the gap to the target.
                float t = 1f - Mathf.Exp(-10f * Time.deltaTime);
                Color color = _tilemap.color;
                float target = _baseAlpha * (revealed ? 0f : 1f);
                if (color.a == target)
                {
                    return;
                }
                color.a = Mathf.Lerp(color.a, target, t);
                // Snaps to the target within 0.001 so the early return on an exact match can stop
                // further updates.
                if (Mathf.Abs(color.a - target) < 0.001f)
                {
                    color.a = target;
                }
                _tilemap.color = color;
            }

            /// <summary>
            /// Checks tiles from one cell below and left of the collider's bounds up to its max
            /// cell, treating each tile as a 1×1 box around its center.
            /// </summary>
            private bool TouchesOccupiedCell(Collider2D collider)
            {
                Bounds bounds = collider.bounds;
                Vector3Int min = _tilemap.WorldToCell(bounds.min);
                Vector3Int max = _tilemap.WorldToCell(bounds.max);

                for (int x = min.x - 1; x <= max.x; x++)
                {
                    for (int y = min.y - 1; y <= max.y; y++)
                    {
                        Vector3Int cell = new Vector3Int(x, y, 0);
                        if (!_tilemap.HasTile(cell))
                        {
                            continue;
                        }

                        Vector3 center = _tilemap.GetCellCenterWorld(cell);
                        Bounds cellBounds = new Bounds(center, Vector3.one);
                        if (bounds.Intersects(cellBounds))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// Only these three limb object names can reveal hidden tiles.
            /// </summary>
            private static bool IsRevealLimbAllowed(Limb limb)
            {
                string n = limb.gameObject.name;
                return n == "UpTorso" || n == "FootF" || n == "FootB";
            }
        }

        /// <summary>
        /// Builds one tilemap for a connected group of hidden tiles, using the given sorting order
        /// and the fade component.
        /// </summary>
        private static IEnumerator SpawnHiddenForegroundTilemap(
            List<StructureTilePlacement> placements,
            int sortingOrder)
        {
            if (placements == null || placements.Count == 0 || WorldGeneration.world == null)
            {
                yield break;
            }

            GameObject obj = new GameObject("HiddenForegroundTilemap");
            if (WorldGeneration.world.worldGrid != null)
            {
                obj.transform.SetParent(WorldGeneration.world.worldGrid.transform);
            }

            Tilemap tilemap = obj.AddComponent<Tilemap>();
            // Moves the tilemap so its cell (0,0) center lines up with the world position of block
            // (0,0); placements already carry world coordinates.
            obj.transform.position += (Vector3)WorldGeneration.world.BlockToWorldPos(Vector2Int.zero) - tilemap.GetCellCenterWorld(Vector3Int.zero);
            TilemapRenderer renderer = obj.AddComponent<TilemapRenderer>();

            // Layer, material and sorting layer are copied from the glowplant prefab's sprite when
            // it loads; the layer is then replaced by "Ignore Raycast" if that layer exists.
            GameObject glowplant = GetCachedEntityPrefab("glowplant");
            SpriteRenderer glowplantSprite = glowplant != null
                ? glowplant.GetComponentInChildren<SpriteRenderer>(true)
                : null;
            if (glowplantSprite != null)
            {
                obj.layer = glowplantSprite.gameObject.layer;
                renderer.sharedMaterial = glowplantSprite.sharedMaterial;
                renderer.sortingLayerID = glowplantSprite.sortingLayerID;
            }
            renderer.sortingOrder = sortingOrder;

            int ignoreRaycastLayer = LayerMask.NameToLayer("Ignore Raycast");
            if (ignoreRaycastLayer >= 0)
            {
                obj.layer = ignoreRaycastLayer;
            }

            List<Vector3Int> positions = new List<Vector3Int>(placements.Count);
            List<TileBase> tiles = new List<TileBase>(placements.Count);
            for (int i = 0; i < placements.Count; i++)
            {
                StructureTilePlacement placement = placements[i];
                // Custom tiles are drawn with their registry index; ids that don't resolve become
                // -1 and are skipped together with block 0 and out-of-range ids.
                int tileIndex = !string.IsNullOrWhiteSpace(placement.CustomTileID)
                    ? (int?)ResolveCuCoreCustomTileIndex(placement.CustomTileID) ?? -1
                    : placement.BlockID;
                if (tileIndex <= 0 || tileIndex >= WorldGeneration.world.tiles.Length)
                {
                    continue;
                }
                positions.Add(new Vector3Int(placement.X, placement.Y, 0));
                tiles.Add(WorldGeneration.world.tiles[tileIndex]);
            }

            if (positions.Count > 0)
            {
                tilemap.SetTiles(positions.ToArray(), tiles.ToArray());
            }
            if (PlacementFrameBudget.ShouldYield())
            {
                yield return null;
            }

            // The fade component is added after the tiles are set, so it captures the tilemap's
            // starting alpha.
            obj.AddComponent<HiddenForegroundFade>().Initialize(tilemap);
            MoreStructuresMpCompat.RegisterSpawnedObject(obj);
        }

        /// <summary>
        /// Groups hidden placements into 4-connected regions of world cells: cells (0,0), (1,0) and
        /// (3,0) give two groups.
        /// </summary>
        private static List<List<StructureTilePlacement>> GroupHiddenPlacements(
            List<StructureTilePlacement> placements,
            int startX,
            int startY,
            int worldWidth,
            int worldHeight)
        {
            // Empty placements and cells outside the world are dropped; two placements on the same
            // world cell keep the later one.
            Dictionary<Vector2Int, StructureTilePlacement> remaining = new Dictionary<Vector2Int, StructureTilePlacement>();
            for (int i = 0; i < placements.Count; i++)
            {
                StructureTilePlacement placement = placements[i];
                if (placement.BlockID <= 0 && string.IsNullOrWhiteSpace(placement.CustomTileID))
                {
                    continue;
                }
                int tx = startX + placement.X;
                int ty = startY + placement.Y;
                if (tx < 0 || tx >= worldWidth || ty < 0 || ty >= worldHeight)
                {
                    continue;
                }
                placement.X = tx;
                placement.Y = ty;
                remaining[new Vector2Int(tx, ty)] = placement;
            }

            List<List<StructureTilePlacement>> groups = new List<List<StructureTilePlacement>>();
            List<Vector2Int> keys = new List<Vector2Int>(remaining.Keys);
            Queue<Vector2Int> queue = new Queue<Vector2Int>();
            Vector2Int[] offsets =
            {
                Vector2Int.up,
                Vector2Int.down,
                Vector2Int.left,
                Vector2Int.right
            };

            // Iterates a snapshot of the keys because the flood fill removes entries from
            // remaining; keys already claimed by an earlier group are skipped.
            foreach (Vector2Int key in keys)
            {
                if (!remaining.TryGetValue(key, out StructureTilePlacement seed))
                {
                    continue;
                }

                List<StructureTilePlacement> group = new List<StructureTilePlacement> { seed };
                remaining.Remove(key);
                queue.Enqueue(key);

                while (queue.Count > 0)
                {
                    Vector2Int current = queue.Dequeue();
                    for (int i = 0; i < offsets.Length; i++)
                    {
                        Vector2Int next = current + offsets[i];
                        if (!remaining.TryGetValue(next, out StructureTilePlacement placement))
                        {
                            continue;
                        }
                        remaining.Remove(next);
                        group.Add(placement);
                        queue.Enqueue(next);
                    }
                }

                groups.Add(group);
            }

            return groups;
        }

        /// <summary>
        /// Scales climbable rope geometry to match entity.scale, matching vanilla editor/load behavior.
        /// </summary>
        private static void ApplyClimbableScale(GameObject obj, float scaleX, float scaleY)
        {
            // Does nothing at unit scale. Auto-set ropes first get two points derived from their
            // sprite height, then every point is scaled in the object's local space: a local point
            // (0, 1) with scaleY 2 becomes (0, 2).
            if (obj == null || (Mathf.Approximately(scaleX, 1f) && Mathf.Approximately(scaleY, 1f)))
            {
                return;
            }

            Climbable[] climbables = obj.GetComponentsInChildren<Climbable>(true);
            for (int i = 0; i < climbables.Length; i++)
            {
                Climbable climbable = climbables[i];
                if (climbable == null)
                {
                    continue;
                }

                if (climbable.autoSet)
                {
                    SpriteRenderer spriteRenderer = climbable.GetComponent<SpriteRenderer>();
                    if (spriteRenderer != null)
                    {
                        Vector3 halfHeight = climbable.transform.TransformVector(Vector3.up * (spriteRenderer.size.y * 0.5f));
                        climbable.points = new List<Vector2>
                        {
                            climbable.transform.position - halfHeight,
                            climbable.transform.position + halfHeight
                        };
                    }
                }

                if (climbable.points == null || climbable.points.Count < 2)
                {
                    continue;
                }

                for (int p = 0; p < climbable.points.Count; p++)
                {
                    Vector3 scaled = obj.transform.InverseTransformPoint(climbable.points[p]);
                    climbable.points[p] = obj.transform.TransformPoint(new Vector3(scaled.x * scaleX, scaled.y * scaleY, scaled.z));
                }

                // Turning auto-set off keeps the scaled points from being recomputed, and the rope
                // length is recalculated from them.
                climbable.autoSet = false;
                climbable.CalculateTotalLength();
            }
        }

        /// <summary>
        /// Only "climbingropeextended" counts, compared without regard to case.
        /// </summary>
        private static bool IsClimbingRopeEntityId(string normalizedObjectId)
        {
            if (string.IsNullOrWhiteSpace(normalizedObjectId))
            {
                return false;
            }

            return string.Equals(normalizedObjectId, "climbingropeextended", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blank ids become null and other ids are trimmed, so placement code can test for null
        /// alone.
        /// </summary>
        private static string NormalizeCustomTileId(string raw)
        {
            return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
        }

        /// <summary>
        /// Places one custom tile id into the world custom-tile layer via CUCoreLib's tile registry.
        /// Returns true when the index exists and the world accepts the id.
        /// </summary>
        public static bool TryPlaceCustomTile(
            WorldGeneration world,
            Vector2Int position,
            string customTileId,
            HashSet<Vector2Int> dirtyChunks = null)
        {
            // Unknown ids fail without touching the world. Deferred writes are used only when the
            // caller passes a dirty-chunk set and the cell is not on the world's last row or
            // column.
            ushort? tileIndex = ResolveCuCoreCustomTileIndex(customTileId);
            if (!tileIndex.HasValue)
            {
                return false;
            }

            try
            {
                if (dirtyChunks != null && CanDeferBlock(world, position))
                {
                    if (!TileRegistry.SetBlockNoUpdate(world, position, tileIndex.Value))
                    {
                        return false;
                    }
                    // Chunk coordinates come from integer division of the cell by CHUNKSIZE, so
                    // all cells of one chunk share a single flush entry.
                    dirtyChunks.Add(new Vector2Int(position.x / WorldGeneration.CHUNKSIZE, position.y / WorldGeneration.CHUNKSIZE));
                    return true;
                }

                // The immediate path updates the world right away; any exception from the registry
                // is turned into false.
                return TileRegistry.SetBlock(world, position, tileIndex.Value);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes a block without a chunk refresh and records its chunk for FlushDirtyChunks; edge
        /// or out-of-range cells fall back to an immediate SetBlock.
        /// </summary>
        public static void SetBlockDeferred(
            WorldGeneration world,
            Vector2Int position,
            ushort block,
            HashSet<Vector2Int> dirtyChunks)
        {
            if (!CanDeferBlock(world, position))
            {
                world.SetBlock(position, block);
                return;
            }

            world.SetBlockNoUpdate(position, block);
            dirtyChunks.Add(new Vector2Int(
                position.x / WorldGeneration.CHUNKSIZE,
                position.y / WorldGeneration.CHUNKSIZE));
        }

        // Deferred updates are used only away from the world's last row and column.
        private static bool CanDeferBlock(WorldGeneration world, Vector2Int position)
        {
            // With a world width of 200, columns 0..198 can be deferred and column 199 cannot;
            // negative coordinates never can.
            return position.x >= 0
                && position.y >= 0
                && position.x < world.width - 1
                && position.y < world.height - 1;
        }

        /// <summary>
        /// Refreshes each recorded chunk once, yielding between chunks when the frame budget is
        /// spent.
        /// </summary>
        public static IEnumerator FlushDirtyChunks(WorldGeneration world, HashSet<Vector2Int> dirtyChunks)
        {
            if (world == null || dirtyChunks == null || dirtyChunks.Count == 0)
            {
                yield break;
            }

            // The set is copied and cleared before the refreshes, so the caller can reuse it for
            // the next batch.
            Vector2Int[] chunks = new Vector2Int[dirtyChunks.Count];
            dirtyChunks.CopyTo(chunks);
            dirtyChunks.Clear();

            for (int i = 0; i < chunks.Length; i++)
            {
                world.UpdateChunk(chunks[i]);
                if (PlacementFrameBudget.ShouldYield())
                {
                    yield return null;
                }
            }
        }

        /// <summary>
        /// Resolves a custom tile id to its TileRegistry index, caching both hits and misses under
        /// the trimmed id.
        /// </summary>
        private static ushort? ResolveCuCoreCustomTileIndex(string customTileId)
        {
            string normalized = NormalizeCustomTileId(customTileId);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return null;
            }

            if (CustomTileIndexCache.TryGetValue(normalized, out ushort? cached))
            {
                return cached;
            }

            ushort? resolved = null;
            if (TileRegistry.TryGetIndex(normalized, out ushort tileIndex))
            {
                resolved = tileIndex;
            }

            CustomTileIndexCache[normalized] = resolved;
            return resolved;
        }


        /// <summary>
        /// Spawns through CUCoreLib only for ids its building registry knows; any exception gives
        /// null so SpawnEntity moves on to the next route.
        /// </summary>
        private static GameObject TrySpawnEntityViaCuCoreLib(StructureEntityDef def, Vector2 pos)
        {
            if (def == null)
            {
                return null;
            }

            try
            {
                if (!BuildingEntityRegistry.IsRegistered(def.ItemID))
                {
                    return null;
                }

                GameObject spawned = BuildingEntityRegistry.Spawn(def.ItemID, pos, Quaternion.identity);
                MoreStructuresMpCompat.RegisterSpawnedObject(spawned);
                return spawned;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Decides whether a remote client should skip the entity: crystals, known items,
        /// registered CUCoreLib buildings, and prefabs carrying a BuildingEntity count; lookup
        /// exceptions simply move on to the next check.
        /// </summary>
        private static bool IsNetworkedEntityId(string itemId)
        {
            if (string.IsNullOrWhiteSpace(itemId))
            {
                return false;
            }
            if (IsCrystalEntityId(itemId))
            {
                return true;
            }

            try
            {
                if (Item.GetItem(itemId) != null)
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                if (BuildingEntityRegistry.IsRegistered(itemId))
                {
                    return true;
                }
            }
            catch
            {
            }

            // Otherwise only prefabs carrying a BuildingEntity count as networked.
            string resourceId = ResolveEntityResourceId(new StructureEntityDef { ItemID = itemId });
            GameObject prefab = GetCachedEntityPrefab(resourceId);
            if (prefab != null)
            {
                return prefab.GetComponent<BuildingEntity>() != null;
            }
            return false;
        }
        
        /// <summary>
        /// Matches vanilla rope placement geometry to keep the rope visibly attached.
        /// </summary>
        private static void SpawnClimbingRopeLikeVanilla(Vector2 ropeTop)
        {
            // Casts 25 units straight down against the Ground layer; without a hit, or with a hit
            // closer than 0.5 units, the rope is given the full 25 units.
            LayerMask groundMask = LayerMask.GetMask("Ground");
            RaycastHit2D floorHit = Physics2D.Linecast(ropeTop, ropeTop + Vector2.down * 25f, groundMask);
            Vector2 ropeBottom = floorHit ? floorHit.point : ropeTop + Vector2.down * 25f;
            if (Vector2.Distance(ropeTop, ropeBottom) < 0.5f)
            {
                ropeBottom = ropeTop + Vector2.down * 25f;
            }

            GameObject ropeObj = Utils.Create("climbingropeextended", ropeTop, 0f);
            if (ropeObj == null)
            {
                return;
            }

            Climbable climbable = ropeObj.GetComponentInChildren<Climbable>(true);
            if (climbable != null)
            {
                if (climbable.points == null)
                {
                    climbable.points = new List<Vector2>();
                }
                else
                {
                    climbable.points.Clear();
                }

                // Points run bottom then top, matching the two-point list built for a new
                // Climbable.
                climbable.points.Add(ropeBottom);
                climbable.points.Add(ropeTop);
                climbable.CalculateTotalLength();
            }
            else
            {
                climbable = ropeObj.AddComponent<Climbable>();
                climbable.points = new List<Vector2> { ropeBottom, ropeTop };
                climbable.CalculateTotalLength();
            }

            if (ropeObj.transform.childCount > 0)
            {
                Transform visual = ropeObj.transform.GetChild(0);
                if (visual != null)
                {
                    float ropeDistance = Vector2.Distance(ropeTop, ropeBottom);
                    // The first child is stretched in proportion to the rope length out of 25
                    // units: a floor 10 units down gives 0.4, never less than 0.1.
                    float visualScaleY = Mathf.Max(0.1f, ropeDistance / 25f);
                    visual.localScale = new Vector2(1f, visualScaleY);
                }
            }
        }

        /// <summary>
        /// Loads a Resources prefab through EntityPrefabCache; blank ids give null without a load.
        /// </summary>
        private static GameObject GetCachedEntityPrefab(string resourceId)
        {
            if (string.IsNullOrWhiteSpace(resourceId))
            {
                return null;
            }

            if (EntityPrefabCache.TryGetValue(resourceId, out GameObject cached))
            {
                return cached;
            }

            GameObject loaded = Resources.Load<GameObject>(resourceId);
            EntityPrefabCache[resourceId] = loaded;
            return loaded;
        }

        /// <summary>
        /// Tries each candidate id with Utils.Create in order and returns the first object created,
        /// registering it; an exception on one candidate moves on to the next.
        /// </summary>
        private static GameObject TrySpawnEntityViaCreate(StructureEntityDef def, Vector2 pos, string resourceId)
        {
            if (def == null)
            {
                return null;
            }

            string[] candidates = GetCreateCandidateIds(def.ItemID, resourceId);
            for (int i = 0; i < candidates.Length; i++)
            {
                string candidate = candidates[i];
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }

                try
                {
                    GameObject created = Utils.Create(candidate, pos, 0f);
                    if (created != null)
                    {
                        MoreStructuresMpCompat.RegisterSpawnedObject(created);
                        return created;
                    }
                }
                catch
                {
                    // Continue with the next candidate.
                }
            }

            return null;
        }

        /// <summary>
        /// Example: ("wallnote", "LoreNote") gives both ids in that order, ("pistol", "PISTOL")
        /// gives only "pistol", and two blank ids give an empty array.
        /// </summary>
        private static string[] GetCreateCandidateIds(string itemId, string resourceId)
        {
            string trimmedItemId = string.IsNullOrWhiteSpace(itemId) ? string.Empty : itemId.Trim();
            string trimmedResourceId = string.IsNullOrWhiteSpace(resourceId) ? string.Empty : resourceId.Trim();
            string cacheKey = trimmedItemId + "\n" + trimmedResourceId;

            if (CreateCandidateCache.TryGetValue(cacheKey, out string[] cached))
            {
                return cached;
            }

            if (string.IsNullOrWhiteSpace(trimmedItemId))
            {
                string[] resourceOnlyResult = string.IsNullOrWhiteSpace(trimmedResourceId)
                    ? new string[0]
                    : new[] { trimmedResourceId };
                CreateCandidateCache[cacheKey] = resourceOnlyResult;
                return resourceOnlyResult;
            }

            string[] result;
            if (string.IsNullOrWhiteSpace(trimmedResourceId) || string.Equals(trimmedItemId, trimmedResourceId, StringComparison.OrdinalIgnoreCase))
            {
                result = new[] { trimmedItemId };
            }
            else
            {
                result = new[] { trimmedItemId, trimmedResourceId };
            }

            CreateCandidateCache[cacheKey] = result;
            return result;
        }

        /// <summary>
        /// Reads conditionPercent and sets the item's condition, looking first on the root and then
        /// in children. "150" gives 1.5, while "0" or "-5" gives full condition 1.0.
        /// </summary>
        private static void TryApplyItemCondition(StructureEntityDef def, GameObject obj)
        {
            if (def?.CustomProperties == null || obj == null)
            {
                return;
            }

            if (!def.CustomProperties.TryGetValue(ConditionPercentKey, out string raw))
            {
                return;
            }

            if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float percent))
            {
                return;
            }

            Item item = null;
            if (!obj.TryGetComponent(out item))
            {
                item = obj.GetComponentInChildren<Item>(true);
            }
            if (item == null)
            {
                return;
            }

            float condition = percent <= 0f ? 1f : Mathf.Clamp(percent, 0f, 200f) * 0.01f;
            item.SetCondition(condition);
        }

        /// <summary>
        /// Only the three magazine ids with a Magazine ammo type are handled. Without ammoAmount
        /// the magazine is filled to maxRounds; an unparsable or negative value leaves its rounds
        /// untouched.
        /// </summary>
        private static void TryApplyAmmoAmount(StructureEntityDef def, GameObject obj)
        {
            if (def == null || obj == null)
            {
                return;
            }

            if (!string.Equals(def.ItemID, "smallmagazine", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(def.ItemID, "riflemagazine", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(def.ItemID, "boxof12gauge", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (!obj.TryGetComponent(out AmmoScript ammo) ||
                ammo.itemType != AmmoScript.AmmoItemType.Magazine)
            {
                return;
            }

            int rounds = ammo.maxRounds;
            if (def.CustomProperties != null &&
                def.CustomProperties.TryGetValue(AmmoAmountKey, out string raw))
            {
                if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out rounds) || rounds < 0)
                {
                    return;
                }
            }

            ammo.rounds = rounds;
        }

        /// <summary>
        /// Selects a plushie sprite by name (case-insensitive); a blank value or "random" leaves
        /// the prefab's own choice.
        /// </summary>
        private static void TryApplyPlushieVisual(StructureEntityDef def, GameObject obj)
        {
            if (def?.CustomProperties == null || obj == null)
            {
                return;
            }
            if (!string.Equals(def.ItemID, "plushie", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            if (!def.CustomProperties.TryGetValue(PlushieVisualKey, out string rawVisual))
            {
                return;
            }

            string normalizedVisual = rawVisual?.Trim();
            if (string.IsNullOrWhiteSpace(normalizedVisual) ||
                string.Equals(normalizedVisual, "random", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (!obj.TryGetComponent(out PlushScript plush) || plush.possibleSprites == null)
            {
                return;
            }

            int visualIndex = -1;
            for (int i = 0; i < plush.possibleSprites.Length; i++)
            {
                Sprite candidate = plush.possibleSprites[i];
                if (candidate != null && string.Equals(candidate.name, normalizedVisual, StringComparison.OrdinalIgnoreCase))
                {
                    visualIndex = i;
                    break;
                }
            }

            if (visualIndex < 0)
            {
                return;
            }

            // The index, the renderer's sprite and the sound are all set from the same matched
            // slot.
            plush.index = visualIndex;
            if (visualIndex < plush.possibleSprites.Length)
            {
                SpriteRenderer renderer = obj.GetComponent<SpriteRenderer>();
                if (renderer != null)
                {
                    renderer.sprite = plush.possibleSprites[visualIndex];
                }
            }

            TryApplyPlushieSound(plush, visualIndex);
        }

        /// <summary>
        /// Picks the sound at the same index as the chosen sprite through reflection; missing
        /// fields, a short array or any exception leave the sound unchanged.
        /// </summary>
        private static void TryApplyPlushieSound(PlushScript plush, int visualIndex)
        {
            try
            {
                FieldInfo possibleSoundsField = typeof(PlushScript).GetField(
                    "possibleSounds",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                FieldInfo selectedSoundField = typeof(PlushScript).GetField(
                    "selectedSound",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (possibleSoundsField == null || selectedSoundField == null)
                {
                    return;
                }

                Array possibleSounds = possibleSoundsField.GetValue(plush) as Array;
                if (possibleSounds == null)
                {
                    return;
                }
                if (visualIndex < 0 || visualIndex >= possibleSounds.Length)
                {
                    return;
                }

                object selectedSound = possibleSounds.GetValue(visualIndex);
                selectedSoundField.SetValue(plush, selectedSound);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Spawns the "open" ids in their used state: ResourceIdAliases loads the base prefab, and
        /// this sets its triggered flag and switches to its open sprite.
        /// </summary>
        private static void TryApplyUsedOpenVariant(StructureEntityDef def, GameObject obj)
        {
            if (def == null || obj == null)
            {
                return;
            }

            bool isColdPuffOpen =
                string.Equals(def.ItemID, "coldpuffopen", StringComparison.OrdinalIgnoreCase);
            bool isPusSackOpen =
                string.Equals(def.ItemID, "pussackopen", StringComparison.OrdinalIgnoreCase);
            if (!isColdPuffOpen && !isPusSackOpen)
            {
                return;
            }

            // coldpuffopen uses ColdPuffScript with "blown" and "openSprite"; pussackopen uses
            // PusSackScript with "broke" and "breakSprite".
            string scriptTypeName = isColdPuffOpen ? "ColdPuffScript" : "PusSackScript";
            Component scriptComponent = obj.GetComponent(scriptTypeName);
            if (scriptComponent == null)
            {
                return;
            }

            Type scriptType = scriptComponent.GetType();
            FieldInfo triggeredField = scriptType.GetField(
                isColdPuffOpen ? "blown" : "broke",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (triggeredField != null && triggeredField.FieldType == typeof(bool))
            {
                triggeredField.SetValue(scriptComponent, true);
            }

            FieldInfo openSpriteField = scriptType.GetField(
                isColdPuffOpen ? "openSprite" : "breakSprite",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (openSpriteField == null)
            {
                return;
            }

            Sprite openSprite = openSpriteField.GetValue(scriptComponent) as Sprite;
            if (openSprite == null)
            {
                return;
            }

            SpriteRenderer renderer;
            if (!obj.TryGetComponent(out renderer))
            {
                return;
            }

            renderer.sprite = openSprite;
        }

        /// <summary>
        /// Crops the wall-holes sprite to one named shape and re-centers the light that belongs to
        /// it; unknown or missing shapes fall back to "medium".
        /// </summary>
        private static void TryApplyWallHoleShape(StructureEntityDef def, GameObject obj)
        {
            if (def == null || obj == null)
            {
                return;
            }

            if (!string.Equals(def.ItemID, "wallholes", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            SpriteRenderer renderer;
            if (!obj.TryGetComponent(out renderer) || renderer.sprite == null)
            {
                return;
            }

            string rawShape = null;
            def.CustomProperties?.TryGetValue(WallHoleShapeKey, out rawShape);
            string normalized = rawShape?.Trim();
            if (string.IsNullOrEmpty(normalized) ||
                !WallHoleShapeRects.ContainsKey(normalized))
            {
                normalized = DefaultWallHoleShape;
            }

            Sprite original = renderer.sprite;
            Rect baseRect = original.rect;
            RectInt rect = WallHoleShapeRects[normalized];
            // A 2-pixel margin is kept around the shape and clamped to the sprite. For "medium"
            // (73, 364, 64, 65) the crop spans x 71..139 and 362..431 down from the top.
            float halo = 2f;
            float cropX = Mathf.Max(0f, rect.x - halo);
            float cropRight = Mathf.Min(baseRect.width, rect.x + rect.width + halo);
            float cropBottom = Mathf.Max(0f, rect.y - halo);
            float cropTop = Mathf.Min(baseRect.height, rect.y + rect.height + halo);
            // shapeOffset is where the shape's center sat relative to the old sprite center, in
            // world units; y is flipped because rect y counts down from the top.
            Vector3 shapeOffset = new Vector3(
                (cropX + cropRight) * 0.5f - baseRect.width * 0.5f,
                baseRect.height * 0.5f - (cropBottom + cropTop) * 0.5f,
                0f) / original.pixelsPerUnit;

            Sprite croppedSprite;
            // The cropped sprite is cut from the current sprite's texture the first time a shape
            // is used and shared afterwards.
            if (!WallHoleSpriteCache.TryGetValue(normalized, out croppedSprite) || croppedSprite == null)
            {
                Rect cropRect = new Rect(
                    baseRect.x + cropX,
                    baseRect.y + baseRect.height - cropTop,
                    cropRight - cropX,
                    cropTop - cropBottom);
                croppedSprite = Sprite.Create(
                    original.texture,
                    cropRect,
                    new Vector2(0.5f, 0.5f),
                    original.pixelsPerUnit);
                croppedSprite.name = "wallholes_" + normalized.ToLowerInvariant();
                WallHoleSpriteCache[normalized] = croppedSprite;
            }

            renderer.sprite = croppedSprite;

            // The Light2D child closest to the shape's old center, and within 4 units of it, is
            // kept; every other Light2D child is disabled and destroyed.
            Transform lightTransform = null;
            float nearestLightDistance = 4f;
            foreach (Transform child in obj.transform)
            {
                if (child.GetComponent("Light2D") == null)
                {
                    continue;
                }
                float distance = Vector2.Distance(child.localPosition, shapeOffset);
                if (distance < nearestLightDistance)
                {
                    nearestLightDistance = distance;
                    lightTransform = child;
                }
            }

            foreach (Transform child in obj.transform)
            {
                if (child == lightTransform || child.GetComponent("Light2D") == null)
                {
                    continue;
                }

                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }

            if (lightTransform != null)
            {
                // The cropped sprite is pivoted at its center, so the shape now sits at the
                // object's origin; moving the kept light by -shapeOffset keeps it on the shape.
                lightTransform.localPosition -= shapeOffset;
            }
        }

        /// <summary>
        /// With attachToBlock "true", looks along the object's down direction (reversed when its Y
        /// scale is negative) for the first solid block, probing from 0.5 to 2 units in 0.25 steps.
        /// </summary>
        private static bool TryGetAttachedBlock(StructureEntityDef def, GameObject obj, Vector2 pos, out Vector2Int block)
        {
            block = default;
            if (def?.CustomProperties == null || WorldGeneration.world == null)
            {
                return false;
            }

            string shouldAttach;
            if (!def.CustomProperties.TryGetValue(AttachToBlockKey, out shouldAttach) ||
                !string.Equals(shouldAttach?.Trim(), "true", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            Vector2 down = -(Vector2)obj.transform.up * Mathf.Sign(obj.transform.localScale.y);
            for (float distance = 0.5f; distance <= 2f; distance += 0.25f)
            {
                Vector2Int candidate = WorldGeneration.world.WorldToBlockPos(pos + down * distance);
                if (WorldGeneration.world.GetBlock(candidate) > 0)
                {
                    block = candidate;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Parses liquidType as a byte and accepts only 1..7; the override is attached to the
        /// GeyserScript's own object and applied there in a later LateUpdate.
        /// </summary>
        private static void TryApplyGeyserLiquidType(StructureEntityDef def, GameObject obj)
        {
            if (def?.CustomProperties == null || obj == null)
            {
                return;
            }

            string rawType;
            if (!def.CustomProperties.TryGetValue(GeyserLiquidTypeKey, out rawType))
            {
                return;
            }

            byte liquidType;
            if (!byte.TryParse(rawType?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out liquidType))
            {
                return;
            }

            if (liquidType < 1 || liquidType > 7)
            {
                return;
            }

            GeyserScript geyser = obj.GetComponentInChildren<GeyserScript>(true);
            if (geyser == null)
            {
                return;
            }

            geyser.gameObject.AddComponent<GeyserLiquidTypeOverride>().LiquidType = liquidType;
        }

        /// <summary>
        /// Writes the stored liquid type into the geyser's private field in its first LateUpdate
        /// and then removes itself.
        /// </summary>
        private sealed class GeyserLiquidTypeOverride : MonoBehaviour
        {
            private static readonly FieldInfo LiquidTypeField =
                typeof(GeyserScript).GetField("liquidType", BindingFlags.Instance | BindingFlags.NonPublic);
            public byte LiquidType;

            private void LateUpdate()
            {
                GeyserScript geyser;
                if (LiquidTypeField != null && TryGetComponent(out geyser))
                {
                    LiquidTypeField.SetValue(geyser, LiquidType);
                }
                UnityEngine.Object.Destroy(this);
            }
        }

        /// <summary>
        /// A health value that parses and is above 0 replaces the building's health; anything else
        /// keeps the prefab value.
        /// </summary>
        private static void TryApplyBuildingEntityHealth(StructureEntityDef def, BuildingEntity buildingEntity)
        {
            if (def?.CustomProperties == null || buildingEntity == null)
            {
                return;
            }

            string rawHealth;
            if (!def.CustomProperties.TryGetValue(HealthKey, out rawHealth))
            {
                return;
            }

            float health;
            if (!float.TryParse(rawHealth, NumberStyles.Float, CultureInfo.InvariantCulture, out health))
            {
                return;
            }

            if (health <= 0f)
            {
                return;
            }

            buildingEntity.health = health;
        }

        /// <summary>
        /// Only the value "true", trimmed and without regard to case, calls Backgroundify.
        /// </summary>
        private static void TryApplyBuildingEntityBackgroundify(StructureEntityDef def, BuildingEntity buildingEntity)
        {
            if (def?.CustomProperties == null || buildingEntity == null)
            {
                return;
            }

            string rawBackgroundify;
            if (!def.CustomProperties.TryGetValue(BackgroundifyKey, out rawBackgroundify))
            {
                return;
            }

            if (!string.Equals(rawBackgroundify?.Trim(), "true", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            buildingEntity.Backgroundify();
        }

        // Scales every "intensity" property or field under the object by Multiplier,
        // reapplied for a few frames after enable.
        private sealed class LifepodLightIntensityApplier : MonoBehaviour
        {
            public float Multiplier = 1f;
            /// <summary>
            /// Keyed by component instance id, holding the intensity seen the first time, so
            /// repeated applications always multiply that base: 1.2 at 0.5x stays 0.6 every frame
            /// instead of shrinking further.
            /// </summary>
            private readonly Dictionary<int, float> baseIntensityByComponent = new Dictionary<int, float>();
            /// <summary>
            /// Re-applies for 12 LateUpdates after each enable; OnEnable resets the count.
            /// </summary>
            private int lateApplyFramesRemaining = 12;

            private void OnEnable()
            {
                lateApplyFramesRemaining = 12;
                ApplyNow();
            }

            private void LateUpdate()
            {
                if (lateApplyFramesRemaining <= 0)
                {
                    return;
                }

                lateApplyFramesRemaining--;
                ApplyNow();
            }

            public void ApplyNow()
            {
                if (gameObject == null)
                {
                    return;
                }

                // A multiplier of 1 changes nothing, so the scan is skipped.
                if (Mathf.Approximately(Multiplier, 1f))
                {
                    return;
                }

                Component[] components = gameObject.GetComponentsInChildren<Component>(true);
                if (components == null || components.Length == 0)
                {
                    return;
                }

                for (int i = 0; i < components.Length; i++)
                {
                    ApplyToComponent(components[i]);
                }
            }

            private void ApplyToComponent(Component component)
            {
                if (component == null)
                {
                    return;
                }

                Type type = component.GetType();
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase;
                // IgnoreCase lets "Intensity" match too; a readable and writable float property is
                // used first, and a float field only when no such property exists.
                PropertyInfo intensityProperty = type.GetProperty(LifepodLightIntensityKey, flags);
                if (intensityProperty != null && intensityProperty.CanRead && intensityProperty.CanWrite && intensityProperty.PropertyType == typeof(float))
                {
                    object value = intensityProperty.GetValue(component, null);
                    if (value is float)
                    {
                        float current = (float)value;
                        int id = component.GetInstanceID();
                        float baseValue;
                        if (!baseIntensityByComponent.TryGetValue(id, out baseValue))
                        {
                            baseValue = current;
                            baseIntensityByComponent[id] = baseValue;
                        }
                        intensityProperty.SetValue(component, baseValue * Multiplier, null);
                    }
                    return;
                }

                FieldInfo intensityField = type.GetField(LifepodLightIntensityKey, flags);
                if (intensityField != null && intensityField.FieldType == typeof(float))
                {
                    object value = intensityField.GetValue(component);
                    if (value is float)
                    {
                        float current = (float)value;
                        int id = component.GetInstanceID();
                        float baseValue;
                        if (!baseIntensityByComponent.TryGetValue(id, out baseValue))
                        {
                            baseValue = current;
                            baseIntensityByComponent[id] = baseValue;
                        }
                        intensityField.SetValue(component, baseValue * Multiplier);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the lifepod light's intensity percent, clamps it and hands the multiplier to an
        /// applier, reusing one already on the object.
        /// </summary>
        private static void TryApplyLifepodLightIntensity(StructureEntityDef def, GameObject obj)
        {
            if (def?.CustomProperties == null || obj == null)
            {
                return;
            }

            if (!string.Equals(def.ItemID, "lifepodlight", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(def.ItemID, "LifePodLight", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (!def.CustomProperties.TryGetValue(LifepodLightIntensityKey, out string raw) ||
                string.IsNullOrWhiteSpace(raw))
            {
                return;
            }

            float percent;
            // A trailing percent sign is allowed: " 75 % " parses as 75, giving a 0.75 multiplier.
            string normalized = raw.Trim().TrimEnd('%').Trim();
            if (!float.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out percent))
            {
                return;
            }

            float multiplier = Mathf.Clamp(percent, LifepodLightIntensityMinPercent, LifepodLightIntensityMaxPercent) * 0.01f;
            LifepodLightIntensityApplier applier = obj.GetComponent<LifepodLightIntensityApplier>();
            if (applier == null)
            {
                applier = obj.AddComponent<LifepodLightIntensityApplier>();
            }
            applier.Multiplier = multiplier;
            applier.ApplyNow();
        }

        /// <summary>
        /// Recolors the lifepod light's Light2D components and its sprites whose names contain
        /// "mask", but only when all three lightColor channels are valid 0..255 values.
        /// </summary>
        private static void TryApplyLifepodLightColor(StructureEntityDef def, GameObject obj)
        {
            if (def?.CustomProperties == null || obj == null)
            {
                return;
            }
            if (!string.Equals(def.ItemID, "lifepodlight", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            Dictionary<string, string> cp = def.CustomProperties;
            cp.TryGetValue("lightColorR", out string rawR);
            cp.TryGetValue("lightColorG", out string rawG);
            cp.TryGetValue("lightColorB", out string rawB);
            byte r, g, b;
            if (!TryParseCrystalColorChannel(rawR, out r) ||
                !TryParseCrystalColorChannel(rawG, out g) ||
                !TryParseCrystalColorChannel(rawB, out b))
            {
                return;
            }

            Color color = new Color32(r, g, b, 255);

            // Light2D components are found by type name, and their color is set through
            // reflection.
            Component[] lightComponents = obj.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < lightComponents.Length; i++)
            {
                Component component = lightComponents[i];
                if (component == null || component.GetType().Name != "Light2D")
                {
                    continue;
                }

                PropertyInfo colorProperty = component.GetType().GetProperty(
                    "color",
                    BindingFlags.Instance | BindingFlags.Public);
                if (colorProperty != null && colorProperty.CanWrite && colorProperty.PropertyType == typeof(Color))
                {
                    colorProperty.SetValue(component, color, null);
                }
            }

            SpriteRenderer[] renderers = obj.GetComponentsInChildren<SpriteRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                SpriteRenderer sr = renderers[i];
                if (sr == null || sr.gameObject.name.IndexOf("mask", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                // Mask sprites keep their own alpha and take only the new RGB.
                sr.color = new Color(color.r, color.g, color.b, sr.color.a);
            }
        }

        /// <summary>
        /// Multiplies every float "intensity" under the root once per call, with no stored base, so
        /// two calls with 0.5 leave a quarter of the original.
        /// </summary>
        private static void ScaleIntensityOnComponents(GameObject root, float multiplier)
        {
            if (root == null || Mathf.Approximately(multiplier, 1f))
            {
                return;
            }

            Component[] components = root.GetComponentsInChildren<Component>(true);
            if (components == null || components.Length == 0)
            {
                return;
            }

            for (int i = 0; i < components.Length; i++)
            {
                Component component = components[i];
                if (component == null)
                {
                    continue;
                }

                Type type = component.GetType();

                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase;
                PropertyInfo intensityProperty = type.GetProperty(LifepodLightIntensityKey, flags);
                if (intensityProperty != null && intensityProperty.CanRead && intensityProperty.CanWrite && intensityProperty.PropertyType == typeof(float))
                {
                    object value = intensityProperty.GetValue(component, null);
                    if (value is float)
                    {
                        float original = (float)value;
                        intensityProperty.SetValue(component, original * multiplier, null);
                    }
                    continue;
                }

                FieldInfo intensityField = type.GetField(LifepodLightIntensityKey, flags);
                if (intensityField == null || intensityField.FieldType != typeof(float))
                {
                    continue;
                }

                object fieldValue = intensityField.GetValue(component);
                if (fieldValue is float)
                {
                    float original = (float)fieldValue;
                    intensityField.SetValue(component, original * multiplier);
                }
            }
        }

        /// <summary>
        /// Fills a WaterContainerItem from liquidFillRows JSON; rows roll in order until the
        /// container has no space left.
        /// </summary>
        private static void TryApplyLiquidFillRows(StructureEntityDef def, GameObject containerObject)
        {
            if (def?.CustomProperties == null || containerObject == null)
            {
                return;
            }

            if (!def.CustomProperties.TryGetValue(LiquidFillRowsKey, out string rowsJson) ||
                string.IsNullOrWhiteSpace(rowsJson))
            {
                return;
            }

            WaterContainerItem waterContainer;
            if (!containerObject.TryGetComponent(out waterContainer))
            {
                return;
            }

            List<LiquidFillRowDef> rows;
            if (!TryDeserializeJson(rowsJson, out rows))
            {
                return;
            }

            // Draining happens only after the JSON parses, so malformed JSON keeps the prefab's
            // liquid while "[]" leaves the container empty.
            waterContainer.DrainAll();
            if (rows == null || rows.Count == 0)
            {
                return;
            }

            for (int i = 0; i < rows.Count; i++)
            {
                LiquidFillRowDef row = rows[i];
                if (row == null || string.IsNullOrWhiteSpace(row.liquidId))
                {
                    continue;
                }

                float chance = Mathf.Clamp(row.chancePercent, 0f, 100f) * 0.01f;
                if (SeededRandom.Value > chance)
                {
                    continue;
                }

                float availableMl = Mathf.Max(0f, row.maxMl);
                if (availableMl <= 0f)
                {
                    continue;
                }

                // Liquid ids are trimmed and lowercased and must exist in Liquids; unknown ids are
                // skipped.
                string liquidId = row.liquidId.Trim().ToLowerInvariant();
                if (!Liquids.LiquidExists(liquidId))
                {
                    continue;
                }

                waterContainer.AddLiquid(liquidId, availableMl);
                if (waterContainer.SpaceLeft <= 0f)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Every ordinary Container with a positive maxWeight is emptied, even without fill rows;
        /// containerFillRows then adds items in row order within the weight limits.
        /// </summary>
        private static void TryApplyContainerFillRows(StructureEntityDef def, GameObject containerObject, Vector2 spawnPos)
        {
            if (containerObject == null)
            {
                return;
            }

            Container container;
            if (!containerObject.TryGetComponent(out container))
            {
                return;
            }

            // Liquid containers are handled by WaterContainerItem.
            WaterContainerItem waterContainer;
            // Liquid containers are handled by TryApplyLiquidFillRows and keep their item
            // contents.
            if (containerObject.TryGetComponent(out waterContainer))
            {
                return;
            }

            if (container.maxWeight <= 0f)
            {
                return;
            }

            ClearContainerContents(container);
            if (def?.CustomProperties == null)
            {
                return;
            }

            string rowsJson;
            if (!def.CustomProperties.TryGetValue(ContainerFillRowsKey, out rowsJson) ||
                string.IsNullOrWhiteSpace(rowsJson))
            {
                return;
            }

            List<ContainerFillRowDef> rows;
            if (!TryDeserializeJson(rowsJson, out rows))
            {
                return;
            }

            if (rows == null || rows.Count == 0)
            {
                return;
            }

            float currentWeight = container.GetHoldingWeight();
            for (int i = 0; i < rows.Count; i++)
            {
                ContainerFillRowDef row = rows[i];
                if (row == null || string.IsNullOrWhiteSpace(row.itemId))
                {
                    continue;
                }

                float chance = Mathf.Clamp(row.chancePercent, 0f, 100f) * 0.01f;
                if (SeededRandom.Value > chance)
                {
                    continue;
                }

                // Once the tracked weight reaches maxWeight, the remaining rows are not rolled.
                if (currentWeight >= container.maxWeight)
                {
                    break;
                }

                string normalizedItemId = CanonicalizeItemId(row.itemId);
                if (string.IsNullOrWhiteSpace(normalizedItemId))
                {
                    continue;
                }

                // Condition uses the same rule as TryApplyItemCondition: 0 or less is full,
                // otherwise percent times 0.01 with a 2.0 cap.
                float condition = row.conditionPercent <= 0f
                    ? 1f
                    : Mathf.Clamp(row.conditionPercent, 0f, 200f) * 0.01f;
                // This pre-check skips creating an object that cannot fit; the real weight is
                // checked again after creation.
                float itemWeight;
                // When the weight is known, reject items over the per-item limit
                // or over the container's remaining load.
                if (TryGetItemWeight(normalizedItemId, condition, out itemWeight) &&
                    (itemWeight > container.maxWeightPerItem || currentWeight + itemWeight > container.maxWeight))
                {
                    continue;
                }

                GameObject itemObj = Utils.Create(normalizedItemId, spawnPos, 0f);
                if (itemObj == null)
                {
                    continue;
                }

                Item item;
                if (!itemObj.TryGetComponent(out item))
                {
                    UnityEngine.Object.Destroy(itemObj);
                    continue;
                }

                item.SetCondition(condition);

                AmmoScript ammo;
                // Magazines placed in containers are always filled to maxRounds.
                if (itemObj.TryGetComponent(out ammo) && ammo.itemType == AmmoScript.AmmoItemType.Magazine)
                {
                    ammo.rounds = ammo.maxRounds;
                }

                // Uses the created item's actual totalWeight and the container's own CanHoldItem;
                // rejected items are destroyed.
                float postRollWeight = item.totalWeight;
                if (postRollWeight > container.maxWeightPerItem || currentWeight + postRollWeight > container.maxWeight || !container.CanHoldItem(item))
                {
                    UnityEngine.Object.Destroy(item.gameObject);
                    continue;
                }

                container.LoadItem(item);

                // When the item ended up parented to the container its weight is added; otherwise
                // the weight is recounted from the container.
                if (item != null && item.transform.parent == container.transform)
                {
                    currentWeight += postRollWeight;
                    continue;
                }

                currentWeight = container.GetHoldingWeight();
            }
        }

        /// <summary>
        /// Destroys the Item children directly under the container; nested objects and non-item
        /// children stay.
        /// </summary>
        private static void ClearContainerContents(Container container)
        {
            if (container == null)
            {
                return;
            }

            // Children are collected first and destroyed afterwards so the transform isn't changed
            // while it is being enumerated.
            List<GameObject> childrenToDestroy = new List<GameObject>();
            foreach (Transform child in container.transform)
            {
                if (child == null)
                {
                    continue;
                }

                Item itemInChild;
                if (child.TryGetComponent(out itemInChild))
                {
                    childrenToDestroy.Add(child.gameObject);
                }
            }

            for (int i = 0; i < childrenToDestroy.Count; i++)
            {
                UnityEngine.Object.Destroy(childrenToDestroy[i]);
            }
        }

        /// <summary>
        /// Replaces a supported lootbox's drop table with items rolled now, at spawn time, so its
        /// drops are fixed when the structure is placed.
        /// </summary>
        private static void TryApplyLootboxDropRows(StructureEntityDef def, GameObject entityObject)
        {
            if (def?.CustomProperties == null || entityObject == null)
            {
                return;
            }

            string lootboxObjectId = CanonicalizeLootboxObjectId(def.ItemID);
            if (string.IsNullOrWhiteSpace(lootboxObjectId) || !SupportedLootboxIds.Contains(lootboxObjectId))
            {
                return;
            }

            string rowsJson;
            if (!def.CustomProperties.TryGetValue(LootboxDropRowsKey, out rowsJson) || string.IsNullOrWhiteSpace(rowsJson))
            {
                return;
            }

            BuildingEntity building;
            if (!entityObject.TryGetComponent(out building))
            {
                return;
            }

            List<LootboxDropRowDef> rows;
            if (!TryDeserializeJson(rowsJson, out rows) || rows == null || rows.Count == 0)
            {
                return;
            }

            // If every row was blank the building keeps its original drop table; otherwise it is
            // replaced even if no row passed its roll.
            bool sawAnyEntry = false;
            List<ItemDrop> alwaysDrop = new List<ItemDrop>();
            for (int i = 0; i < rows.Count; i++)
            {
                LootboxDropRowDef row = rows[i];
                if (row == null || string.IsNullOrWhiteSpace(row.name))
                {
                    continue;
                }

                sawAnyEntry = true;
                float chance = Mathf.Clamp(row.chancePercent, 0f, 100f) * 0.01f;
                if (SeededRandom.Value > chance)
                {
                    continue;
                }

                string dropItemId;
                if (!TryResolveLootboxDropItemId(row.name, out dropItemId))
                {
                    continue;
                }

                // Each passing row becomes a certain drop at full condition. Example: rows "A" at
                // 50% and "Category:all" at 100% give a random item, plus A half the time.
                alwaysDrop.Add(new ItemDrop
                {
                    id = dropItemId,
                    chance = 1f,
                    conditionMin = 1f,
                    conditionMax = 1f
                });
            }

            if (!sawAnyEntry)
            {
                return;
            }

            // Random drops, guaranteed counts and category drops are cleared so only the rolled
            // items remain.
            building.itemsDropOnDestroy = EmptyItemDropArray;
            building.guaranteedDropAmount = 0;
            building.itemCategoriesToAdd = EmptyStringArray;
            building.alwaysDrop = alwaysDrop.ToArray();
        }

        /// <summary>
        /// Maps a row name to a real item id: "Category:" names draw from the loot pool, and any
        /// other name is aliased and checked against Item.GetItem.
        /// </summary>
        private static bool TryResolveLootboxDropItemId(string rawName, out string resolvedItemId)
        {
            resolvedItemId = null;

            if (string.IsNullOrWhiteSpace(rawName))
            {
                return false;
            }

            string normalized = rawName.Trim();
            if (normalized.StartsWith(CategoryPrefix, StringComparison.OrdinalIgnoreCase))
            {
                string category = normalized.Substring(CategoryPrefix.Length).Trim().ToLowerInvariant();
                if (string.IsNullOrWhiteSpace(category))
                {
                    return false;
                }

                if (string.Equals(category, "all", StringComparison.OrdinalIgnoreCase))
                {
                    return TryGetRandomItemFromAnyLootCategory(out resolvedItemId);
                }

                return TryGetRandomItemFromLootCategory(category, out resolvedItemId);
            }

            if (string.Equals(normalized, "blueprint", StringComparison.OrdinalIgnoreCase))
            {
                return TryValidateDropItemId("blueprint", out resolvedItemId);
            }

            return TryValidateDropItemId(normalized, out resolvedItemId);
        }

        /// <summary>
        /// Picks a uniform random entry from one category (its key lowercased) and validates it;
        /// missing or empty categories fail.
        /// </summary>
        private static bool TryGetRandomItemFromLootCategory(string category, out string itemId)
        {
            itemId = null;
            if (string.IsNullOrWhiteSpace(category))
            {
                return false;
            }

            if (!TryEnsureLootPoolInitialized())
            {
                return false;
            }

            List<string> itemList;
            if (!ItemLootPool.pool.TryGetValue(category, out itemList) || itemList == null || itemList.Count == 0)
            {
                return false;
            }

            int index = SeededRandom.Range(0, itemList.Count);
            return TryValidateDropItemId(itemList[index], out itemId);
        }

        /// <summary>
        /// Draws uniformly from the cached union of all categories, so an item listed in several
        /// categories is no more likely than one listed once.
        /// </summary>
        private static bool TryGetRandomItemFromAnyLootCategory(out string itemId)
        {
            itemId = null;
            if (!TryEnsureLootPoolInitialized())
            {
                return false;
            }

            if (CachedAllLootCategoryItemIds == null)
            {
                HashSet<string> deduped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, List<string>> pair in ItemLootPool.pool)
                {
                    if (pair.Value == null)
                    {
                        continue;
                    }

                    if (string.Equals(pair.Key, "unobtainable", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    for (int i = 0; i < pair.Value.Count; i++)
                    {
                        string candidate = pair.Value[i];
                        if (!string.IsNullOrWhiteSpace(candidate))
                        {
                            deduped.Add(candidate);
                        }
                    }
                }

                CachedAllLootCategoryItemIds = new List<string>(deduped);
            }

            if (CachedAllLootCategoryItemIds.Count == 0)
            {
                return false;
            }

            int index = SeededRandom.Range(0, CachedAllLootCategoryItemIds.Count);
            return TryValidateDropItemId(CachedAllLootCategoryItemIds[index], out itemId);
        }

        /// <summary>
        /// Initializes ItemLootPool only when it is missing or empty; an exception or a still-empty
        /// pool gives false.
        /// </summary>
        private static bool TryEnsureLootPoolInitialized()
        {
            if (ItemLootPool.pool != null && ItemLootPool.pool.Count > 0)
            {
                return true;
            }

            try
            {
                ItemLootPool.InitializePool();
                return ItemLootPool.pool != null && ItemLootPool.pool.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Trims and aliases the id and accepts it only when Item.GetItem returns info; the aliased
        /// id is what is returned.
        /// </summary>
        private static bool TryValidateDropItemId(string itemId, out string normalizedItemId)
        {
            normalizedItemId = null;
            if (string.IsNullOrWhiteSpace(itemId))
            {
                return false;
            }

            string candidate = CanonicalizeItemId(itemId);
            if (string.IsNullOrWhiteSpace(candidate))
            {
                return false;
            }

            ItemInfo itemInfo;
            try
            {
                itemInfo = Item.GetItem(candidate);
            }
            catch
            {
                return false;
            }

            if (itemInfo == null)
            {
                return false;
            }

            normalizedItemId = candidate;
            return true;
        }

        /// <summary>
        /// Parses a JSON string with DataContractJsonSerializer; blank input, a parse exception or
        /// a null result (for example the text "null") all give false.
        /// </summary>
        private static bool TryDeserializeJson<T>(string json, out T value) where T : class
        {
            value = null;
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            try
            {
                DataContractJsonSerializerSettings settings = new DataContractJsonSerializerSettings
                {
                    UseSimpleDictionaryFormat = true
                };
                var serializer = new DataContractJsonSerializer(typeof(T), settings);
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    value = serializer.ReadObject(stream) as T;
                }
                return value != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Items whose weight scales with condition interpolate between 0.1 and their weight;
        /// Mathf.Lerp clamps the condition, so 0.5 with weight 2 gives 1.05 and 1.5 gives 2.
        /// </summary>
        private static bool TryGetItemWeight(string itemId, float condition, out float weight)
        {
            weight = 0f;
            if (string.IsNullOrWhiteSpace(itemId))
            {
                return false;
            }

            string normalized = CanonicalizeItemId(itemId);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            ItemInfo itemInfo;
            try
            {
                itemInfo = Item.GetItem(normalized);
            }
            catch
            {
                return false;
            }

            if (itemInfo == null)
            {
                return false;
            }

            if (!itemInfo.scaleWeightWithCondition)
            {
                weight = itemInfo.weight;
                return true;
            }

            weight = Mathf.Lerp(0.1f, itemInfo.weight, condition);
            return true;
        }

        /// <summary>
        /// Chooses the Resources path for an entity: alias table, then lootbox canonical id, then
        /// corpse Visual, then corpse sprite hints; any other id is returned unchanged.
        /// </summary>
        private static string ResolveEntityResourceId(StructureEntityDef def)
        {
            string objectId = def?.ItemID;
            if (string.IsNullOrWhiteSpace(objectId))
            {
                return objectId;
            }

            string normalizedObjectId = objectId.Trim();
            if (ResourceIdAliases.TryGetValue(normalizedObjectId, out var mappedResourceId))
            {
                return mappedResourceId;
            }

            // Returned only when canonicalizing changed something beyond case: "foodcrate" becomes
            // "foodbox", and " medcrate" becomes its trimmed form.
            string canonicalLootboxObjectId = CanonicalizeLootboxObjectId(objectId);
            if (!string.IsNullOrWhiteSpace(canonicalLootboxObjectId) &&
                !string.Equals(canonicalLootboxObjectId, objectId, StringComparison.OrdinalIgnoreCase))
            {
                return canonicalLootboxObjectId;
            }

            // A Visual property for a corpse is resolved here and takes precedence over the sprite
            // hints below, including "random", which yields plain "corpse".
            string mappedCorpseResourceId = ResolveCorpseVisualResourceId(def, objectId);
            if (!string.IsNullOrWhiteSpace(mappedCorpseResourceId))
            {
                return mappedCorpseResourceId;
            }

            if (!string.Equals(objectId, "corpse", StringComparison.OrdinalIgnoreCase))
            {
                return objectId;
            }

            // Backward-compatible path for legacy entity ids:
            // raw "corpse" should remain the default fallback asset.
            // Some levels may carry explicit corpse sprite hints; use those
            // only when present and valid to avoid breaking existing levels
            // that expect the original "corpse" alias behavior.
            int corpseSprite = 0;
            if (def.CustomProperties != null &&
                (def.CustomProperties.TryGetValue("corpseSprite", out string corpseSpriteRaw) ||
                 def.CustomProperties.TryGetValue("sprite", out corpseSpriteRaw) ||
                 def.CustomProperties.TryGetValue("spriteId", out corpseSpriteRaw)) &&
                int.TryParse(corpseSpriteRaw, out int parsedCorpseSprite))
            {
                // The first hint present among corpseSprite, sprite and spriteId is parsed and
                // clamped to 0..8: "12" gives corpse8, and "-3" or 0 gives plain "corpse".
                corpseSprite = Mathf.Clamp(parsedCorpseSprite, 0, 8);
            }

            if (corpseSprite <= 0)
            {
                return "corpse";
            }

            return $"corpse{corpseSprite}";
        }

        /// <summary>
        /// Maps a Visual value to a corpse or animal corpse resource; null means no match and
        /// leaves the caller to try its other rules.
        /// </summary>
        private static string ResolveCorpseVisualResourceId(StructureEntityDef def, string baseResourceId)
        {
            if (def?.CustomProperties == null || string.IsNullOrWhiteSpace(baseResourceId))
            {
                return null;
            }

            if (!def.CustomProperties.TryGetValue(VisualKey, out string rawVisual))
            {
                return null;
            }

            string normalizedBase = baseResourceId.Trim().ToLowerInvariant();
            string normalizedVisual = rawVisual?.Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(normalizedVisual) ||
                string.Equals(normalizedVisual, "random", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(normalizedBase, "corpse", StringComparison.OrdinalIgnoreCase))
                {
                    return "corpse";
                }
                if (string.Equals(normalizedBase, "animalcorpse", StringComparison.OrdinalIgnoreCase))
                {
                    return "animalcorpse";
                }
                return null;
            }

            if (string.Equals(normalizedBase, "corpse", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(normalizedVisual, "corpse", StringComparison.OrdinalIgnoreCase))
                {
                    return "corpse";
                }
                // Only corpse1..corpse8 are accepted: "Corpse3" gives "corpse3", while "corpse9"
                // returns null.
                if (normalizedVisual.StartsWith("corpse", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(normalizedVisual.Substring("corpse".Length), out int corpseSpriteIndex) &&
                    corpseSpriteIndex >= 1 &&
                    corpseSpriteIndex <= 8)
                {
                    return $"corpse{corpseSpriteIndex}";
                }
            }

            if (string.Equals(normalizedBase, "animalcorpse", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(normalizedVisual, "animalcorpse", StringComparison.OrdinalIgnoreCase))
                {
                    return "animalcorpse";
                }
                if (string.Equals(normalizedVisual, "animalcorpse2", StringComparison.OrdinalIgnoreCase))
                {
                    return "animalcorpse2";
                }
            }

            return null;
        }

        /// <summary>
        /// Trims and lowercases, renaming "foodcrate" to "foodbox"; blank input comes back as
        /// given.
        /// </summary>
        private static string CanonicalizeLootboxObjectId(string rawId)
        {
            if (string.IsNullOrWhiteSpace(rawId))
            {
                return rawId;
            }

            string normalized = rawId.Trim().ToLowerInvariant();
            if (string.Equals(normalized, "foodcrate", StringComparison.OrdinalIgnoreCase))
            {
                return "foodbox";
            }
            return normalized;
        }

        private static string CanonicalizeItemId(string rawId)
        {
            if (string.IsNullOrWhiteSpace(rawId))
            {
                return null;
            }

            string trimmed = rawId.Trim();
            string mapped;
            return ItemIdAliases.TryGetValue(trimmed, out mapped) ? mapped : trimmed;
        }

        /// <summary>
        /// Entity aliases first, then item aliases: "mushplant" becomes "hydreed" and "mushball"
        /// becomes "aquapple".
        /// </summary>
        private static string CanonicalizeStructureEntityId(string rawId)
        {
            if (string.IsNullOrWhiteSpace(rawId))
            {
                return null;
            }

            string trimmed = rawId.Trim();
            string mapped;
            return EntityIdAliases.TryGetValue(trimmed, out mapped)
                ? mapped
                : CanonicalizeItemId(trimmed);
        }

        /// <summary>
        /// Takes the first comma-separated piece that isn't blank, trimmed, and canonicalizes it: "
        /// , Mushball , rock" gives "aquapple", and ",,  " gives null.
        /// </summary>
        private static string NormalizeEntityId(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            int index = 0;
            while (index < raw.Length)
            {
                int delimiterIndex = raw.IndexOf(',', index);
                int segmentEnd = delimiterIndex >= 0 ? delimiterIndex : raw.Length;

                int start = index;
                while (start < segmentEnd && char.IsWhiteSpace(raw[start]))
                {
                    start++;
                }

                int end = segmentEnd - 1;
                while (end >= start && char.IsWhiteSpace(raw[end]))
                {
                    end--;
                }

                if (end >= start)
                {
                    string normalized = raw.Substring(start, end - start + 1);
                    return CanonicalizeStructureEntityId(normalized);
                }

                if (delimiterIndex < 0)
                {
                    break;
                }

                index = delimiterIndex + 1;
            }

            return null;
        }
    }
}
