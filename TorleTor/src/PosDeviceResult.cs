namespace TorleTor
{
    /// <summary>
    /// The status byte that starts a POS terminal's reply. Any other value is an error or, for records and cards, "none".
    /// </summary>
    public enum PosDeviceResult : byte
    {
        Success = 0,
        ServiceOpen = 1
    }
}
