namespace PlayerColors
{
    /// <summary>
    /// Brackets the Windstrides bow pose with the race hooks of BrivovelPlayerCustomization.
    /// </summary>
    internal static class WindstridesCompatibilityBridge
    {
        internal static void Install()
        {
        }
    }
}
