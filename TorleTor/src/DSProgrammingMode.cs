namespace TorleTor
{
    /// <summary>
    /// Programming mode letter of a Tibbo echo reply: '*', 'S', 'U', 'T'.
    /// </summary>
    public enum DSProgrammingMode
    {
        None,
        Serial,
        OutOfBandUDP,
        InbandTCPOrCommandPhaseTCP
    }
}
