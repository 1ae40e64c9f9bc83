/*
 * Mifare key selectors: KeyA is 0x60 and KeyB is 0x61.
 */
namespace TorleTor
{
    public enum MifareDeviceKeyType
    {
        KeyA = 0x60,
        KeyB = 0x61
    }
}
