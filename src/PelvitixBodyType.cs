namespace PlayerColors
{
    /// <summary>
    /// Player model slots. Male and Female are the game's own models 0 and 1; the others are the
    /// custom body meshes in VisEquipment.m_models slots 2..11.
    /// </summary>
    public enum PelvitixBodyType
    {
        Male = 0,
        Female = 1,
        Male2 = 2,
        Male3 = 3,
        Male4 = 4,
        Male5 = 5,
        Female2 = 6,
        Female3 = 7,
        Female4 = 8,
        Female5 = 9,
        Male6 = 10,
        Female6 = 11
    }
}
