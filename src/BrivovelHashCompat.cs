namespace PlayerColors
{
    /// <summary>
    /// The game's stable string hash, used for prefab and item table keys and network keys.
    /// </summary>
    public static class BrivovelHashCompat
    {
        public static int StableHash(string text)
        {
            return text.GetStableHashCode();
        }
    }
}
