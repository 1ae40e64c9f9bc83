/*
 * Serial parity modes 0 to 4, running Off, Even, Odd, Mark, Space.
 */
namespace TorleTor
{
    public enum ParityMode
    {
        Off = 0,
        Even = 1,
        Odd = 2,
        Mark = 3,
        Space = 4
    }
}
