namespace TorleTor
{
    /// <summary>
    /// Line speeds of a fingerprint module, in bits per second.
    /// </summary>
    public enum BaudRate
    {
        Baud9600 = 9600,
        Baud19200 = 19200,
        Baud38400 = 38400,
        Baud57600 = 57600,
        Baud115200 = 115200
    }
}
