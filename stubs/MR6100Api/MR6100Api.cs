// Stand-in for the MR6100 UHF reader vendor SDK: only the members UHFControler calls. It talks a line protocol to the
// reader stand-in (stubs/Devices/Uhf): "VER" -> "<major> <minor>", "INV" -> the EPCs in the field, 12 bytes each in hex.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace MR6100Api
{
    public class MR6100Api
    {
        public const int SUCCESS_RETURN = 0;
        /// <summary>A command that got no answer: the link to the reader is broken.</summary>
        public const int ERR_SCMND_FAIL = 2009;

        /// <summary>1 once a reader was reached over TCP.</summary>
        public static int PortType;

        private TcpClient _client;
        private StreamReader _reader;
        private StreamWriter _writer;

        public bool isNetWorkConnect(string ip)
        {
            return IPAddress.TryParse(ip, out _);
        }

        public int TcpConnectReader(string ip, int port)
        {
            try
            {
                TcpCloseConnect();
                _client = new TcpClient(ip, port) { ReceiveTimeout = 5000 };
                var stream = _client.GetStream();
                _reader = new StreamReader(stream);
                _writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
                PortType = 1;
                return SUCCESS_RETURN;
            }
            catch (Exception)
            {
                return ERR_SCMND_FAIL;
            }
        }

        public int TcpCloseConnect()
        {
            _client?.Close();
            _client = null;
            return SUCCESS_RETURN;
        }

        public int GetFirmwareVersion(byte readerAddr, ref byte major, ref byte minor)
        {
            var reply = Ask("VER");
            if (reply == null)
                return ERR_SCMND_FAIL;
            var parts = reply.Split(' ');
            major = byte.Parse(parts[0]);
            minor = byte.Parse(parts[1]);
            return SUCCESS_RETURN;
        }

        /// <summary>
        /// Fills one row per tag: [i,1] = times read, [i,2..13] = the 12-byte EPC.
        /// </summary>
        public int EpcMultiTagIdentify(byte readerAddr, ref byte[,] tagData, ref int tagCount, ref byte flag)
        {
            var reply = Ask("INV");
            if (reply == null)
                return ERR_SCMND_FAIL;
            tagCount = 0;
            foreach (var epc in reply.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (tagCount == tagData.GetLength(0))
                    break;
                tagData[tagCount, 1] = 1;
                for (int j = 0; j < 12; j++)
                    tagData[tagCount, 2 + j] = Convert.ToByte(epc.Substring(j * 2, 2), 16);
                tagCount++;
            }
            return SUCCESS_RETURN;
        }

        private string Ask(string command)
        {
            try
            {
                if (_client == null)
                    return null;
                _writer.WriteLine(command);
                return _reader.ReadLine();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
