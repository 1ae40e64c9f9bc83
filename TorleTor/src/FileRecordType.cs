namespace TorleTor
{
    /// <summary>
    /// The device whose record file StFile.GetRecordsFromFile reads; each kind has its own line layout.
    /// </summary>
    public enum FileRecordType
    {
        Face160,
        Face120,
        Face110,
        Face710,
        StShine,
        StVision,
        StPro,
        StProR2,
        StElite,
        StFace122,
        EClock_E500,
        EClock_E512
    }
}
