/*
 * Template format codes; ZK is 0x30 and Unkown (0) is the fallback value.
 */
namespace TorleTor.Enum
{
    public enum ZkTemplateFormat
    {
        ZK = 0x30,
        Ansi378 = 0x32,
        ISO19794_2 = 0x33,
        Unkown=0
    }
}
