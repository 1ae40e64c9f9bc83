namespace TorleTor
{
    /// <summary>
    /// What the Mifare reader takes as the ID (MifareMode parameter): the card serial or a sector block.
    /// </summary>
    public enum MifareMode
    {
        SerialNumber = 0,
        SectorBlock = 1
    }
}
