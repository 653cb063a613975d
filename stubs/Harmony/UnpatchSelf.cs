// Stand-in for HarmonyX's Harmony.UnpatchSelf(), which the served Lib.Harmony lacks.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        /// <summary>Removes every patch this Harmony instance (its id) made.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
