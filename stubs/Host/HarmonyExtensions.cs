// Stand-in for HarmonyX's extra member (HarmonyLib): UnpatchSelf, handed on to Lib.Harmony.
namespace HarmonyLib;

public static class HarmonyExtensions
{
    /// <summary>Removes only the patches made under this instance's id.</summary>
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
