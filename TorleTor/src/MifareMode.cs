namespace TorleTor
{
    /// <summary>
    /// What the Mifare reader takes as the ID (MifareMode parameter); the code names none of its values.
    /// </summary>
    public enum MifareMode
    {
    }
}
