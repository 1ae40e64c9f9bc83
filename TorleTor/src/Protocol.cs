using System.Collections.Generic;
using System.Text;

namespace TorleTor
{
    /// <summary>
    /// Framing of the commands sent to a device and of its replies. This base sends a command as it is (code page 1252
    /// for text) and takes whatever arrived as one reply; the protocol classes override the framing they define.
    /// </summary>
    public class Protocol
    {
        public virtual byte[] EncodePacket(string command)
        {
            return EncodePacket(Encoding.GetEncoding(1252).GetBytes(command));
        }

        public virtual byte[] EncodePacket(byte[] command)
        {
            return command;
        }

        /// <summary>
        /// Turns a received reply into its data in place; false when the reply is not valid for this protocol.
        /// </summary>
        public virtual bool DecodePacket(ref byte[] buffer)
        {
            return true;
        }

        /// <summary>
        /// The data carried by a text reply.
        /// </summary>
        public virtual string GetPacketData(string packet)
        {
            return packet ?? string.Empty;
        }

        /// <summary>
        /// Finds the whole packets in the received bytes: startBytes and endBytes hold the index of each packet's first and
        /// last byte, and each item of the result pairs an index into startBytes with one into endBytes. This base takes
        /// all the bytes as one packet; standardLength 0 means packets of any length.
        /// </summary>
        public virtual List<List<int>> ProcessRecievedData(byte[] recievedBytesRepository, bool packetRecieveMode, out List<int> startBytes, out List<int> endBytes, out int standardLength)
        {
            startBytes = new List<int>();
            endBytes = new List<int>();
            standardLength = 0;
            var startEndRes = new List<List<int>>();
            if (recievedBytesRepository.Length > 0)
            {
                startBytes.Add(0);
                endBytes.Add(recievedBytesRepository.Length - 1);
                startEndRes.Add(new List<int> { 0, 0 });
            }
            return startEndRes;
        }
    }
}
