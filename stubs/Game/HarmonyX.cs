// Stand-in for HarmonyX's UnpatchSelf, which Lib.Harmony lacks: it hands on to Lib.Harmony.
namespace HarmonyLib;

public static class HarmonyX
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
