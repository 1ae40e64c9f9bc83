namespace TorleTor
{
    /// <summary>
    /// Codes of the R2 access controller's parameters, the second byte of its read and write parameter commands.
    /// </summary>
    public enum AccessControlR2Parameters : byte
    {
        DaylightSaving = 1,
        DeviceAddress = 2,
        BaudRate = 3,
        CalendarType = 4
    }
}
