namespace TorleTor
{
    /// <summary>
    /// Which records get their photo read along with them.
    /// </summary>
    public enum ClockGetIoImagesState
    {
        None = 0,
        All = 1,
        CardsOnly = 2
    }
}
