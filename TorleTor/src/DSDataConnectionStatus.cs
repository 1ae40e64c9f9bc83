namespace TorleTor
{
    /// <summary>
    /// Data connection letter of a Tibbo echo reply: '*', 'A', 'O', 'C', 'U', 'R', 'F', 'L'.
    /// </summary>
    public enum DSDataConnectionStatus
    {
        Closed,
        SendingARPOrEstablishingPPPLink,
        BeingEstablished,
        TCPConnectionEstablishedOrBeingClosed,
        UDPConnectionEstablished,
        ResetByRemoteHost,
        LinkServerLoginFailed,
        LinkServerLoginInProgress
    }
}
