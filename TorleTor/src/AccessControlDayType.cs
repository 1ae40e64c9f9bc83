namespace TorleTor
{
    /// <summary>
    /// The kinds of day that a time zone of the R2 access controller gives sections to: the days of the week, and the three
    /// kinds of holiday that a holiday table marks. The order is the order of the time zone frame.
    /// </summary>
    public enum AccessControlDayType
    {
        Saturday,
        Sunday,
        Monday,
        Tuesday,
        Wednesday,
        Thursday,
        Friday,
        Holiday1,
        Holiday2,
        Holiday3
    }
}
