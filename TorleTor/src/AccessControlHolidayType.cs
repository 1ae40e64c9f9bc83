namespace TorleTor
{
    /// <summary>
    /// What a holiday table makes of a day (2 bits on the wire): a plain day of its weekday, or a holiday of one of the
    /// three kinds that time zones give their own sections to (AccessControlDayType.Holiday1-3).
    /// </summary>
    public enum AccessControlHolidayType
    {
        None = 0,
        Holiday1 = 1,
        Holiday2 = 2,
        Holiday3 = 3
    }
}
