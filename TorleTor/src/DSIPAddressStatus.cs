namespace TorleTor
{
    /// <summary>
    /// IP address letter of a Tibbo echo reply: '*', 'I', 'M'.
    /// </summary>
    public enum DSIPAddressStatus
    {
        NotObtainedYet,
        ObtainedViaDHCP,
        FixedSetManually
    }
}
