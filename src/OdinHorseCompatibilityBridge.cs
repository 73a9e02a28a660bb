using System;
using System.Reflection;
using HarmonyLib;

namespace PlayerColors
{
    /// <summary>
    /// Reaches the OdinHorse plug-in by reflection to tell whether a player rides one of its horses.
    /// </summary>
    internal static class OdinHorseCompatibilityBridge
    {
        private static MethodInfo _isRiding;

        internal static void Initialize()
        {
            try
            {
                Type horse = CompatibilityManager.FindPluginType(CompatibilityManager.OdinHorseGuid, "OdinHorse.Horse");
                _isRiding = horse != null ? AccessTools.Method(horse, "IsRiding", new Type[] { typeof(Player) }) : null;
            }
            catch (Exception)
            {
                _isRiding = null;
            }

            if (_isRiding == null)
                Launch.LogWarningOnce("Compatibility/OdinHorseCompatibilityBridge.cs:1",
                    "BralaTor: OdinHorse riding state could not be reached; mounted detection falls back to the attach point's parents.");
        }

        /// <summary>
        /// Returns false when the bridge can't tell; the caller then falls back to its own check.
        /// </summary>
        internal static bool TryIsMounted(Player player, out bool mounted)
        {
            mounted = false;
            if (_isRiding == null || player == null) return false;
            try
            {
                mounted = (bool)_isRiding.Invoke(null, new object[] { player });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
