using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using HarmonyLib;
using BepInEx;

namespace Custom_Structures
{
    internal static class StructureSignalPatcher
    {
        private static readonly FieldInfo PlayerCameraCursorField = AccessTools.Field(typeof(PlayerCamera), "cursor");
        /// <summary>
        /// Use state is recomputed every 0.05 s, or sooner when the body or the usable object moves
        /// more than 0.2 units (0.2² = 0.04).
        /// </summary>
        private const float HoverUseEvalInterval = 0.05f;
        private const float HoverUseEvalMoveThresholdSqr = 0.04f;
        /// <summary>
        /// Seconds between scene searches for any BackgroundInteractionBinding; between searches
        /// the last answer is reused.
        /// </summary>
        private const float HoverBindingProbeInterval = 5f;
        /// <summary>
        /// Mouse collider probe period; the threshold below is in squared screen pixels, so moving
        /// the mouse 2 pixels or more forces a probe.
        /// </summary>
        private const float HoverColliderProbeInterval = 0.05f;
        private const float HoverColliderProbeMoveThresholdSqr = 4f;
        /// <summary>
        /// Colliders on these layers are preferred; the Body layer is tried only when nothing is
        /// found on them.
        /// </summary>
        private static readonly int HoverPrimaryMask = LayerMask.GetMask("Item", "Ground", "Descriptor", "Limb");
        private static readonly int HoverSecondaryMask = LayerMask.GetMask("Body");
        /// <summary>
        /// Only Ground colliders block line of sight to a usable object.
        /// </summary>
        private static readonly int HoverLineOfSightMask = LayerMask.GetMask("Ground");
        /// <summary>
        /// Keyed by the hovered GameObject's instance id; entries whose components were destroyed
        /// are dropped on lookup or during the periodic sweep.
        /// </summary>
        private static readonly Dictionary<int, HoverBindingCacheEntry> HoverBindingCacheByObjectId = new Dictionary<int, HoverBindingCacheEntry>();
        /// <summary>
        /// Counts new cache insertions; every 120th insertion triggers a full sweep.
        /// </summary>
        private static int hoverCacheSweepCounter;
        private static bool hasActiveInteractionBindings;
        private static float nextHoverBindingProbeAt;
        private static Camera cachedMainCamera;
        private static float nextHoverColliderProbeAt;
        private static Vector2 lastHoverMouseScreenPos;
        private static Component lastHoveredCollider;

        /// <summary>
        /// Component lookups for one hovered object plus its last use evaluation; NextUseEvalAt
        /// starts at 0, so the Last* fields are filled on the first evaluation.
        /// </summary>
        private sealed class HoverBindingCacheEntry
        {
            public BackgroundInteractionBinding Interaction;
            public UsableObject Usable;
            public SpriteRenderer SourceRenderer;
            public float NextUseEvalAt;
            public Vector2 LastBodyPos;
            public Vector2 LastUsablePos;
            public bool LastInRange;
            public bool LastHasLineOfSight;
            public bool LastCanUseNow;
        }

        public static void Initialize(ManualLogSource logger)
        {
            StructureSignalRuntime.SetLogger(logger);
            var harmony = new Harmony("com.Valnora.morestructures.signals");
            // Patches only the attribute-marked methods of this class, under a separate Harmony
            // id.
            harmony.PatchAll(typeof(StructureSignalPatcher));
        }

        [HarmonyPatch(typeof(LifepodButton), "OnUse")]
        [HarmonyPostfix]
        private static void LifepodButton_OnUse_Postfix(LifepodButton __instance)
        {
            EmitOrForwardUse(__instance, "lifepodbutton");
        }

        [HarmonyPatch(typeof(BioTerminalScript), "OnUse")]
        [HarmonyPostfix]
        private static void BioTerminalScript_OnUse_Postfix(BioTerminalScript __instance)
        {
            EmitOrForwardUse(__instance, "bioterminal");
        }

        [HarmonyPatch(typeof(ScrapEaterScript), "OnUse")]
        [HarmonyPostfix]
        private static void ScrapEaterScript_OnUse_Postfix(ScrapEaterScript __instance)
        {
            EmitOrForwardUse(__instance, "scrapeater");
        }

        private static void EmitOrForwardUse(Component instance, string kind)
        {
            if (instance == null)
            {
                return;
            }

            // When the compat layer returns true, the use has been taken over and nothing is
            // emitted locally; otherwise use signals are emitted on this machine.
            if (MoreStructuresMpCompat.TryForwardRemoteUse(kind, instance.transform.position))
            {
                return;
            }

            StructureSignalRuntime.EmitUseSignals(instance.gameObject);
        }

        /// <summary>
        /// Skips the pump's Awake while a structure entity is being spawned.
        /// </summary>
        [HarmonyPatch(typeof(LifepodPump), "Awake")]
        [HarmonyPrefix]
        private static bool LifepodPump_Awake_Prefix()
        {
            // Returning false skips the original Awake while a structure entity is being spawned.
            return !StructureHelper.SpawningStructureEntity;
        }

        /// <summary>
        /// Sets the pump's output from the nearest pipe.
        /// </summary>
        [HarmonyPatch(typeof(LifepodPump), "Start")]
        [HarmonyPostfix]
        private static void LifepodPump_Start_Postfix(LifepodPump __instance)
        {
            if (__instance == null)
            {
                return;
            }

            StructureSignalRuntime.TrySetPumpOutputToNearestPipe(__instance.gameObject, true);
        }

        [HarmonyPatch(typeof(Body), "UseItemInHand")]
        [HarmonyPrefix]
        private static void Body_UseItemInHand_Prefix(Body __instance, out Item __state)
        {
            __state = null;
            if (__instance == null)
            {
                return;
            }

            int handSlot = __instance.handSlot;
            // With an unconscious body or an empty hand the state stays null, and the postfix does
            // nothing.
            if (!__instance.conscious || !__instance.HoldingItem(handSlot))
            {
                return;
            }

            __state = __instance.GetItem(handSlot);
        }

        [HarmonyPatch(typeof(Body), "UseItemInHand")]
        [HarmonyPostfix]
        private static void Body_UseItemInHand_Postfix(Item __state)
        {
            if (__state == null)
            {
                return;
            }

            StructureSignalRuntime.EmitUseSignals(__state.gameObject);
        }

        [HarmonyPatch(typeof(Body), "UseItem")]
        [HarmonyPostfix]
        private static void Body_UseItem_Postfix(Item item)
        {
            if (item == null)
            {
                return;
            }

            StructureSignalRuntime.EmitUseSignals(item.gameObject);
        }

        [HarmonyPatch(typeof(PlayerCamera), "HandleWorldHover")]
        [HarmonyPostfix]
        private static void PlayerCamera_HandleWorldHover_Postfix(PlayerCamera __instance, ref UsableObject usableObject)
        {
            // Every early return below leaves the game's own hover result untouched.
            if (__instance == null || __instance.body == null || !__instance.body.conscious)
            {
                return;
            }

            // If there are no interaction bindings in the scene, the whole patch is skipped,
            // saving the collider probe.
            if (!ShouldRunHoverInteractionPatch())
            {
                return;
            }

            Component hoveredCollider = FindHoveredCollider2D(__instance);
            if (hoveredCollider == null)
            {
                return;
            }

            GameObject hoveredObject = hoveredCollider.gameObject;
            if (hoveredObject == null)
            {
                return;
            }

            // Objects tagged Player and items keep the game's normal hover handling.
            if (hoveredObject.CompareTag("Player"))
            {
                return;
            }

            if (hoveredObject.GetComponent<Item>() != null)
            {
                return;
            }

            if (!TryGetHoverBindingCache(hoveredObject, out var cache))
            {
                return;
            }

            BackgroundInteractionBinding interaction = cache.Interaction;
            UsableObject usable = cache.Usable;
            SpriteRenderer sourceRenderer = cache.SourceRenderer;

            // Mirror the target structure onto the shared hover square so the highlight matches the structure's shape.
            if (__instance.hoverSquare != null)
            {
                __instance.hoverSquare.transform.position = interaction.transform.position;
                // Without a source renderer the square falls back to no sprite, simple draw mode,
                // size one and no flip.
                __instance.hoverSquare.sprite = sourceRenderer != null ? sourceRenderer.sprite : null;
                __instance.hoverSquare.drawMode = sourceRenderer != null ? sourceRenderer.drawMode : SpriteDrawMode.Simple;
                __instance.hoverSquare.size = sourceRenderer != null ? sourceRenderer.size : Vector2.one;
                __instance.hoverSquare.flipX = sourceRenderer != null && sourceRenderer.flipX;
                __instance.hoverSquare.transform.rotation = interaction.transform.rotation;
                __instance.hoverSquare.transform.localScale = interaction.transform.localScale;
                __instance.hoverSquare.enabled = true;
            }

            string tooltipName = interaction.ResolvedTooltipName;
            string tooltipDesc = interaction.TooltipDesc ?? string.Empty;
            bool inRange;
            bool hasLineOfSight;
            bool canUseNow;
            EvaluateHoverUseState(__instance, cache, out inRange, out hasLineOfSight, out canUseNow);
            // All three checks must pass. Example: in range and CanUse true, but a Ground collider
            // in between, so the game gets no usable object and cursor value 2 is set.
            bool validInteraction = inRange && hasLineOfSight && canUseNow;

            if (validInteraction)
            {
                // Replaces the game's usable result so a use acts on the structure's UsableObject.
                usableObject = usable;
                // Appends the use prompt to the description, using "Use" when toggleString is
                // null.
                tooltipDesc = tooltipDesc + "\n\n<color=#FFFFFF><sprite index=20>" + (usable.toggleString ?? "Use");
                SetPlayerCursor(__instance, 4);
            }
            else
            {
                usableObject = null;
                SetPlayerCursor(__instance, 2);
            }

            if (GlobalDark.main != null)
            {
                GlobalDark.main.SetTooltip((tooltipName, tooltipDesc));
            }
        }

        private static bool TryGetHoverBindingCache(GameObject hoveredObject, out HoverBindingCacheEntry cache)
        {
            cache = null;
            if (hoveredObject == null)
            {
                return false;
            }

            int hoveredObjectId = hoveredObject.GetInstanceID();
            // A cached entry is reused only while its components still exist; otherwise it is
            // removed and rebuilt below.
            if (HoverBindingCacheByObjectId.TryGetValue(hoveredObjectId, out cache))
            {
                if (IsHoverCacheEntryValid(cache))
                {
                    return true;
                }
                HoverBindingCacheByObjectId.Remove(hoveredObjectId);
                cache = null;
            }

            BackgroundInteractionBinding interaction = hoveredObject.GetComponent<BackgroundInteractionBinding>() ?? hoveredObject.GetComponentInParent<BackgroundInteractionBinding>();
            if (interaction == null)
            {
                return false;
            }

            UsableObject usable = hoveredObject.GetComponent<UsableObject>() ?? hoveredObject.GetComponentInParent<UsableObject>();
            if (usable == null)
            {
                return false;
            }

            // Renderer lookup order: the hovered object, then its parents, then the binding's own
            // object; the result may still be null.
            SpriteRenderer sourceRenderer = hoveredObject.GetComponent<SpriteRenderer>() ?? hoveredObject.GetComponentInParent<SpriteRenderer>() ?? interaction.GetComponent<SpriteRenderer>();
            cache = new HoverBindingCacheEntry
            {
                Interaction = interaction,
                Usable = usable,
                SourceRenderer = sourceRenderer,
                NextUseEvalAt = 0f
            };
            HoverBindingCacheByObjectId[hoveredObjectId] = cache;
            // The sweep counter moves only when a new entry is added, not on cache hits.
            SweepHoverCachePeriodically();
            return true;
        }

        private static bool IsHoverCacheEntryValid(HoverBindingCacheEntry cache)
        {
            if (cache == null)
            {
                return false;
            }

            // Destroyed Unity objects compare equal to null here, so an entry becomes invalid once
            // either component is destroyed.
            return cache.Interaction != null
                   && cache.Usable != null
                   && cache.Interaction.gameObject != null
                   && cache.Usable.gameObject != null;
        }

        private static void SweepHoverCachePeriodically()
        {
            hoverCacheSweepCounter++;
            if (hoverCacheSweepCounter < 120)
            {
                return;
            }

            hoverCacheSweepCounter = 0;
            List<int> staleIds = null;
            // Stale keys are collected first because a Dictionary cannot be changed while it is
            // being enumerated.
            foreach (KeyValuePair<int, HoverBindingCacheEntry> pair in HoverBindingCacheByObjectId)
            {
                if (IsHoverCacheEntryValid(pair.Value))
                {
                    continue;
                }
                if (staleIds == null)
                {
                    staleIds = new List<int>();
                }
                staleIds.Add(pair.Key);
            }

            if (staleIds == null)
            {
                return;
            }

            for (int i = 0; i < staleIds.Count; i++)
            {
                HoverBindingCacheByObjectId.Remove(staleIds[i]);
            }
        }

        private static void EvaluateHoverUseState(PlayerCamera camera, HoverBindingCacheEntry cache, out bool inRange, out bool hasLineOfSight, out bool canUseNow)
        {
            inRange = false;
            hasLineOfSight = false;
            canUseNow = false;

            if (camera == null || camera.body == null || cache == null || cache.Usable == null || cache.Interaction == null)
            {
                return;
            }

            Vector2 bodyPos = camera.body.transform.position;
            Vector2 usablePos = cache.Usable.transform.position;
            // Example: the player walks 0.3 units, giving 0.09 > 0.04, so the state is recomputed
            // before the 0.05 s interval ends.
            bool cacheStale = Time.time >= cache.NextUseEvalAt
                              || (bodyPos - cache.LastBodyPos).sqrMagnitude > HoverUseEvalMoveThresholdSqr
                              || (usablePos - cache.LastUsablePos).sqrMagnitude > HoverUseEvalMoveThresholdSqr;

            if (cacheStale)
            {
                // The base range is 10 units times rangeMultiplier, with the multiplier floored at
                // 0.05. For example, 1.5 gives 15 units, and 0 or less gives 0.5 units.
                float range = 10f * Mathf.Max(0.05f, cache.Usable.rangeMultiplier);
                cache.LastInRange = Vector2.Distance(bodyPos, usablePos) < range;
                cache.LastHasLineOfSight = HasUsableLineOfSight(bodyPos, usablePos);
                cache.LastCanUseNow = cache.Interaction.CanUse();
                cache.LastBodyPos = bodyPos;
                cache.LastUsablePos = usablePos;
                cache.NextUseEvalAt = Time.time + HoverUseEvalInterval;
            }

            inRange = cache.LastInRange;
            hasLineOfSight = cache.LastHasLineOfSight;
            canUseNow = cache.LastCanUseNow;
        }

        private static bool HasUsableLineOfSight(Vector2 from, Vector2 to)
        {
            // Clear only when no Ground collider crosses the segment between the two points.
            return Physics2D.Linecast(from, to, HoverLineOfSightMask).collider == null;
        }

        private static Component FindHoveredCollider2D(PlayerCamera playerCamera)
        {
            Vector2 mouseScreenPos = Input.mousePosition;
            // Uses unscaled time, so this probe ignores the time scale, unlike the use-state
            // timer, which uses Time.time.
            bool shouldRefreshCollider = Time.unscaledTime >= nextHoverColliderProbeAt
                                         || (mouseScreenPos - lastHoverMouseScreenPos).sqrMagnitude >= HoverColliderProbeMoveThresholdSqr;
            if (!shouldRefreshCollider)
            {
                return lastHoveredCollider;
            }

            // The camera is cached after the first lookup; a destroyed cached camera compares
            // equal to null and is looked up again.
            Camera mainCam = cachedMainCamera;
            if (mainCam == null)
            {
                mainCam = playerCamera != null ? playerCamera.GetComponent<Camera>() : null;
                if (mainCam == null)
                {
                    mainCam = Camera.main;
                }
                cachedMainCamera = mainCam;
            }
            if (mainCam == null)
            {
                lastHoveredCollider = null;
                return null;
            }

            // Timestamps are recorded only after a camera is found, so a missing camera is retried
            // on the next call.
            lastHoverMouseScreenPos = mouseScreenPos;
            nextHoverColliderProbeAt = Time.unscaledTime + HoverColliderProbeInterval;

            Vector2 mouseWorldPos = mainCam.ScreenToWorldPoint(mouseScreenPos);

            Collider2D primaryCollider = Physics2D.OverlapPoint(mouseWorldPos, HoverPrimaryMask);
            if (primaryCollider != null)
            {
                lastHoveredCollider = primaryCollider;
                return lastHoveredCollider;
            }

            Collider2D secondaryCollider = Physics2D.OverlapPoint(mouseWorldPos, HoverSecondaryMask);
            lastHoveredCollider = secondaryCollider;
            return lastHoveredCollider;
        }

        private static bool ShouldRunHoverInteractionPatch()
        {
            if (Time.time < nextHoverBindingProbeAt)
            {
                return hasActiveInteractionBindings;
            }

            // FindObjectOfType returns only active objects, so disabled bindings do not turn the
            // hover patch on.
            hasActiveInteractionBindings = UnityEngine.Object.FindObjectOfType<BackgroundInteractionBinding>() != null;
            nextHoverBindingProbeAt = Time.time + HoverBindingProbeInterval;
            return hasActiveInteractionBindings;
        }

        private static void SetPlayerCursor(PlayerCamera camera, int value)
        {
            if (camera == null || PlayerCameraCursorField == null)
            {
                return;
            }
            // Writes the value straight into PlayerCamera's private cursor field; this does
            // nothing if the field was not found.
            PlayerCameraCursorField.SetValue(camera, value);
        }
    }
}
