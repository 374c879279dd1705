// Stand-in for HarmonyX's Harmony.PatchAll(Type), which Lib.Harmony lacks: the same work through Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyXPatchAll
    {
        public static void PatchAll(this Harmony harmony, System.Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
