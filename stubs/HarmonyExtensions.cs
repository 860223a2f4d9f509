// Stand-in: Lib.Harmony has no Harmony.PatchAll(Type); the plugin calls that form, so this
// one-method extension patches the single annotated class the way PatchAll does for each class.
namespace HarmonyLib
{
    public static class HarmonyPatchAllTypeExtension
    {
        public static void PatchAll(this Harmony harmony, System.Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
