namespace PlayerColors
{
    /// <summary>
    /// Extra race objects that a race donor may carry beside its skeleton.
    /// </summary>
    public enum RaceExtraSlot
    {
        Ears,
        Tusks,
        Horns
    }
}
