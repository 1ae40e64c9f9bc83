namespace TorleTor
{
    /// <summary>
    /// Error letter of a Tibbo echo reply: '*', 'E', 'N'.
    /// </summary>
    public enum DSErrorStatus
    {
        NoErrorsDetected,
        RunningInTheErrorMode,
        EthernetPortFailure
    }
}
