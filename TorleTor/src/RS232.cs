namespace TorleTor
{
    /// <summary>
    /// Text protocol of the clocks on a point-to-point line: a command is its text and a carriage return; a reply is its
    /// text, ended by a carriage return where the reply has no fixed length.
    /// </summary>
    public class RS232 : Protocol
    {
        public override byte[] EncodePacket(string command)
        {
            return base.EncodePacket(command + "\r");
        }

        public override string GetPacketData(string packet)
        {
            return (packet ?? string.Empty).TrimEnd('\r', '\n');
        }
    }
}
