/*
 * Applies gameplay tweaks through Harmony: a larger constant in ScrapEaterScript.OnUse, camera
 * input and pause handling held off while the browser is visible or time is frozen,
 * ladder-to-ladder handoff while climbing, and a guard for CustomItemBehaviour.Update. Initialize
 * applies the patch classes, then patches Body.HandleClimbing inside a try so a failure only logs
 * a warning, and then attaches the guard's prefix and finalizer when all three methods resolve.
 * The guard works from failures: the finalizer records the ids of childless items whose Update
 * threw a child-out-of-bounds error, and from then on the prefix skips Update for those ids.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Custom_Structures;

// Broad Harmony patches for behaviours and UI.
internal class MiscellaneousScriptPatcher
{
    private static BepInEx.Logging.ManualLogSource Logger;
    private static readonly HashSet<string> LoggedMalformedCustomItemIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> ItemsMissingRequiredChildZero = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public static void Initialize(BepInEx.Logging.ManualLogSource logger)
    {
        Logger = logger;
        var harmony = new Harmony("com.Valnora.morestructures.miscpatcher");
        harmony.PatchAll(typeof(MiscellaneousScriptPatcher));

        try
        {
            var handoff = AccessTools.Method(typeof(Body), "HandleClimbing");
            if (handoff != null)
                harmony.Patch(handoff, transpiler: new HarmonyMethod(typeof(LadderHandoff), nameof(LadderHandoff.Transpiler)));
        }
        catch (Exception ex)
        {
            Logger?.LogWarning($"More Structures could not patch ladder handoff; ladder transitions may not chain: {ex.Message}");
        }

        var customItemUpdate = AccessTools.Method(typeof(CustomItemBehaviour), "Update");
        var customItemGuardPrefix = AccessTools.Method(typeof(GuardMalformedCustomItemBehaviourPatch), nameof(GuardMalformedCustomItemBehaviourPatch.Prefix));
        var customItemGuardFinalizer = AccessTools.Method(typeof(GuardMalformedCustomItemBehaviourPatch), nameof(GuardMalformedCustomItemBehaviourPatch.Finalizer));
        if (customItemUpdate != null && customItemGuardPrefix != null && customItemGuardFinalizer != null)
            harmony.Patch(customItemUpdate, prefix: new HarmonyMethod(customItemGuardPrefix), finalizer: new HarmonyMethod(customItemGuardFinalizer));
    }

    // --- ScrapEater: much larger pickup range ---
    [HarmonyPatch(typeof(ScrapEaterScript), "OnUse")]
    public static class IncreaseScrapRangePatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (var instruction in instructions)
            {
                // Every float literal exactly 2.0 in OnUse becomes 6.0, not only one used as a
                // range; other constants are left alone.
                if (instruction.opcode == OpCodes.Ldc_R4 && (float)instruction.operand == 2.0f)
                    instruction.operand = 6.0f;
                yield return instruction;
            }
        }
    }

    // --- Browser input: when the panel is open, stop other game input ---
    [HarmonyPatch(typeof(PlayerCamera), "HandleInput")]
    public static class BlockPlayerInputWhileStructureBrowserVisiblePatch
    {
        /// <summary>
        /// Returning false skips PlayerCamera.HandleInput entirely for as long as the browser is
        /// visible.
        /// </summary>
        public static bool Prefix()
        {
            return !CommunityStructureBrowserUI.IsVisible;
        }
    }

    [HarmonyPatch(typeof(PauseHandler), "Update")]
    public static class KeepGameTimeFrozenWhileStructureBrowserVisiblePatch
    {
        public static bool Prefix()
        {
            // Keyed to IsTimeFrozen rather than IsVisible; nothing in PauseHandler.Update runs
            // until the freeze ends.
            return !CommunityStructureBrowserUI.IsTimeFrozen;
        }
    }

    // --- Malformed custom item behaviours: suppress only the missing-child startup crash ---
    [HarmonyPatch(typeof(CustomItemBehaviour), "Update")]
    public static class GuardMalformedCustomItemBehaviourPatch
    {
        public static bool Prefix(CustomItemBehaviour __instance)
        {
            if (__instance == null || __instance.transform == null)
                return true;

            var item = __instance.GetComponent<Item>();
            if (item == null)
                return true;

            // A null id becomes empty, so all id-less items share one entry.
            string itemId = item.id ?? string.Empty;

            // Items that have children are not affected by the missing-child crash.
            if (__instance.transform.childCount > 0)
                return true;
            // Update is skipped only for ids the finalizer has already recorded, so the first
            // failure of each id still reaches the finalizer.
            if (!ItemsMissingRequiredChildZero.Contains(itemId))
                return true;

            LoggedMalformedCustomItemIds.Add(itemId);
            return false;
        }

        /// <summary>
        /// Returning null swallows the exception and returning it rethrows. Only a UnityException
        /// whose message contains the child-out-of-bounds text is swallowed, and with a null
        /// instance it is swallowed without recording anything.
        /// </summary>
        public static Exception Finalizer(CustomItemBehaviour __instance, Exception __exception)
        {
            if (__exception == null)
                return null;

            if (!(__exception is UnityException))
                return __exception;

            string message = __exception.Message ?? string.Empty;
            if (message.IndexOf("Transform child out of bounds", StringComparison.OrdinalIgnoreCase) < 0)
                return __exception;

            if (__instance == null)
                return null;

            var item = __instance.GetComponent<Item>();
            string itemId = item != null ? (item.id ?? string.Empty) : "<unknown>";
            // The id is recorded only when the object has no children; with children, the error is
            // passed on.
            if (__instance.transform != null && __instance.transform.childCount <= 0)
            {
                ItemsMissingRequiredChildZero.Add(itemId);
                LoggedMalformedCustomItemIds.Add(itemId);
                return null;
            }

            return __exception;
        }
    }
}

internal static class LadderHandoff
{
    /// <summary>
    /// Finds the first stfld to climbableProgress that comes right after an add and inserts
    /// TryHandoff(this) after it. If no such pair exists it throws, and Initialize logs a warning
    /// and HandleClimbing is left unpatched.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
    {
        var codes = new System.Collections.Generic.List<CodeInstruction>(instructions);
        FieldInfo progressField = AccessTools.Field(typeof(Body), nameof(Body.climbableProgress));
        for (int i = 1; i < codes.Count; i++)
        {
            if (codes[i].opcode == OpCodes.Stfld && Equals(codes[i].operand, progressField) &&
                codes[i - 1].opcode == OpCodes.Add)
            {
                codes.InsertRange(i + 1, new[]
                {
                    new CodeInstruction(OpCodes.Ldarg_0),
                    new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(LadderHandoff), nameof(TryHandoff)))
                });
                return codes;
            }
        }
        throw new InvalidOperationException("More Structures: climbing progress integration was not found.");
    }

    internal static void TryHandoff(Body body)
    {
        // Acts only on the player's body (PlayerCamera.main.body), and only while it is standing.
        if (PlayerCamera.main == null || PlayerCamera.main.body != body || !body.standing)
            return;
        var ladders = Climbable.allClimbables;
        if (ladders == null)
            return;
        // Bounded by the ladder count, so chained handoffs cannot loop forever.
        for (int hops = 0; hops < ladders.Count; hops++)
        {
            var current = body.currentClimbable;
            if (!IsVertical(current))
                return;
            bool upward = body.climbVelocity > 0f && body.climbableProgress >= current.totalLength;
            bool downward = body.climbVelocity < 0f && body.climbableProgress <= 0f;
            if (!upward && !downward)
                return;

            // IsVertical makes points[1] the top, so climbing up leaves from the top and meets a
            // candidate's bottom point, and climbing down does the reverse.
            Vector2 end = current.points[upward ? 1 : 0];
            Climbable next = null;
            float bestAlignment = float.MaxValue;
            float progress = 0f;
            foreach (var candidate in ladders)
            {
                if (candidate == current || !IsVertical(candidate))
                    continue;
                Vector2 contact = candidate.points[downward ? 1 : 0];
                // The gap is measured in the direction of the climb. A candidate is accepted with
                // a gap from -0.05 to 0.75 and at most 0.4 sideways, the smallest gap wins and
                // ties go to the first. Example: leaving a top at (2, 5), a bottom at (2.1, 5.3)
                // gives a gap of 0.3 and is kept, so a later bottom at (2, 5.6) with a gap of 0.6
                // is rejected.
                float vertical = upward ? contact.y - end.y : end.y - contact.y;
                if (vertical < -0.05f || vertical > 0.75f ||
                    Mathf.Abs(contact.x - end.x) > 0.4f || vertical >= bestAlignment)
                    continue;
                next = candidate;
                bestAlignment = vertical;
                progress = upward ? 0f : candidate.totalLength;
            }
            if (next == null)
                return;
            body.currentClimbable = next;
            // Entry is at the bottom going up and at the top going down, nudged 0.0001 inside so
            // progress sits strictly between the new ladder's ends.
            body.climbableProgress = upward
                ? Mathf.Max(0.0001f, progress)
                : Mathf.Min(next.totalLength - 0.0001f, progress);
        }
    }

    /// <summary>
    /// Vertical means active, exactly two points, length over 0.001, second point higher than the
    /// first, and at most 0.15 horizontal drift between them.
    /// </summary>
    private static bool IsVertical(Climbable ladder)
    {
        return ladder != null && ladder.isActiveAndEnabled && ladder.points != null &&
            ladder.points.Count == 2 && ladder.totalLength > 0.001f &&
            ladder.points[1].y > ladder.points[0].y &&
            Mathf.Abs(ladder.points[1].x - ladder.points[0].x) <= 0.15f;
    }
}
