/*
 * Stand-in for HarmonyX's Harmony.UnpatchSelf(): Lib.Harmony has no such member, so this
 * extension hands on to its UnpatchAll(id), which removes only the patches made under this id.
 */
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
