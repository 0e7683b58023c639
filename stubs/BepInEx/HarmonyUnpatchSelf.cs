// Stand-in for BepInEx, written for this project: the Harmony.UnpatchSelf extension that the
// loader's Harmony build has and Lib.Harmony 2.4.3 lacks.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Removes every patch this Harmony instance applied.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
