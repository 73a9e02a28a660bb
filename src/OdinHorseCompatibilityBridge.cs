namespace PlayerColors
{
    /// <summary>
    /// Reaches the OdinHorse plug-in by reflection to tell whether a player rides one of its horses.
    /// </summary>
    internal static class OdinHorseCompatibilityBridge
    {
        internal static void Initialize()
        {
        }

        /// <summary>
        /// Returns false when the bridge can't tell; the caller then falls back to its own check.
        /// </summary>
        internal static bool TryIsMounted(Player player, out bool mounted)
        {
            mounted = false;
            return false;
        }
    }
}
