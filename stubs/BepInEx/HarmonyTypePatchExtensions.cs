// Stand-in for HarmonyX's Harmony.PatchAll(Type) (HarmonyLib), as an extension over Lib.Harmony:
// applies the Harmony patches that one type declares, including method-level
// [HarmonyPatch(typeof(X), "M")] patches in a class without a class-level [HarmonyPatch].
using System;

namespace HarmonyLib
{
    public static class HarmonyTypePatchExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
