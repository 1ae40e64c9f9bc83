/*
 * Network module kinds backed by int; Tibbo (0) is the only member.
 */
namespace TorleTor
{
    public enum NetworkModuleType : int
    {
        Tibbo = 0
    }
}
