namespace TorleTor
{
    /// <summary>
    /// ID format of the text-protocol clocks (RPXR/WPXR).
    /// </summary>
    public enum ClockIdFormat
    {
        ID35 = 0,
        ID6H = 1,
        ID8 = 2
    }
}
