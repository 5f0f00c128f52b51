// HarmonyX.cs — STAND-IN for the one member of BepInEx's HarmonyX that TextureToolbox calls and
// Lib.Harmony lacks: PatchAll(Type), handed on to Lib.Harmony's class processor.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Applies the [HarmonyPatch] methods of one class.
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
