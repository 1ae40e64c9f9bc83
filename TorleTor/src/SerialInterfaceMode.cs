/*
 * Serial duplex modes: full 0, half 1, automatic 2.
 */
namespace TorleTor
{
    public enum SerialInterfaceMode
    {
        FullDuplex = 0,
        HalfDuplex = 1,
        Automatic = 2
    }
}
