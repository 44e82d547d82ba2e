namespace VallaTec
{
    /// <summary>
    /// The tank kinds. The numbers are fixed by the casts in WW2TankRuntime.KindFromBlueprint.
    /// </summary>
    public enum WW2TankKind
    {
        PanzerIV = 0,
        Sherman = 1,
        T34 = 2,
        IS2 = 3,
        Panther = 4,
        TigerI = 5,
        StuGIII = 6,
        PanzerII = 7,
        PanzerIII = 8,
        Panzer38t = 9,
        CharB1Bis = 10,
        MatildaII = 11,
        TigerII = 12,
        BT7 = 13,
        KV1 = 14,
        T34L11 = 15,
        Sherman76 = 16,
        Firefly = 17,
        KV2 = 18
    }

    /// <summary>
    /// A tank spawner's tier. The number is the spawn interval in seconds.
    /// </summary>
    internal enum TankSpawnerTier
    {
        Light = 30,
        Medium = 45,
        Heavy = 60
    }
}
