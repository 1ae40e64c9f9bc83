/*
 * Mifare value-block operation codes: decrement is 192 and increment is 193.
 */
namespace TorleTor
{
    public enum MifareOperation
    {
        MFDecrement = 192,
        MFIncrement = 193
    }
}
