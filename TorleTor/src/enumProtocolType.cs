/*
 * Transport selectors: TCP/IP 0, UDP 1, GPRS 2.
 */
namespace TorleTor
{
    public enum enumProtocolType
    {
        PROTOCOL_TCPIP = 0,
        PROTOCOL_UDP = 1,
        PROTOCOL_GPRS = 2,
    }
}
