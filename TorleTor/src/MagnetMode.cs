namespace TorleTor
{
    /// <summary>
    /// Track the magnetic reader takes the ID from (MagnetMode parameter); the code names none of its values.
    /// </summary>
    public enum MagnetMode
    {
    }
}
