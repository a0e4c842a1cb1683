/*
 * Loads definitions of background decor objects into a case-insensitive registry and provides
 * small Unity components that spawned objects carry. Reload clears the registry, applies the
 * built-in table, then overlays entries from a JSON file under the structures root. An entry whose
 * normalized id matches an earlier one replaces it. The JSON is parsed first as an object with an
 * "objects" array, then as a bare array. Until Reload runs, the registry is empty and every lookup
 * fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using BepInEx;
using CUCoreLib;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace Custom_Structures
{
    internal sealed class BackgroundObjectIdentity : MonoBehaviour
    {
        public string Id;
    }

    /// <summary>
    /// Per-object interaction settings; the once-only state lives on this component instance, so
    /// each placed object tracks its own use.
    /// </summary>
    internal sealed class BackgroundInteractionBinding : MonoBehaviour
    {
        public string ObjectId;
        public string SignalId;
        public string TooltipName;
        public string TooltipDesc;
        public bool ActivateOnce;

        public string ToggleString = "Use";
        public float RangeMultiplier = 1f;

        /// <summary>
        /// Whitespace-only signal ids count as absent, the same as null.
        /// </summary>
        public bool HasSignalId => !string.IsNullOrWhiteSpace(SignalId);
        public bool IsActivatedOnce { get; private set; }

        /// <summary>
        /// Falls back from TooltipName to a capitalized ObjectId, then to "Object" when both are
        /// blank.
        /// </summary>
        public string ResolvedTooltipName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(TooltipName))
                {
                    return TooltipName;
                }

                if (string.IsNullOrWhiteSpace(ObjectId))
                {
                    return "Object";
                }

                // Only the first character changes, so "holidaytree" becomes "Holidaytree", not
                // "Holiday Tree".
                return char.ToUpperInvariant(ObjectId[0]) + ObjectId.Substring(1);
            }
        }

        /// <summary>
        /// Returns false only after MarkUsed has run on a binding with ActivateOnce set; repeatable
        /// bindings always return true.
        /// </summary>
        public bool CanUse()
        {
            return !ActivateOnce || !IsActivatedOnce;
        }

        public void MarkUsed()
        {
            // Without ActivateOnce the flag is never set, so repeatable objects never lock.
            if (ActivateOnce)
            {
                IsActivatedOnce = true;
            }
        }
    }

    /// <summary>
    /// Copies a name and description onto the BuildingEntity on the same GameObject once, then
    /// removes itself.
    /// </summary>
    internal sealed class BackgroundBuildingNameOverride : MonoBehaviour
    {
        public string FullName;
        public string Description;

        private bool applied = false;

        /// <summary>
        /// Runs in LateUpdate and retries every frame until a BuildingEntity is present, so it
        /// still works if that component is added after this one.
        /// </summary>
        private void LateUpdate()
        {
            if (applied)
            {
                return;
            }

            BuildingEntity building = GetComponent<BuildingEntity>();
            if (building == null)
            {
                return;
            }

            // A blank FullName keeps the existing name, but an empty Description still overwrites
            // because only null is skipped.
            if (!string.IsNullOrWhiteSpace(FullName))
            {
                building.fullName = FullName;
            }

            if (Description != null)
            {
                building.description = Description;
            }

            applied = true;
            // Destroys only this component, not the GameObject.
            Destroy(this);
        }
    }

    /// <summary>
    /// Destroys the whole GameObject once the building's health is zero or below.
    /// </summary>
    internal sealed class PodButtonDestroyOnZeroHealth : MonoBehaviour
    {
        private BuildingEntity building;

        /// <summary>
        /// The BuildingEntity is looked up once; if none exists at Awake, Update returns early for
        /// the rest of this component's life.
        /// </summary>
        private void Awake()
        {
            this.building = GetComponent<BuildingEntity>();
        }

        private void Update()
        {
            if (this.building == null)
            {
                return;
            }

            if (this.building.health > 0f)
            {
                return;
            }

            Destroy(this.gameObject);
        }
    }

    /// <summary>
    /// Wrapped registry form: {"objects": [ ... ]}.
    /// </summary>
    [DataContract]
    internal sealed class BackgroundObjectRegistryFile
    {
        [DataMember(Name = "objects")]
        public List<BackgroundObjectRegistryEntryDto> Objects { get; set; }
    }

    /// <summary>
    /// Raw JSON entry; missing numbers arrive as 0 and missing objects as null, and TryApplyEntry
    /// turns these into defaults.
    /// </summary>
    [DataContract]
    internal sealed class BackgroundObjectRegistryEntryDto
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "spritePath")]
        public string SpritePath { get; set; }

        [DataMember(Name = "pivot")]
        public BackgroundObjectPivotDto Pivot { get; set; }

        [DataMember(Name = "pixelsPerUnit")]
        public float PixelsPerUnit { get; set; }

        [DataMember(Name = "sortingOrder")]
        public int SortingOrder { get; set; }

        [DataMember(Name = "sortingLayer")]
        public string SortingLayer { get; set; }

        [DataMember(Name = "collisionMaskPath")]
        public string CollisionMaskPath { get; set; }

        [DataMember(Name = "trigger")]
        public BackgroundObjectTriggerDto Trigger { get; set; }

        [DataMember(Name = "collider")]
        public BackgroundObjectColliderDto Collider { get; set; }
    }

    [DataContract]
    internal sealed class BackgroundObjectPivotDto
    {
        [DataMember(Name = "x")]
        public float X { get; set; }

        [DataMember(Name = "y")]
        public float Y { get; set; }
    }

    [DataContract]
    internal sealed class BackgroundObjectTriggerDto
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "activateOnce")]
        public bool ActivateOnce { get; set; }

        [DataMember(Name = "addUsable")]
        public bool AddUsable { get; set; } = true;

        /// <summary>
        /// DataContractJsonSerializer does not run constructors or field initializers, so this
        /// callback is what makes a missing "addUsable" default to true.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            AddUsable = true;
        }
    }

    /// <summary>
    /// Passed through to the definition unchanged; TryApplyEntry does no validation on it.
    /// </summary>
    [DataContract]
    internal sealed class BackgroundObjectColliderDto
    {
        [DataMember(Name = "minRegionArea")]
        public int MinRegionArea { get; set; }

        [DataMember(Name = "mergePasses")]
        public int MergePasses { get; set; }
    }

    /// <summary>
    /// Validated, normalized form of a registry entry; the defaults here apply to instances built
    /// without an initializer.
    /// </summary>
    internal sealed class BackgroundObjectDefinition
    {
        public string Id;
        public string SpritePath;
        public float PivotX = 0.5f;
        public float PivotY = 0.5f;
        public float PixelsPerUnit = 16f;
        public int SortingOrder;
        public string SortingLayer;
        public string CollisionMaskPath;
        public BackgroundObjectTriggerDto Trigger;
        public BackgroundObjectColliderDto Collider;
    }

    internal static class BackgroundObjectRegistry
    {
        /// <summary>
        /// Resolved against the structures root passed to Reload.
        /// </summary>
        private const string RegistryRelativePath = "BackgroundObjects/background-objects.json";

        /// <summary>
        /// Keys are already lowercased by NormalizeId; the ignore-case comparer just makes that
        /// doubly sure.
        /// </summary>
        private static readonly Dictionary<string, BackgroundObjectDefinition> Definitions = new Dictionary<string, BackgroundObjectDefinition>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Applied before the JSON file on each Reload, so a file entry with the same id replaces a
        /// built-in.
        /// </summary>
        private static readonly BackgroundObjectRegistryEntryDto[] BuiltInEntries =
        {
            new BackgroundObjectRegistryEntryDto { Id = "amongus", SpritePath = "amongus.png", PixelsPerUnit = 8f },
            new BackgroundObjectRegistryEntryDto { Id = "arrowtip", SpritePath = "arrowtip.png", PixelsPerUnit = 8f },
            new BackgroundObjectRegistryEntryDto { Id = "beartrapclosed", SpritePath = "beartrapclosed.png", PixelsPerUnit = 8f },
            new BackgroundObjectRegistryEntryDto { Id = "brokendoor", SpritePath = "brokendoor.png", PixelsPerUnit = 8f },
            new BackgroundObjectRegistryEntryDto { Id = "celldoor", SpritePath = "celldoor.png", PixelsPerUnit = 8f },
            new BackgroundObjectRegistryEntryDto { Id = "holidaytree", SpritePath = "holidaytree.png", PixelsPerUnit = 8f },
            new BackgroundObjectRegistryEntryDto { Id = "jackolantern", SpritePath = "jackolantern.png", PixelsPerUnit = 8f },
            new BackgroundObjectRegistryEntryDto { Id = "mattress", SpritePath = "mattress.png", PixelsPerUnit = 8f },
            new BackgroundObjectRegistryEntryDto { Id = "podbutton", SpritePath = "podbutton.png", PixelsPerUnit = 8f },
            new BackgroundObjectRegistryEntryDto { Id = "sleepingbagopen", SpritePath = "sleepingbagopen.png", PixelsPerUnit = 8f },
            new BackgroundObjectRegistryEntryDto { Id = "table", SpritePath = "table.png", PixelsPerUnit = 8f },
            new BackgroundObjectRegistryEntryDto { Id = "thirdlawdoodle", SpritePath = "thirdlawdoodle.png", PixelsPerUnit = 8f },
            new BackgroundObjectRegistryEntryDto { Id = "tipcontainer", SpritePath = "tipcontainer.png", PixelsPerUnit = 8f },
            new BackgroundObjectRegistryEntryDto { Id = "tipknowledge", SpritePath = "tipknowledge.png", PixelsPerUnit = 8f },
            new BackgroundObjectRegistryEntryDto { Id = "tipmedical", SpritePath = "tipmedical.png", PixelsPerUnit = 8f },
            new BackgroundObjectRegistryEntryDto { Id = "tipmine", SpritePath = "tipmine.png", PixelsPerUnit = 8f },
            new BackgroundObjectRegistryEntryDto { Id = "tipsleep", SpritePath = "tipsleep.png", PixelsPerUnit = 8f },
            new BackgroundObjectRegistryEntryDto { Id = "tipwait", SpritePath = "tipwait.png", PixelsPerUnit = 8f },
            new BackgroundObjectRegistryEntryDto { Id = "turretrailing", SpritePath = "turretrailing.png", PixelsPerUnit = 8f },
            new BackgroundObjectRegistryEntryDto { Id = "tutorialcamera", SpritePath = "tutorialcamera.png", PixelsPerUnit = 8f },
            new BackgroundObjectRegistryEntryDto { Id = "tutorialdoor", SpritePath = "tutorialdoor.png", PixelsPerUnit = 8f },
            new BackgroundObjectRegistryEntryDto { Id = "tutorialdoorframe", SpritePath = "tutorialDoorFrame.png", PixelsPerUnit = 8f },
            new BackgroundObjectRegistryEntryDto { Id = "tutorialspeaker", SpritePath = "tutorialspeaker.png", PixelsPerUnit = 8f }
        };

        private static string structureRootPath;
        private static string backgroundRootPath;

        public static string BackgroundRootPath => backgroundRootPath;

        /// <summary>
        /// Order matters: clear, built-ins, then the file. With a null or blank root only built-ins
        /// load, and BackgroundRootPath becomes the relative "BackgroundObjects".
        /// </summary>
        public static void Reload(string structuresRootPath)
        {
            Definitions.Clear();

            structureRootPath = structuresRootPath;
            backgroundRootPath = Path.Combine(structuresRootPath ?? string.Empty, "BackgroundObjects");

            LoadBuiltInDefinitions();

            if (string.IsNullOrWhiteSpace(structureRootPath))
            {
                return;
            }

            string registryPath = Path.Combine(structureRootPath, RegistryRelativePath);
            if (!File.Exists(registryPath))
            {
                return;
            }

            // Read or parse failures are swallowed, leaving the built-ins plus any file entries
            // already applied.
            try
            {
                string json = File.ReadAllText(registryPath);
                List<BackgroundObjectRegistryEntryDto> entries = DeserializeEntries(json);
                if (entries == null || entries.Count == 0)
                {
                    return;
                }

                for (int index = 0; index < entries.Count; index++)
                {
                    TryApplyEntry(entries[index], $"registry '{registryPath}'", index);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Ids are trimmed and lowercased before lookup, so " Table " finds "table"; a blank id
        /// returns false without a lookup.
        /// </summary>
        public static bool TryGet(string id, out BackgroundObjectDefinition definition)
        {
            definition = null;
            string normalizedId = NormalizeId(id);
            if (string.IsNullOrWhiteSpace(normalizedId))
            {
                return false;
            }

            return Definitions.TryGetValue(normalizedId, out definition);
        }

        public static bool IsRegistered(string id)
        {
            BackgroundObjectDefinition definition;
            return TryGet(id, out definition);
        }

        /// <summary>
        /// Returns null for blank text or when neither JSON shape parses; callers treat null like
        /// an empty list.
        /// </summary>
        private static List<BackgroundObjectRegistryEntryDto> DeserializeEntries(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            // Encoded once and reused, with a fresh stream for each attempt because the first read
            // consumes its stream.
            byte[] bytes = Encoding.UTF8.GetBytes(json);

            try
            {
                DataContractJsonSerializer rootSerializer = new DataContractJsonSerializer(typeof(BackgroundObjectRegistryFile));
                using (MemoryStream stream = new MemoryStream(bytes))
                {
                    BackgroundObjectRegistryFile root = rootSerializer.ReadObject(stream) as BackgroundObjectRegistryFile;
                    // If the wrapped form has no "objects" list, or throws (as a bare array
                    // would), the bare-array attempt follows.
                    if (root?.Objects != null)
                    {
                        return root.Objects;
                    }
                }
            }
            catch
            {
            }

            try
            {
                DataContractJsonSerializer listSerializer = new DataContractJsonSerializer(typeof(List<BackgroundObjectRegistryEntryDto>));
                using (MemoryStream stream = new MemoryStream(bytes))
                {
                    return listSerializer.ReadObject(stream) as List<BackgroundObjectRegistryEntryDto>;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns empty rather than null for blank input, so callers need only one blank check.
        /// </summary>
        private static string NormalizeId(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }

            return raw.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Converts backslashes to forward slashes but keeps case, e.g. " sub\Door.png" becomes
        /// "sub/Door.png".
        /// </summary>
        private static string NormalizeRelativePath(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }

            return raw.Trim().Replace('\\', '/');
        }

        /// <summary>
        /// NaN marks a missing pivot and yields the fallback; finite values are clamped, e.g. 1.4
        /// becomes 1 and -0.2 becomes 0.
        /// </summary>
        private static float Clamp01OrDefault(float value, float fallback)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return fallback;
            }

            return Mathf.Clamp01(value);
        }

        private static void LoadBuiltInDefinitions()
        {
            for (int index = 0; index < BuiltInEntries.Length; index++)
            {
                TryApplyEntry(BuiltInEntries[index], "built-in", index);
            }
        }

        /// <summary>
        /// Silently skips entries that are null or have a blank id or sprite path; only entries
        /// that pass reach the registry.
        /// </summary>
        private static void TryApplyEntry(BackgroundObjectRegistryEntryDto entry, string sourceLabel, int index)
        {
            if (entry == null)
            {
                return;
            }

            string id = NormalizeId(entry.Id);
            if (string.IsNullOrWhiteSpace(id))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(entry.SpritePath))
            {
                return;
            }

            BackgroundObjectDefinition definition = new BackgroundObjectDefinition
            {
                Id = id,
                SpritePath = NormalizeRelativePath(entry.SpritePath),
                PivotX = Clamp01OrDefault(entry.Pivot != null ? entry.Pivot.X : float.NaN, 0.5f),
                PivotY = Clamp01OrDefault(entry.Pivot != null ? entry.Pivot.Y : float.NaN, 0.5f),
                PixelsPerUnit = entry.PixelsPerUnit > 0f ? entry.PixelsPerUnit : 16f,
                SortingOrder = entry.SortingOrder,
                SortingLayer = entry.SortingLayer?.Trim(),
                CollisionMaskPath = NormalizeRelativePath(entry.CollisionMaskPath),
                Trigger = entry.Trigger,
                Collider = entry.Collider
            };

            // Indexer assignment, so a later entry with the same id overwrites instead of
            // throwing.
            Definitions[id] = definition;
        }
    }
}
