// Small working replacement of the HarmonyX member that BepInEx ships and the plug-in calls
// (UnpatchSelf), handed on to the real Lib.Harmony package.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
