namespace TorleTor
{
    /// <summary>
    /// Values of the module's baud rate parameter (113) for each <see cref="BaudRate"/>.
    /// </summary>
    public enum BaudRateParameter
    {
        Baud9600 = 0x31,
        Baud19200 = 0x32,
        Baud38400 = 0x33,
        Baud57600 = 0x34,
        Baud115200 = 0x35
    }
}
