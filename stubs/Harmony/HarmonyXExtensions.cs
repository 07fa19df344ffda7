// Stand-in for two HarmonyX members that Lib.Harmony 2.4.3 lacks: Harmony.UnpatchSelf() and Harmony.PatchAll(Type),
// as extensions handing on to Lib.Harmony's UnpatchAll(Id) and CreateClassProcessor(type).Patch().
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch made by this Harmony id, and only those.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }

        /// <summary>Applies the [HarmonyPatch] methods of one class.</summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
