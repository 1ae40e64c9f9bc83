/*
 * Baud rate codes start at 3, so BPS_115200 takes 7.
 */
namespace TorleTor
{
    public enum enumBaudrate
    {
        BPS_9600 = 3,
        BPS_19200,
        BPS_38400,
        BPS_57600,
        BPS_115200
    }
}
