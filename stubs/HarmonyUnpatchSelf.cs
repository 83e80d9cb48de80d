// Stand-in for UnpatchSelf of the Harmony fork that BepInEx ships; Lib.Harmony does the work.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        // The id matters: UnpatchAll() without it removes every owner's patches.
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
