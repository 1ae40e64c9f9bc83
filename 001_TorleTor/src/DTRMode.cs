namespace TorleTor
{
    /// <summary>
    /// Program mode (DTR) of a Tibbo device server, sent as its number ("SDT0").
    /// </summary>
    public enum DTRMode
    {
        /// <summary>DTR is serviced as standard</summary>
        Standard = 0,
        /// <summary>Always in programming mode, programmed through the serial port</summary>
        AlwaysProgramming = 1,
        /// <summary>Enters and leaves programming mode by a command from the host over the data connection</summary>
        ProgrammingByCommand = 2
    }
}
