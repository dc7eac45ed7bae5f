// Stand-in for the one call the add-on makes into HarmonyX, the Harmony build that BepInEx ships, which
// Lib.Harmony lacks: UnpatchSelf removes the patches made under this instance's id.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
