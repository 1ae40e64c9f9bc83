namespace TorleTor;

/// <summary>
/// There are three types of HDLC Packets.
/// </summary>
public enum HdlcPacketType
{
    /// <summary>
    /// Only three sizes exist; code that switches on this type has to handle all three.
    /// </summary>
    Small,
    Medium,
    Large
}
