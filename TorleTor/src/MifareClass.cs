/*
 * Mifare card class codes; each value is set explicitly, not in size order.
 */
namespace TorleTor
{
    public enum MifareClass
    {
        MIFARE_1K = 1024,
        MIFARE_4K = 512,
        MIFAREDesfire = 17411,
        MIFAREUltraLight = 17408
    }
}
