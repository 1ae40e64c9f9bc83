namespace TorleTor
{
    /// <summary>
    /// The months of an R2 holiday table, in the calendar that the controller keeps (AccessControlR2.GetCalendarType), in
    /// the order of the holiday table frame.
    /// </summary>
    public enum AccessControlMonthType
    {
        Month1,
        Month2,
        Month3,
        Month4,
        Month5,
        Month6,
        Month7,
        Month8,
        Month9,
        Month10,
        Month11,
        Month12
    }
}
