/*
 * An empty Hardware subclass that adds no members of its own.
 */
namespace TorleTor
{
    public class Reader : Hardware
    {
    }
}
