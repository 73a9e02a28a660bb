/*
 * Declares the plug-in's configuration entries through helper methods on Launch, which bind each
 * one as a locking, synchronized or local setting. The entries are created in the constructor and
 * kept in read-only fields, so one instance holds the handles that other code reads.
 */
using BepInEx.Configuration;

namespace PlayerColors
{
    sealed class RaceCustomizationConfig
    {
        /// <summary>
        /// Bound through LockingConfig, while the next two use SyncedConfig and the last two use
        /// LocalConfig. The helper chosen decides how each value is registered.
        /// </summary>
        internal readonly ConfigEntry<bool> LockConfiguration;
        internal readonly ConfigEntry<bool> EnableCustomRaces;
        internal readonly ConfigEntry<bool> EnableTattoos;
        internal readonly ConfigEntry<bool> EnableDebugDiagnostics;
        internal readonly ConfigEntry<float> ClothHelmetUniformScale;

        internal RaceCustomizationConfig(Launch plugin)
        {
            LockConfiguration = plugin.LockingConfig("1 - General", "Lock Configuration", true, new ConfigDescription(
                "When true, connected clients use the server value for synchronized race settings."));
            EnableCustomRaces = plugin.SyncedConfig("1 - General", "Enable Custom Races", true, new ConfigDescription(
                "Enables custom race selection. When disabled, race controls are hidden and every player is rendered as the default Human race without deleting the stored race selection."));
            EnableTattoos = plugin.SyncedConfig("1 - General", "Enable Tattoos", true, new ConfigDescription(
                "Shows and enables the Tattoo selector. The selector is available even when no tattoo textures are installed, in which case the only choice is None. Disable this for a release that should hide the unfinished tattoo feature; stored tattoo selections are preserved."));
            // A local entry, so each client keeps its own value. It defaults to off.
            EnableDebugDiagnostics = plugin.LocalConfig("9 - Diagnostics", "Enable Debug Diagnostics", false, new ConfigDescription(
                "Enables verbose startup, asset, compatibility, UI and model diagnostics, and repeated warnings. Disabled by default: routine messages are silent, real warnings appear once per code location per game process, and errors remain visible. Enable temporarily for troubleshooting."));
            // AcceptableValueRange keeps the multiplier between 0.75 and 1.50. The default of 1.0
            // leaves the automatic fit unchanged.
            ClothHelmetUniformScale = plugin.LocalConfig("4 - Race Fit", "Cloth Helmet Uniform Scale", 1.0f, new ConfigDescription(
                "Uniform extra size multiplier used only for runtime-scale-preserved head items on custom races. HelmetPointyHat is a guaranteed exception and uses a shape-preserving compensation wrapper that removes non-uniform Head/Neck race shear while retaining overall race/height scale. Similar cloth/MagicaCloth-style head items are still detected automatically from both the live attachment and source prefab. 1.0 keeps the automatic fit; increase slightly (for example 1.03-1.08) only if extra clearance is needed. Position and rotation are not changed.",
                new AcceptableValueRange<float>(0.75f, 1.50f)));
        }
    }
}
