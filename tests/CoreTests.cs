using System.IO.Ports;
using TorleTor;
using Xunit;

namespace Tests
{
    /// <summary>J06-J08 and the HDLC link of the core, against the device stand-ins in stubs/Devices.</summary>
    public class CoreTests
    {
        /// <summary>A link of a kind that ConnectionFactory does not know.</summary>
        private class OtherConnection : Connection
        {
            public override int BaudRate { get; set; }
            public override bool Connected => false;
            public override void Connect() { }
            protected override void Write(byte[] buffer, int offset, int count) { }
        }

        // J06: every overload keeps what it is given; copies keep the kind and the settings; another kind gives null.
        [Fact]
        public void ConnectionFactoryBuildsAndCopies()
        {
            var serial = (SerialConnection)ConnectionFactory.CreateSerialConnection(7, 19200, Parity.Even, 3000, 1000, 20);
            Assert.Equal(new object[] { 7, 19200, Parity.Even, 3000, 1000, 20, "COM7" },
                         new object[] { serial.PortNumber, serial.BaudRate, serial.Parity, serial.ReadTimeout, serial.WriteTimeout, serial.WaitBeforeRead, serial.ToString() });
            Assert.Equal(10000, ConnectionFactory.CreateSerialConnection(1, 9600, Parity.None).ReadTimeout);

            var modem = (ModemConnection)ConnectionFactory.CreateModemConnection(3, 2400, Parity.None, "5551234", true);
            Assert.Equal(new object[] { 3, 2400, 50, "5551234", true }, new object[] { modem.PortNumber, modem.BaudRate, modem.WaitBeforeRead, modem.TelephoneNumber, modem.IsPulseDialing });

            var tcp = (TCPIPConnection)ConnectionFactory.CreateTCPIPConnection("127.0.0.1", 1001, 10, 4000, 500, 700, true, "admin", "pw", NetworkModuleType.Tibbo);
            Assert.Equal(new object[] { "127.0.0.1", 1001, 10, 4000, 500, 700, true, "admin", "pw" },
                         new object[] { tcp.IP, tcp.Port, tcp.WaitBeforeRead, tcp.ReadTimeout, tcp.WriteTimeout, tcp.ReadInCompleteTimeOut, tcp.IsProtected, tcp.Login, tcp.Password });
            Assert.Equal(300, ((TCPIPConnection)ConnectionFactory.CreateTCPIPConnection("127.0.0.1", 1, 0, 100, 100, 300)).ReadInCompleteTimeOut);
            Assert.Equal(10000, ConnectionFactory.CreateTCPIPConnection("127.0.0.1", 1).ReadTimeout);

            var serialCopy = (SerialConnection)ConnectionFactory.CreateConnection(serial);
            Assert.NotSame(serial, serialCopy);
            Assert.Equal(new object[] { 7, 19200, Parity.Even, 3000, 1000, 20 },
                         new object[] { serialCopy.PortNumber, serialCopy.BaudRate, serialCopy.Parity, serialCopy.ReadTimeout, serialCopy.WriteTimeout, serialCopy.WaitBeforeRead });
            var modemCopy = (ModemConnection)ConnectionFactory.CreateConnection(modem);
            Assert.Equal(new object[] { 3, 2400, "5551234", true }, new object[] { modemCopy.PortNumber, modemCopy.BaudRate, modemCopy.TelephoneNumber, modemCopy.IsPulseDialing });
            var tcpCopy = (TCPIPConnection)ConnectionFactory.CreateConnection(tcp);
            Assert.Equal(new object[] { "127.0.0.1", 1001, 10, 4000, 500, 700, true, "admin", "pw" },
                         new object[] { tcpCopy.IP, tcpCopy.Port, tcpCopy.WaitBeforeRead, tcpCopy.ReadTimeout, tcpCopy.WriteTimeout, tcpCopy.ReadInCompleteTimeOut, tcpCopy.IsProtected, tcpCopy.Login, tcpCopy.Password });
            Assert.Null(ConnectionFactory.CreateConnection(new OtherConnection()));
        }
    }
}
