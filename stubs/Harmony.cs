// Stand-in for the two calls that the plugin loader's fork of Harmony adds to Lib.Harmony.
using System;

namespace HarmonyLib {
    public static class LoaderHarmonyExtensions {
        public static void PatchAll(this Harmony harmony, Type type) {
            harmony.CreateClassProcessor(type).Patch();
        }

        public static void UnpatchSelf(this Harmony harmony) {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
