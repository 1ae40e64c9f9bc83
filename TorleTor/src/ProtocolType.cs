/*
 * Communication protocol selectors numbered 0 to 11; each value is set explicitly and none
 * repeats.
 */
namespace TorleTor
{
    public enum ProtocolType
    {
        RS232 = 0,
        RS485 = 1,
        RS485_AccessControl = 2,
        Suprema = 3,
        Bio = 4,
        RS485_GPS = 5,
        Hdlc = 6,
        GNetPlusMifare = 7,
        Zk = 8,
        SilkId = 9,
        Fuge = 10,
        FugeF = 11
    }
}
