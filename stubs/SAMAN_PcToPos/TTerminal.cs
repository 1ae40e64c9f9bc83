// Stand-in for the Saman POS SDK: TTerminal sends the request XML to the POS terminal on a serial port (one line, UTF-8)
// and raises XMLReceived with the line the terminal answers.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace SAMAN_PcToPos
{
    public class XmlReceivedEventArgs : EventArgs
    {
        public XmlReceivedEventArgs(string xml)
        {
            Xml = xml;
        }

        /// <summary>The terminal's reply.</summary>
        public string Xml { get; private set; }
    }

    public class TTerminal : IDisposable
    {
        private readonly SerialPort port = new SerialPort { ReadTimeout = 200 };

        public bool ShowMessages { get; set; }

        public bool ConfirmFlag { get; set; }

        /// <summary>Raised on a reader thread when the terminal has answered.</summary>
        public event EventHandler<XmlReceivedEventArgs> XMLReceived;

        public void SetPort(string portName)
        {
            port.PortName = portName;
        }

        public void OpenPort()
        {
            port.Open();
        }

        /// <summary>Writes the request and returns; the reply comes through XMLReceived.</summary>
        public void SendToCOM(string xml)
        {
            byte[] request = Encoding.UTF8.GetBytes(xml + "\n");
            port.Write(request, 0, request.Length);
            new Thread(ReadReply) { IsBackground = true }.Start();
        }

        private void ReadReply()
        {
            List<byte> reply = new List<byte>();
            while (true)
            {
                int b;
                try
                {
                    b = port.ReadByte();
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception)
                {
                    return; // the port was closed before the terminal answered
                }
                if (b == '\n')
                    break;
                reply.Add((byte)b);
            }
            XMLReceived?.Invoke(this, new XmlReceivedEventArgs(Encoding.UTF8.GetString(reply.ToArray())));
        }

        public void Dispose()
        {
            port.Close();
        }
    }
}
