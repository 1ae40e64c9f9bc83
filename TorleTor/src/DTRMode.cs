namespace TorleTor
{
    /// <summary>
    /// Program mode (DTR) of a Tibbo device server, sent as its number ("SDT2").
    /// </summary>
    public enum DTRMode
    {
        /// <summary>Enters and leaves programming mode by a command from the host over the data connection</summary>
        ProgrammingByCommand = 2
    }
}
