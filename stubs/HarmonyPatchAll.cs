// Stands in for one overload of the Harmony fork that BepInEx ships: PatchAll(Type), which
// Lib.Harmony lacks. It hands on to Lib.Harmony, so the real patch goes on the real method.
using System;

namespace HarmonyLib
{
    public static class HarmonyPatchAll
    {
        /// <summary>Applies the patches of one annotated class.</summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
