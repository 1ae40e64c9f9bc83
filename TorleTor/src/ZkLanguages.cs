/*
 * Language codes: Unknown 0, English 1, Persian 2.
 */
namespace TorleTor
{
    public enum ZkLanguages
    {
        Unknown = 0,
        English = 1,
        Persian = 2
    }
}
