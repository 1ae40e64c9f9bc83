/*
 * Reader kinds; enmContactless is 1, so enmMifare takes 2.
 */
namespace TorleTor
{
    public enum ReaderType
    {
        enmContactless = 1,
        enmMifare
    }
}
