namespace TorleTor
{
    /// <summary>
    /// Serial baud rate of a Tibbo device server, sent as its number ("SBR3") and read back from "GBR" ("A3").
    /// The codes from 9600 on are those of enumBaudrate.
    /// </summary>
    public enum BaudrateMode
    {
        B300 = 0,
        B9600 = 3,
        B19200 = 4,
        B38400 = 5,
        B57600 = 6,
        B115200 = 7
    }
}
