namespace TorleTor
{
    /// <summary>
    /// The one-byte result of an HDLC command: the first byte of the reply, cast.
    /// </summary>
    public enum HdlcResults
    {
        Success = 0,
        Error = 1,
        NoData = 2
    }
}
