namespace TorleTor
{
    /// <summary>
    /// Bits per byte on the serial port of a Tibbo device server, sent as its number ("SBB1").
    /// </summary>
    public enum BitsPerByteMode
    {
        Bits8 = 1
    }
}
