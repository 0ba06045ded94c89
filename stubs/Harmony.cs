// Stand-in for the one member of the loader's Harmony build that Lib.Harmony lacks.
namespace HarmonyLib
{
public static class HarmonyExtensions { public static void UnpatchSelf(this Harmony harmony){harmony.UnpatchAll(harmony.Id);} }
}
