// Stand-in for the two members of the plug-in loader's own Harmony build that Lib.Harmony lacks.
// Both hand on to Lib.Harmony; Harmony itself is the real package.
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
