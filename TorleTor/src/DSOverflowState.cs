namespace TorleTor
{
    /// <summary>
    /// Buffer overflow letter of a Tibbo echo reply: '*' or 'E' (Ethernet to serial), '*' or 'S' (serial to Ethernet).
    /// </summary>
    public enum DSOverflowState
    {
        NoOverflow,
        OverflowDetected
    }
}
