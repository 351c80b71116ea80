// Stand-in for two HarmonyX members that the plugin calls and Lib.Harmony (the served Harmony)
// lacks. Everything else of Harmony is the real Lib.Harmony package.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Applies the annotated patches of that one class.</summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }

        /// <summary>Removes every patch that this Harmony id applied.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
