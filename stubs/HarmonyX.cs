// Stand-in for the one member of HarmonyX that Lib.Harmony lacks (HarmonyX can't be had here).
using HarmonyLib;

public static class HarmonyXExtensions
{
    /// <summary>Removes the patches made under this Harmony instance's id.</summary>
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
