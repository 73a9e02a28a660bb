// Stand-in for HarmonyX's additions to Harmony (HarmonyX ships with BepInEx): UnpatchSelf.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch made by this Harmony instance (its Id), and no other.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            if (harmony == null) throw new System.ArgumentNullException(nameof(harmony));
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
