namespace TorleTor
{
    /// <summary>
    /// The four sections (from-to times) of a day of an R2 time zone, in the order of the time zone frame.
    /// </summary>
    public enum AccessControlDaySection
    {
        First,
        Second,
        Third,
        Fourth
    }
}
