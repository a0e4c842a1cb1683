/*
 * Builds background decoration objects from definitions and entity placements, loading their
 * sprites, optional interaction, signal hooks and mask-derived colliders. TrySpawn is the entry
 * point: it gets a cached sprite (from disk first, then embedded resources) and clones a stripped,
 * inactive template object. It then applies transform, signal and interaction setup, adds
 * collision boxes, and activates the clone last. Sprites, the spawn template and the interaction
 * values read once from a "scrapeater" object are held in static state and shared by every spawn.
 * Box colliders are reached through reflection on BoxCollider2DType, so every collider step is
 * skipped when that type cannot be resolved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

namespace Custom_Structures
{
    internal static class BackgroundObjectSpawner
    {
        /// <summary>
        /// Sprites keyed by definition id, compared without case, so ids differing only in case
        /// share one sprite; entries are reused for the rest of the session.
        /// </summary>
        private static readonly Dictionary<string, Sprite> SpriteCache = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ids whose sprite could not be found by either loader; entries are added once per
        /// distinct id, ignoring case.
        /// </summary>
        private static readonly HashSet<string> MissingSpriteWarnings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Resolved by assembly-qualified name rather than typeof, so this is null when the
        /// Physics2D module cannot be found, and each collider method checks it before doing
        /// anything.
        /// </summary>
        private static readonly Type BoxCollider2DType = Type.GetType("UnityEngine.BoxCollider2D, UnityEngine.Physics2DModule");
        /// <summary>
        /// Shared interaction values filled once by EnsureScrapeaterTemplateLoaded; if that load
        /// fails, the defaults below stay in use for every object.
        /// </summary>
        private static readonly InteractionTemplate ScrapeaterTemplate = new InteractionTemplate();
        /// <summary>
        /// Template GameObject built by GetSpawnTemplate and kept across scene loads; Unity's null
        /// check also treats a destroyed template as missing, so it is rebuilt then.
        /// </summary>
        private static GameObject cachedSpawnTemplate;

        /// <summary>
        /// Collider and UsableObject values copied from a created scrapeater; Initialized marks
        /// that the copy was attempted, whether or not it succeeded.
        /// </summary>
        private sealed class InteractionTemplate
        {
            public bool Initialized;
            public bool ColliderIsTrigger;
            public Vector2 ColliderSize = Vector2.one;
            public Vector2 ColliderOffset = Vector2.zero;
            public float RangeMultiplier = 1f;
            public string ToggleString = "Use";
        }

        /// <summary>
        /// Added by BindInteraction; forwards a use of the object to the signal system, with the
        /// binding's CanUse and MarkUsed around it.
        /// </summary>
        private sealed class BackgroundObjectUseRelay : MonoBehaviour
        {
            private BackgroundInteractionBinding binding;

            /// <summary>
            /// Looks on this object first, then up its parents. The spawned clone stays inactive
            /// until TrySpawn activates it, so this runs after BindInteraction has already added
            /// the binding.
            /// </summary>
            private void Awake()
            {
                binding = GetComponent<BackgroundInteractionBinding>() ?? GetComponentInParent<BackgroundInteractionBinding>();
            }

            /// <summary>
            /// With no binding found, signals are still emitted on every use; with one, CanUse can
            /// block the use and MarkUsed records it only after the signals were sent.
            /// </summary>
            public void OnUse()
            {
                if (binding != null && !binding.CanUse())
                {
                    return;
                }

                StructureSignalRuntime.EmitUseSignals(gameObject);
                binding?.MarkUsed();
            }
        }

        /// <summary>
        /// Returns null when either input is null, no sprite loads, or the template can't be made;
        /// otherwise returns the configured, active clone placed at pos.
        /// </summary>
        public static GameObject TrySpawn(StructureEntityDef def, Vector2 pos, BackgroundObjectDefinition definition)
        {
            if (def == null || definition == null)
            {
                return null;
            }

            if (!TryGetSprite(definition, out Sprite sprite))
            {
                // Only records the id; the spawn is abandoned and nothing is created.
                MissingSpriteWarnings.Add(definition.Id);
                return null;
            }

            GameObject template = GetSpawnTemplate();
            if (template == null)
            {
                return null;
            }

            // The template is inactive, so the clone starts inactive too, and components added
            // below don't wake until SetActive at the end.
            GameObject spawned = UnityEngine.Object.Instantiate(template, pos, Quaternion.identity);
            MoreStructuresMpCompat.MarkLocalObject(spawned);
            // Example: a definition id "lamp" gives an object named "bgobj_lamp".
            spawned.name = "bgobj_" + definition.Id;
            BackgroundObjectIdentity identity = spawned.AddComponent<BackgroundObjectIdentity>();
            identity.Id = definition.Id;

            if (WorldGeneration.world?.worldGrid != null)
            {
                // worldPositionStays is true, so the object keeps the world position pos after it
                // is reparented under the grid.
                spawned.transform.SetParent(WorldGeneration.world.worldGrid.transform, true);
            }

            SpriteRenderer renderer = spawned.GetComponent<SpriteRenderer>();
            if (renderer == null)
            {
                // The template keeps its SpriteRenderer, so this is only reached if that component
                // is missing from the clone.
                renderer = spawned.AddComponent<SpriteRenderer>();
            }

            renderer.sprite = sprite;
            renderer.sortingOrder = definition.SortingOrder;
            if (!string.IsNullOrWhiteSpace(definition.SortingLayer))
            {
                // A blank layer name leaves the template's sorting layer unchanged; the sorting
                // order is always overwritten.
                renderer.sortingLayerName = definition.SortingLayer;
            }

            // Transform is applied before colliders are added. Box collider size and offset are
            // set in local units, so the object's scale and rotation also apply to them.
            ApplyTransform(def, spawned);
            TryAttachSignalTrigger(definition, def, spawned);
            TryAddMaskColliders(definition, spawned, sprite);

            spawned.SetActive(true);
            return spawned;
        }

        /// <summary>
        /// Built once from the "stoneplant" resource: every component except Transform and
        /// SpriteRenderer is removed, and every child object is deleted.
        /// </summary>
        private static GameObject GetSpawnTemplate()
        {
            if (cachedSpawnTemplate != null)
            {
                return cachedSpawnTemplate;
            }

            // Keep a dedicated rendering template that holds only a Transform and a SpriteRenderer.
            cachedSpawnTemplate = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("stoneplant"));
            // Kept alive across scene loads so the cache stays valid; SetActive(false) keeps the
            // template itself from showing or running in the world.
            UnityEngine.Object.DontDestroyOnLoad(cachedSpawnTemplate);
            cachedSpawnTemplate.name = "MoreStructures_BGObject_Template";
            cachedSpawnTemplate.SetActive(false);

            Component[] components = cachedSpawnTemplate.GetComponents<Component>();
            for (int i = 0; i < components.Length; i++)
            {
                Component component = components[i];
                if (component is Transform || component is SpriteRenderer)
                {
                    continue;
                }

                // DestroyImmediate is used so the components are gone before the template is first
                // cloned; a deferred Destroy would still leave them in place for this frame.
                UnityEngine.Object.DestroyImmediate(component);
            }

            // Iterates children from the last index down, because each immediate destroy shifts
            // the indices of the children after it.
            for (int i = cachedSpawnTemplate.transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(cachedSpawnTemplate.transform.GetChild(i).gameObject);
            }

            return cachedSpawnTemplate;
        }

        /// <summary>
        /// Rotation is given in degrees and negated, so a positive value turns the object
        /// clockwise: Rotation 90 becomes z = -90.
        /// </summary>
        private static void ApplyTransform(StructureEntityDef def, GameObject obj)
        {
            if (def == null || obj == null)
            {
                return;
            }

            if (def.Rotation != 0)
            {
                obj.transform.rotation = Quaternion.Euler(0f, 0f, -1f * def.Rotation);
            }

            // Flips are done by negating the scale on one axis: Scale 2 with FlipX gives (-2, 2,
            // 1). Scale 1 with no flip leaves the template's own scale untouched.
            float scaleX = def.FlipX ? (-def.Scale) : def.Scale;
            float scaleY = def.FlipY ? (-def.Scale) : def.Scale;
            if (!Mathf.Approximately(scaleX, 1f) || !Mathf.Approximately(scaleY, 1f))
            {
                obj.transform.localScale = new Vector3(scaleX, scaleY, 1f);
            }
        }

        /// <summary>
        /// Merges placement properties with definition trigger defaults. It then binds interaction
        /// if asked, and hands the merged map to the signal runtime when the map is not empty.
        /// </summary>
        private static void TryAttachSignalTrigger(BackgroundObjectDefinition definition, StructureEntityDef entityDef, GameObject obj)
        {
            if (definition == null || obj == null)
            {
                return;
            }

            Dictionary<string, string> merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (entityDef?.CustomProperties != null)
            {
                foreach (KeyValuePair<string, string> kvp in entityDef.CustomProperties)
                {
                    // Entries with a blank key or value are dropped, and the rest are trimmed.
                    // Keys compare without case, so "ID" and "id" collide, and the later entry
                    // wins.
                    if (string.IsNullOrWhiteSpace(kvp.Key) || string.IsNullOrWhiteSpace(kvp.Value))
                    {
                        continue;
                    }

                    merged[kvp.Key.Trim()] = kvp.Value.Trim();
                }
            }

            BackgroundObjectTriggerDto trigger = definition.Trigger;
            if (trigger != null)
            {
                // Defaults only fill keys the placement left empty, so a placement's own "id" or
                // "activateOnce" always beats the definition's trigger.
                ApplyTriggerDefaults(merged, trigger);
            }

            bool hasInteractionProperties = HasInteractionProperties(merged);
            // A trigger always adds "activateOnce", so whenever a trigger exists the interaction
            // check passes and trigger.AddUsable alone decides. With no trigger, only the
            // placement's own keys can enable binding.
            if (hasInteractionProperties && (trigger == null || trigger.AddUsable))
            {
                BindInteraction(definition, merged, obj);
            }

            if (merged.Count == 0)
            {
                return;
            }

            // Called even when no interaction was bound, as long as any merged property is left.
            StructureSignalRuntime.TryAttachNode(obj, merged, definition.Id);
        }

        /// <summary>
        /// True if any key read by BindInteraction is present; the values themselves are not
        /// checked here.
        /// </summary>
        private static bool HasInteractionProperties(Dictionary<string, string> mergedProperties)
        {
            if (mergedProperties == null || mergedProperties.Count == 0)
            {
                return false;
            }

            return mergedProperties.ContainsKey("id") ||
                   mergedProperties.ContainsKey("toggleString") ||
                   mergedProperties.ContainsKey("tooltipName") ||
                   mergedProperties.ContainsKey("tooltipDesc") ||
                   mergedProperties.ContainsKey("rangeMultiplier") ||
                   mergedProperties.ContainsKey("activateOnce");
        }

        /// <summary>
        /// Configures the usable interaction in a fixed order: binding values, UsableObject,
        /// building entity, use relay, then collider and layer. Components already on the object
        /// are reused rather than duplicated.
        /// </summary>
        private static void BindInteraction(BackgroundObjectDefinition definition, Dictionary<string, string> mergedProperties, GameObject obj)
        {
            if (definition == null || mergedProperties == null || obj == null)
            {
                return;
            }

            BackgroundInteractionBinding binding = obj.GetComponent<BackgroundInteractionBinding>();
            if (binding == null)
            {
                binding = obj.AddComponent<BackgroundInteractionBinding>();
            }

            binding.ObjectId = definition.Id;
            // The signal id is lowercased; a missing id becomes an empty string rather than null.
            binding.SignalId = ReadStringProperty(mergedProperties, "id", string.Empty).ToLowerInvariant();
            binding.ToggleString = ReadStringProperty(mergedProperties, "toggleString", "Use");
            binding.TooltipName = ReadStringProperty(mergedProperties, "tooltipName", string.Empty);
            binding.TooltipDesc = ReadStringProperty(mergedProperties, "tooltipDesc", string.Empty);
            // Clamped to 0.05..100: "500" becomes 100, "0.01" becomes 0.05, and an unparsable
            // value falls back to 1.
            binding.RangeMultiplier = ReadFloatProperty(mergedProperties, "rangeMultiplier", 1f, 0.05f, 100f);
            binding.ActivateOnce = ReadBoolProperty(mergedProperties, false, "activateOnce");

            UsableObject usable = obj.GetComponent<UsableObject>();
            if (usable == null)
            {
                usable = obj.AddComponent<UsableObject>();
            }

            // Runs before the binding values below, so this object's toggle string and range
            // replace the template's. The template's collider size, offset and trigger flag are
            // kept.
            ApplyScrapeaterInteractionTemplate(obj, usable);
            usable.didLangString = true;
            // Guards again against a blank toggle string, even though ReadStringProperty already
            // falls back to "Use".
            usable.toggleString = string.IsNullOrWhiteSpace(binding.ToggleString) ? "Use" : binding.ToggleString;
            usable.rangeMultiplier = binding.RangeMultiplier;
            EnsureBuildingEntity(obj, definition, binding);

            BackgroundObjectUseRelay relay = obj.GetComponent<BackgroundObjectUseRelay>();
            if (relay == null)
            {
                obj.AddComponent<BackgroundObjectUseRelay>();
            }

            // The collider and layer are set last, after every other component is in place.
            EnsureInteractionCollider(obj);
            EnsureInteractionLayer(obj);
        }

        /// <summary>
        /// Adds a solid (non-trigger) box collider sized to the sprite's bounds in world units,
        /// unless the object already has one. A missing or zero-size sprite gives a 1x1 box.
        /// </summary>
        private static void EnsureInteractionCollider(GameObject obj)
        {
            if (obj == null || BoxCollider2DType == null)
            {
                return;
            }

            Component existing = obj.GetComponent(BoxCollider2DType);
            if (existing != null)
            {
                return;
            }

            Component collider = obj.AddComponent(BoxCollider2DType);
            if (collider == null)
            {
                return;
            }

            SpriteRenderer renderer = obj.GetComponent<SpriteRenderer>();
            Vector2 size = Vector2.one;
            if (renderer != null && renderer.sprite != null)
            {
                Vector2 spriteSize = renderer.sprite.bounds.size;
                if (spriteSize.x > 0f && spriteSize.y > 0f)
                {
                    size = spriteSize;
                }
            }

            // Properties are set through reflection because the collider type is only known at run
            // time; each one is checked for being writable and of the expected type before it is
            // set.
            PropertyInfo sizeProperty = BoxCollider2DType.GetProperty("size", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (sizeProperty != null && sizeProperty.CanWrite && sizeProperty.PropertyType == typeof(Vector2))
            {
                sizeProperty.SetValue(collider, size, null);
            }

            PropertyInfo triggerProperty = BoxCollider2DType.GetProperty("isTrigger", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (triggerProperty != null && triggerProperty.CanWrite && triggerProperty.PropertyType == typeof(bool))
            {
                triggerProperty.SetValue(collider, false, null);
            }
        }

        private static void EnsureInteractionLayer(GameObject obj)
        {
            if (obj == null)
            {
                return;
            }

            // NameToLayer returns -1 when the project has no layer of that name, and the object's
            // layer is then left as it was.
            int descriptorLayer = LayerMask.NameToLayer("Descriptor");
            if (descriptorLayer < 0)
            {
                return;
            }

            obj.layer = descriptorLayer;
        }

        /// <summary>
        /// Gives the object a BuildingEntity filled with tooltip text, non-ground placement, empty
        /// drop lists and at least 1 health. A name-override component then gets the same name and
        /// description.
        /// </summary>
        private static void EnsureBuildingEntity(GameObject obj, BackgroundObjectDefinition definition, BackgroundInteractionBinding binding)
        {
            if (obj == null || definition == null || binding == null)
            {
                return;
            }

            BuildingEntity buildingEntity = obj.GetComponent<BuildingEntity>();
            if (buildingEntity == null)
            {
                buildingEntity = obj.AddComponent<BuildingEntity>();
            }

            // The "podbutton" id, matched without case, is stored as "lifepodbuttonheat"; every
            // other id is copied as it is.
            buildingEntity.id = string.Equals(definition.Id, "podbutton", StringComparison.OrdinalIgnoreCase) ? "lifepodbuttonheat" : definition.Id;
            buildingEntity.fullName = binding.ResolvedTooltipName;
            buildingEntity.description = binding.TooltipDesc ?? string.Empty;
            buildingEntity.skipDescriptionSet = true;
            buildingEntity.requireGround = false;
            NormalizeBackgroundBuildingDrops(buildingEntity);
            // Any health below 1 (including 0 and negative values) is raised to 100.
            if (buildingEntity.health < 1f)
            {
                buildingEntity.health = 100f;
            }

            if (string.Equals(definition.Id, "podbutton", StringComparison.OrdinalIgnoreCase))
            {
                // For "podbutton" the health is always reset to 100, regardless of the value
                // above, and cantHit is set.
                buildingEntity.cantHit = true;
                buildingEntity.health = 100f;
                if (obj.GetComponent<PodButtonDestroyOnZeroHealth>() == null)
                {
                    obj.AddComponent<PodButtonDestroyOnZeroHealth>();
                }
            }

            if (WorldGeneration.world != null)
            {
                // The block is looked up half a unit below the object's position, so it is the
                // cell under the object's pivot.
                buildingEntity.blockPlacedOn = WorldGeneration.world.WorldToBlockPos(obj.transform.position + Vector3.down * 0.5f);
            }

            BackgroundBuildingNameOverride nameOverride = obj.GetComponent<BackgroundBuildingNameOverride>();
            if (nameOverride == null)
            {
                nameOverride = obj.AddComponent<BackgroundBuildingNameOverride>();
            }

            nameOverride.FullName = binding.ResolvedTooltipName;
            nameOverride.Description = binding.TooltipDesc ?? string.Empty;
        }

        /// <summary>
        /// Replaces null drop arrays with empty ones. When there are no item categories,
        /// guaranteedDropAmount is set to 0.
        /// </summary>
        private static void NormalizeBackgroundBuildingDrops(BuildingEntity building)
        {
            if (building == null)
            {
                return;
            }

            building.itemsDropOnDestroy = building.itemsDropOnDestroy ?? new ItemDrop[0];
            building.alwaysDrop = building.alwaysDrop ?? new ItemDrop[0];
            building.itemCategoriesToAdd = building.itemCategoriesToAdd ?? new string[0];

            if (building.itemCategoriesToAdd.Length == 0)
            {
                building.guaranteedDropAmount = 0;
            }
        }

        /// <summary>
        /// Loads the shared template if it hasn't been tried yet, then copies its range, toggle
        /// string and collider settings onto this object.
        /// </summary>
        private static void ApplyScrapeaterInteractionTemplate(GameObject obj, UsableObject usable)
        {
            if (obj == null || usable == null)
            {
                return;
            }

            EnsureScrapeaterTemplateLoaded();

            // A stored range of 0 or less falls back to 1. A blank stored toggle string leaves the
            // usable's current value in place.
            usable.rangeMultiplier = ScrapeaterTemplate.RangeMultiplier > 0f ? ScrapeaterTemplate.RangeMultiplier : 1f;
            if (!string.IsNullOrWhiteSpace(ScrapeaterTemplate.ToggleString))
            {
                usable.toggleString = ScrapeaterTemplate.ToggleString;
            }

            if (obj == null || BoxCollider2DType == null)
            {
                return;
            }

            Component collider = obj.GetComponent(BoxCollider2DType);
            if (collider == null)
            {
                // Unlike EnsureInteractionCollider, this reuses or adds a collider and then
                // overwrites its size, offset and trigger flag with the template values.
                collider = obj.AddComponent(BoxCollider2DType);
            }

            if (collider == null)
            {
                return;
            }

            PropertyInfo sizeProperty = BoxCollider2DType.GetProperty("size", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (sizeProperty != null && sizeProperty.CanWrite && sizeProperty.PropertyType == typeof(Vector2))
            {
                sizeProperty.SetValue(collider, ScrapeaterTemplate.ColliderSize, null);
            }

            PropertyInfo offsetProperty = BoxCollider2DType.GetProperty("offset", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (offsetProperty != null && offsetProperty.CanWrite && offsetProperty.PropertyType == typeof(Vector2))
            {
                offsetProperty.SetValue(collider, ScrapeaterTemplate.ColliderOffset, null);
            }

            PropertyInfo triggerProperty = BoxCollider2DType.GetProperty("isTrigger", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (triggerProperty != null && triggerProperty.CanWrite && triggerProperty.PropertyType == typeof(bool))
            {
                triggerProperty.SetValue(collider, ScrapeaterTemplate.ColliderIsTrigger, null);
            }
        }

        /// <summary>
        /// Attempts the load only once per session: Initialized is set before the try, so a failed
        /// or thrown attempt is not retried, and the defaults remain.
        /// </summary>
        private static void EnsureScrapeaterTemplateLoaded()
        {
            if (ScrapeaterTemplate.Initialized)
            {
                return;
            }

            ScrapeaterTemplate.Initialized = true;

            GameObject templateObject = null;
            try
            {
                // Creates a real scrapeater at the origin just to read its values, and destroys it
                // in the finally block below.
                templateObject = Utils.Create("scrapeater", Vector2.zero, 0f);
                if (templateObject == null)
                {
                    return;
                }

                // The component is looked up on the object first, then on its children, including
                // inactive ones.
                UsableObject templateUsable = templateObject.GetComponent<UsableObject>() ?? templateObject.GetComponentInChildren<UsableObject>(true);
                if (templateUsable != null)
                {
                    if (!string.IsNullOrWhiteSpace(templateUsable.toggleString))
                    {
                        ScrapeaterTemplate.ToggleString = templateUsable.toggleString;
                    }

                    // Only positive values are copied. A zero range or blank toggle string keeps
                    // the defaults of 1 and "Use".
                    if (templateUsable.rangeMultiplier > 0f)
                    {
                        ScrapeaterTemplate.RangeMultiplier = templateUsable.rangeMultiplier;
                    }
                }

                if (BoxCollider2DType != null)
                {
                    Component templateCollider = templateObject.GetComponent(BoxCollider2DType) ?? templateObject.GetComponentInChildren(BoxCollider2DType, true);
                    if (templateCollider != null)
                    {
                        PropertyInfo sizeProperty = BoxCollider2DType.GetProperty("size", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (sizeProperty != null && sizeProperty.CanRead && sizeProperty.PropertyType == typeof(Vector2))
                        {
                            object value = sizeProperty.GetValue(templateCollider, null);
                            // A size is copied only when both sides are positive. The offset and
                            // trigger flag below are copied whatever their values.
                            if (value is Vector2 size && size.x > 0f && size.y > 0f)
                            {
                                ScrapeaterTemplate.ColliderSize = size;
                            }
                        }

                        PropertyInfo offsetProperty = BoxCollider2DType.GetProperty("offset", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (offsetProperty != null && offsetProperty.CanRead && offsetProperty.PropertyType == typeof(Vector2))
                        {
                            object value = offsetProperty.GetValue(templateCollider, null);
                            if (value is Vector2 offset)
                            {
                                ScrapeaterTemplate.ColliderOffset = offset;
                            }
                        }

                        PropertyInfo triggerProperty = BoxCollider2DType.GetProperty("isTrigger", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (triggerProperty != null && triggerProperty.CanRead && triggerProperty.PropertyType == typeof(bool))
                        {
                            object value = triggerProperty.GetValue(templateCollider, null);
                            if (value is bool trigger)
                            {
                                ScrapeaterTemplate.ColliderIsTrigger = trigger;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            finally
            {
                if (templateObject != null)
                {
                    // Destroy is deferred to the end of the frame, so the temporary object still
                    // exists for the rest of this frame.
                    UnityEngine.Object.Destroy(templateObject);
                }
            }
        }

        /// <summary>
        /// Adds the trigger's id and its activateOnce flag as "true" or "false", leaving any value
        /// the placement already set.
        /// </summary>
        private static void ApplyTriggerDefaults(Dictionary<string, string> merged, BackgroundObjectTriggerDto trigger)
        {
            if (merged == null || trigger == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(trigger.Id))
            {
                AddIfMissing(merged, "id", trigger.Id);
            }

            AddIfMissing(merged, "activateOnce", trigger.ActivateOnce ? "true" : "false");
        }

        /// <summary>
        /// Ignores a blank key or value and never overwrites an existing key; stored values are
        /// trimmed.
        /// </summary>
        private static void AddIfMissing(Dictionary<string, string> map, string key, string value)
        {
            if (map == null || string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            if (map.ContainsKey(key))
            {
                return;
            }

            map[key] = value.Trim();
        }

        /// <summary>
        /// Returns the trimmed value, or fallback when the key is missing or its value is blank.
        /// </summary>
        private static string ReadStringProperty(Dictionary<string, string> map, string key, string fallback)
        {
            if (map != null && map.TryGetValue(key, out string value) && !string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }

            return fallback;
        }

        /// <summary>
        /// Checks keys in order. The first key whose value is 1/true/yes/on or 0/false/no/off (any
        /// case) decides the result. Unrecognised text such as "maybe" is skipped, and if no key
        /// decides, fallback is returned.
        /// </summary>
        private static bool ReadBoolProperty(Dictionary<string, string> map, bool fallback, params string[] keys)
        {
            if (map == null || keys == null || keys.Length == 0)
            {
                return fallback;
            }

            for (int i = 0; i < keys.Length; i++)
            {
                if (!map.TryGetValue(keys[i], out string value) || string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                string normalized = value.Trim().ToLowerInvariant();
                if (normalized == "1" || normalized == "true" || normalized == "yes" || normalized == "on")
                {
                    return true;
                }

                if (normalized == "0" || normalized == "false" || normalized == "no" || normalized == "off")
                {
                    return false;
                }
            }

            return fallback;
        }

        /// <summary>
        /// Parses with the invariant culture, so "1.5" works and "1,5" does not. The fallback is
        /// clamped the same way as a parsed value.
        /// </summary>
        private static float ReadFloatProperty(Dictionary<string, string> map, string key, float fallback, float min, float max)
        {
            if (map != null &&
                map.TryGetValue(key, out string value) &&
                !string.IsNullOrWhiteSpace(value) &&
                float.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
            {
                return Mathf.Clamp(parsed, min, max);
            }

            return Mathf.Clamp(fallback, min, max);
        }

        /// <summary>
        /// Checks the cache, then the disk file, then embedded resources. Only a successful load is
        /// cached, so a missing sprite is looked for again on the next spawn.
        /// </summary>
        private static bool TryGetSprite(BackgroundObjectDefinition definition, out Sprite sprite)
        {
            sprite = null;
            if (definition == null || string.IsNullOrWhiteSpace(definition.Id))
            {
                return false;
            }

            if (SpriteCache.TryGetValue(definition.Id, out Sprite cached) && cached != null)
            {
                sprite = cached;
                return true;
            }

            if (!TryLoadSpriteFromDisk(definition, out sprite) &&
                !TryLoadSpriteFromEmbedded(definition, out sprite))
            {
                return false;
            }

            SpriteCache[definition.Id] = sprite;
            return true;
        }

        /// <summary>
        /// Reads the file at the definition's resolved path into a point-filtered texture. The
        /// sprite's pivot comes from the definition's normalised PivotX/PivotY and its
        /// pixels-per-unit is at least 1.
        /// </summary>
        private static bool TryLoadSpriteFromDisk(BackgroundObjectDefinition definition, out Sprite sprite)
        {
            sprite = null;

            string fullPath = ResolveAssetPath(definition.SpritePath);
            if (string.IsNullOrWhiteSpace(fullPath) || !File.Exists(fullPath))
            {
                return false;
            }

            byte[] bytes = File.ReadAllBytes(fullPath);
            if (bytes == null || bytes.Length == 0)
            {
                return false;
            }

            // The 2x2 size is only a starting value; loading the image resizes the texture to the
            // image's own dimensions.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                name = "bgobj_tex_" + definition.Id
            };

            if (!TryLoadImageIntoTexture(texture, bytes))
            {
                UnityEngine.Object.Destroy(texture);
                return false;
            }

            // The pivot is turned into pixels and back to a fraction: for width 32 and PivotX
            // 0.25, pivotX is 8 and the pivot sent is 8/32 = 0.25. The 0.5 branch covers zero-size
            // textures.
            float pivotX = texture.width * definition.PivotX;
            float pivotY = texture.height * definition.PivotY;
            sprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(texture.width <= 0 ? 0.5f : (pivotX / texture.width), texture.height <= 0 ? 0.5f : (pivotY / texture.height)),
                Mathf.Max(1f, definition.PixelsPerUnit));
            sprite.name = "bgobj_sprite_" + definition.Id;
            return true;
        }

        /// <summary>
        /// Tries each candidate name with the embedded loader and keeps the first sprite found. It
        /// rebuilds that sprite only when the definition asks for a pivot other than the centre.
        /// </summary>
        private static bool TryLoadSpriteFromEmbedded(BackgroundObjectDefinition definition, out Sprite sprite)
        {
            sprite = null;
            if (definition == null)
            {
                return false;
            }

            foreach (string candidateName in BuildEmbeddedCandidateNames(definition.SpritePath, definition.Id))
            {
                Sprite loaded = EmbeddedSpriteLoader.TryLoadEmbeddedSprite(candidateName, Mathf.Max(1f, definition.PixelsPerUnit), FilterMode.Point);
                if (loaded == null)
                {
                    continue;
                }

                // The loader's sprite is replaced by one using the custom pivot. Only the old
                // sprite object is destroyed; its texture is reused by the new sprite.
                if (!Mathf.Approximately(definition.PivotX, 0.5f) || !Mathf.Approximately(definition.PivotY, 0.5f))
                {
                    Texture2D texture = loaded.texture;
                    sprite = Sprite.Create(
                        texture,
                        new Rect(0f, 0f, texture.width, texture.height),
                        new Vector2(definition.PivotX, definition.PivotY),
                        Mathf.Max(1f, definition.PixelsPerUnit));
                    UnityEngine.Object.Destroy(loaded);
                }
                else
                {
                    sprite = loaded;
                }

                sprite.name = "bgobj_sprite_" + definition.Id;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Collects names from the sprite path's file name and from the id, and the
        /// case-insensitive set removes duplicates. Example: path "props\\lamp" and id "lamp" give
        /// just "lamp" and "lamp.png".
        /// </summary>
        private static IEnumerable<string> BuildEmbeddedCandidateNames(string spritePath, string fallbackId)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (!string.IsNullOrWhiteSpace(spritePath))
            {
                // Backslashes are turned into forward slashes first so that GetFileName finds the
                // last segment on any platform.
                string normalized = spritePath.Trim().Replace('\\', '/');
                string fileName = Path.GetFileName(normalized);
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    names.Add(fileName);
                    if (!Path.HasExtension(fileName))
                    {
                        names.Add(fileName + ".png");
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(fallbackId))
            {
                names.Add(fallbackId + ".png");
                names.Add(fallbackId);
            }

            return names;
        }

        /// <summary>
        /// Turns a collision mask image into box colliders. Solid pixels are grouped into
        /// rectangles, neighbouring rectangles are merged, and each one becomes a collider placed
        /// relative to the sprite's pivot.
        /// </summary>
        private static void TryAddMaskColliders(BackgroundObjectDefinition definition, GameObject obj, Sprite sprite)
        {
            if (definition == null || obj == null || sprite == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(definition.CollisionMaskPath))
            {
                return;
            }

            if (BoxCollider2DType == null)
            {
                return;
            }

            string fullMaskPath = ResolveAssetPath(definition.CollisionMaskPath);
            if (string.IsNullOrWhiteSpace(fullMaskPath) || !File.Exists(fullMaskPath))
            {
                return;
            }

            Texture2D maskTexture = LoadMaskTexture(fullMaskPath, definition.Id);
            if (maskTexture == null)
            {
                return;
            }

            try
            {
                // Regions smaller than MinRegionArea pixels (at least 1) are dropped. Each merge
                // pass joins at most one pair, and passes stop early once no pair can be joined.
                int minArea = Mathf.Max(1, definition.Collider?.MinRegionArea ?? 1);
                int mergePasses = Mathf.Max(0, definition.Collider?.MergePasses ?? 1);
                List<IntRect> rects = BuildSolidRects(maskTexture, minArea);

                if (mergePasses > 0)
                {
                    for (int pass = 0; pass < mergePasses; pass++)
                    {
                        if (!MergeAdjacentRects(rects))
                        {
                            break;
                        }
                    }
                }

                float ppu = Mathf.Max(1f, definition.PixelsPerUnit);
                // sprite.pivot is in pixels, so the mask is laid out against the sprite assuming
                // both images share the same pixel grid.
                Vector2 pivotPx = sprite.pivot;

                for (int i = 0; i < rects.Count; i++)
                {
                    AddBoxCollider(obj, rects[i], pivotPx, ppu);
                }
            }
            finally
            {
                // The mask texture is only needed while the rectangles are built, so it is
                // destroyed even if that work throws.
                UnityEngine.Object.Destroy(maskTexture);
            }
        }

        /// <summary>
        /// Returns null for an empty or undecodable file. The caller owns the returned texture and
        /// must destroy it.
        /// </summary>
        private static Texture2D LoadMaskTexture(string fullPath, string id)
        {
            byte[] bytes = File.ReadAllBytes(fullPath);
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }

            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                name = "bgobj_mask_" + id
            };

            if (!TryLoadImageIntoTexture(tex, bytes))
            {
                UnityEngine.Object.Destroy(tex);
                return null;
            }

            return tex;
        }

        /// <summary>
        /// Greedy rectangle cover of the mask. Each unvisited solid pixel starts a run that extends
        /// right, then grows down rows while the whole width stays solid and unvisited. Example: a
        /// fully solid 4x2 mask gives one 4x2 rectangle.
        /// </summary>
        private static List<IntRect> BuildSolidRects(Texture2D maskTexture, int minArea)
        {
            int width = maskTexture.width;
            int height = maskTexture.height;
            bool[,] solid = new bool[width, height];
            bool[,] visited = new bool[width, height];

            // GetPixels32 returns rows bottom to top, so y = 0 is the image's bottom row, which
            // matches the sprite's pixel space used for the pivot.
            Color32[] pixels = maskTexture.GetPixels32();
            for (int y = 0; y < height; y++)
            {
                int rowStart = y * width;
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[rowStart + x];
                    // A pixel counts as solid only when alpha is above 32 and at least one colour
                    // channel is above 32, so black or near-transparent pixels are empty.
                    solid[x, y] = c.a > 32 && (c.r > 32 || c.g > 32 || c.b > 32);
                }
            }

            List<IntRect> rects = new List<IntRect>();
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (!solid[x, y] || visited[x, y])
                    {
                        continue;
                    }

                    int runW = 0;
                    while (x + runW < width && solid[x + runW, y] && !visited[x + runW, y])
                    {
                        runW++;
                    }

                    int runH = 1;
                    bool canGrow = true;
                    while (canGrow && y + runH < height)
                    {
                        for (int rx = x; rx < x + runW; rx++)
                        {
                            if (!solid[rx, y + runH] || visited[rx, y + runH])
                            {
                                canGrow = false;
                                break;
                            }
                        }

                        if (canGrow)
                        {
                            runH++;
                        }
                    }

                    // Every pixel of the rectangle is marked visited even when it turns out too
                    // small to keep, so its pixels are never reused by another rectangle.
                    for (int yy = y; yy < y + runH; yy++)
                    {
                        for (int xx = x; xx < x + runW; xx++)
                        {
                            visited[xx, yy] = true;
                        }
                    }

                    if (runW * runH >= minArea)
                    {
                        rects.Add(new IntRect { X = x, Y = y, W = runW, H = runH });
                    }
                }
            }

            return rects;
        }

        /// <summary>
        /// Merges the first pair found that shares a full edge and returns true; it returns false
        /// if no pair fits. Example: (0,0,2,1) and (2,0,3,1) become (0,0,5,1). The merged result is
        /// stored at index i and the other rectangle is removed.
        /// </summary>
        private static bool MergeAdjacentRects(List<IntRect> rects)
        {
            if (rects == null || rects.Count < 2)
            {
                return false;
            }

            for (int i = 0; i < rects.Count; i++)
            {
                IntRect a = rects[i];
                for (int j = i + 1; j < rects.Count; j++)
                {
                    IntRect b = rects[j];

                    if (a.Y == b.Y && a.H == b.H && a.X + a.W == b.X)
                    {
                        rects[i] = new IntRect { X = a.X, Y = a.Y, W = a.W + b.W, H = a.H };
                        rects.RemoveAt(j);
                        return true;
                    }

                    if (a.X == b.X && a.W == b.W && a.Y + a.H == b.Y)
                    {
                        rects[i] = new IntRect { X = a.X, Y = a.Y, W = a.W, H = a.H + b.H };
                        rects.RemoveAt(j);
                        return true;
                    }

                    if (b.Y == a.Y && b.H == a.H && b.X + b.W == a.X)
                    {
                        rects[i] = new IntRect { X = b.X, Y = b.Y, W = b.W + a.W, H = b.H };
                        rects.RemoveAt(j);
                        return true;
                    }

                    if (b.X == a.X && b.W == a.W && b.Y + b.H == a.Y)
                    {
                        rects[i] = new IntRect { X = b.X, Y = b.Y, W = b.W, H = b.H + a.H };
                        rects.RemoveAt(j);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Converts a pixel rectangle to local units. Example: rect X=2,Y=0,W=4,H=2, pivot (8,0),
        /// ppu 16 gives size (0.25, 0.125) and offset ((4-8)/16, 1/16) = (-0.25, 0.0625).
        /// </summary>
        private static void AddBoxCollider(GameObject obj, IntRect rect, Vector2 pivotPx, float ppu)
        {
            if (obj == null || BoxCollider2DType == null || rect.W <= 0 || rect.H <= 0)
            {
                return;
            }

            Component collider = obj.AddComponent(BoxCollider2DType);
            if (collider == null)
            {
                return;
            }

            float centerX = rect.X + (rect.W * 0.5f);
            float centerY = rect.Y + (rect.H * 0.5f);
            Vector2 size = new Vector2(rect.W / ppu, rect.H / ppu);
            Vector2 offset = new Vector2((centerX - pivotPx.x) / ppu, (centerY - pivotPx.y) / ppu);

            PropertyInfo sizeProperty = BoxCollider2DType.GetProperty("size", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            PropertyInfo offsetProperty = BoxCollider2DType.GetProperty("offset", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (sizeProperty != null && sizeProperty.CanWrite && sizeProperty.PropertyType == typeof(Vector2))
            {
                sizeProperty.SetValue(collider, size, null);
            }

            if (offsetProperty != null && offsetProperty.CanWrite && offsetProperty.PropertyType == typeof(Vector2))
            {
                offsetProperty.SetValue(collider, offset, null);
            }
        }

        /// <summary>
        /// Combines the root with the trimmed relative path, whose slashes become the platform's
        /// separator. When the file is missing and has no extension, it tries ".png". It returns
        /// the combined path even if no file exists, so callers check File.Exists themselves.
        /// </summary>
        private static string ResolveAssetPath(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return string.Empty;
            }

            string root = BackgroundObjectRegistry.BackgroundRootPath;
            if (string.IsNullOrWhiteSpace(root))
            {
                return string.Empty;
            }

            string normalized = relativePath.Trim().Replace('\\', '/');
            string candidate = Path.Combine(root, normalized.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(candidate))
            {
                return candidate;
            }

            if (!Path.HasExtension(candidate))
            {
                string withPng = candidate + ".png";
                if (File.Exists(withPng))
                {
                    return withPng;
                }
            }

            return candidate;
        }

        /// <summary>
        /// Calls ImageConversion.LoadImage through reflection and returns whether the decode
        /// succeeded. Any exception, or a missing type or method, gives false.
        /// </summary>
        private static bool TryLoadImageIntoTexture(Texture2D texture, byte[] bytes)
        {
            if (texture == null || bytes == null || bytes.Length == 0)
            {
                return false;
            }

            try
            {
                Type imageConversion = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                if (imageConversion == null)
                {
                    return false;
                }

                MethodInfo methodWithMarkNoLongerReadable = imageConversion.GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) }, null);
                if (methodWithMarkNoLongerReadable != null)
                {
                    // markNonReadable is passed as false so the pixels stay readable on the CPU,
                    // which BuildSolidRects needs for GetPixels32 on mask textures.
                    object result = methodWithMarkNoLongerReadable.Invoke(null, new object[] { texture, bytes, false });
                    return result is bool success && success;
                }

                MethodInfo methodLegacy = imageConversion.GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(Texture2D), typeof(byte[]) }, null);
                if (methodLegacy != null)
                {
                    object result = methodLegacy.Invoke(null, new object[] { texture, bytes });
                    return result is bool success && success;
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// A rectangle in mask pixels: X and Y are its bottom-left corner and W and H its size.
        /// </summary>
        private struct IntRect
        {
            public int X;
            public int Y;
            public int W;
            public int H;
        }
    }
}
