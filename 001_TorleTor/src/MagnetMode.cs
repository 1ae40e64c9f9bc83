namespace TorleTor
{
    /// <summary>
    /// Track the magnetic reader takes the ID from (MagnetMode parameter).
    /// </summary>
    public enum MagnetMode
    {
        Track1 = 0,
        Track2 = 1
    }
}
