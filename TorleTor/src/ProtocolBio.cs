/*
 * Protocol subclass with an empty constructor and no members of its own.
 */
namespace TorleTor
{
    public class ProtocolBio : Protocol
    {
        public ProtocolBio()
        {
        }
    }
}
