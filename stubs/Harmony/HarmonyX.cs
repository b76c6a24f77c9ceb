// Stand-in for HarmonyX's Harmony.UnpatchSelf (BepInEx ships HarmonyX; the Lib.Harmony package used here
// lacks that member); not part of the plugin. It hands on to Lib.Harmony's UnpatchAll for this instance's id.
namespace HarmonyLib;

public static class HarmonyXExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
