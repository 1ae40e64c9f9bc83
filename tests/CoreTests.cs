using System;
using System.IO.Ports;
using Devices.Hdlc;
using Devices.Modem;
using Devices.Tibbo;
using TorleTor;
using Xunit;

namespace Tests
{
    /// <summary>Connections, the modem, the Tibbo data channel and the HDLC link of the core, against the device stand-ins in stubs/Devices.</summary>
    public class CoreTests
    {
        /// <summary>A device that speaks HDLC from address 1 to 2, as the clocks and access controls set it up.</summary>
        private class HdlcTerminal : Device
        {
            public HdlcTerminal(Connection connection)
            {
                SetConnection(connection);
                SetProtocol(ProtocolType.Hdlc, 1, 2, EncryptionMode.None);
            }
        }

        /// <summary>A clock-like device on one of the text protocols.</summary>
        private class TextTerminal : Device
        {
            public TextTerminal(Connection connection, ProtocolType protocolType)
            {
                SetConnection(connection);
                SetProtocol(protocolType, 5);
            }
        }

        /// <summary>A link of a kind that ConnectionFactory does not know.</summary>
        private class OtherConnection : Connection
        {
            public override int BaudRate { get; set; }
            public override bool Connected => false;
            public override void Connect() { }
            protected override void Write(byte[] buffer, int offset, int count) { }
        }

        private static HdlcDevice EchoDevice()
        {
            var device = new HdlcDevice();
            device.On(0x03, data => new byte[] { 0xE8, 0x07, 5, 1, 8, 30, 0, 0x7E, 0x7D });
            return device;
        }

        /// <summary>Connect opens the session, a command gets the device's data (escaped bytes included), Disconnect closes it.</summary>
        private static void SendHdlcCommand(HdlcDevice device, Connection connection)
        {
            var terminal = new HdlcTerminal(connection);
            terminal.Connect();
            Assert.Equal(1, device.SessionRequests);
            Assert.Equal(new byte[] { 0xE8, 0x07, 5, 1, 8, 30, 0, 0x7E, 0x7D }, connection.SendCommandAndGetHdlcResult(new byte[] { 0x03, 0x00 }));
            terminal.Disconnect();
            Assert.Equal(2, device.SessionRequests);
            Assert.False(terminal.Connected);
        }

        // Disposing a connection closes its socket.
        [Fact]
        public void HdlcCommandOverTcp()
        {
            using (var device = EchoDevice())
            {
                var port = device.ListenTcp();
                SendHdlcCommand(device, ConnectionFactory.CreateTCPIPConnection("127.0.0.1", port, 0, 5000, 2000));
                var connection = ConnectionFactory.CreateTCPIPConnection("127.0.0.1", port, 0, 5000, 2000);
                connection.Connect();
                connection.Dispose();
                Assert.False(connection.Connected);
            }
        }

        [Fact]
        public void HdlcCommandOverSerial()
        {
            using (var device = EchoDevice())
                SendHdlcCommand(device, ConnectionFactory.CreateSerialConnection(device.OpenSerial().PortNumber, 9600, Parity.None, 5000, 2000, 0));
        }

        // The text framings through a line that echoes: RS485 packets carry address and check character and come back
        // as their text, a damaged one gives nothing; RS232 commands end with a carriage return.
        [Fact]
        public void TextFramingsOverTcp()
        {
            using (var line = new TibboDataChannel(null))
            {
                var port = line.ListenTcp();
                var rs485 = new TextTerminal(ConnectionFactory.CreateTCPIPConnection("127.0.0.1", port, 0, 5000, 2000), ProtocolType.RS485);
                rs485.Connect();
                var packet = rs485.Connection.SendCommandAndGetResult("AFV?", 9);
                Assert.Equal("\u000105AFV?", packet.Substring(0, 7));
                Assert.Equal("AFV?", rs485.Protocol.GetPacketData(packet));
                Assert.Equal(string.Empty, rs485.Protocol.GetPacketData(packet.Substring(0, 7) + (char)(packet[7] + 1) + "\r"));
                rs485.Disconnect();

                var rs232 = new TextTerminal(ConnectionFactory.CreateTCPIPConnection("127.0.0.1", port, 0, 5000, 2000), ProtocolType.RS232);
                rs232.Connect();
                Assert.Equal("ARI?", rs232.Protocol.GetPacketData(rs232.Connection.SendCommandAndGetResult("ARI?", "\r")));
                rs232.Disconnect();

                // Fuge packets ("lcb", 4 bytes, 8-bit sum) have no end marker: a lone one comes back whole.
                var fuge = new TextTerminal(ConnectionFactory.CreateTCPIPConnection("127.0.0.1", port, 0, 5000, 2000), ProtocolType.Fuge);
                fuge.Connect();
                fuge.Connection.SendCommand("01020304", true, true);
                fuge.Connection.GetResult(out byte[] reply, true);
                Assert.Equal(new byte[] { (byte)'l', (byte)'c', (byte)'b', 1, 2, 3, 4, 207 }, reply);
                fuge.Disconnect();
            }
        }

        // Every overload keeps what it is given; copies keep the kind and the settings; another kind gives null.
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

        // The device's Connect dials, its data goes through the call, Disconnect hangs up.
        [Fact]
        public void ModemDialsCarriesAndHangsUp()
        {
            using (var device = EchoDevice())
            using (var modem = new HayesModem(device))
            {
                var connection = ConnectionFactory.CreateModemConnection(modem.OpenSerial().PortNumber, 9600, Parity.None, 5000, 2000, 0, "5551234", false);
                SendHdlcCommand(device, connection);
                Assert.Equal("ATDT 5551234", modem.Dialed);
                NetworkTests.WaitFor(() => !modem.InCall);
                Assert.Equal(5000, connection.ReadTimeout);
            }
        }

        [Theory]
        [InlineData("NO CARRIER")]
        [InlineData("BUSY")]
        public void ModemCallThatFailsThrows(string dialResult)
        {
            using (var modem = new HayesModem { DialResult = dialResult })
            {

                var terminal = new HdlcTerminal(ConnectionFactory.CreateModemConnection(modem.OpenSerial().PortNumber, 9600, Parity.None, 5000, 2000, 0, "5551234", true));
                Assert.Throws<ModemException>(() => terminal.Connect());
                Assert.Equal("ATDP p5551234", modem.Dialed);
                terminal.Disconnect();
            }
        }

        // A protected link logs in to the Tibbo data channel on Connect, once a socket; a wrong password is refused.
        [Fact]
        public void TibboDataChannelLogin()
        {
            using (var device = EchoDevice())
            using (var channel = new TibboDataChannel(device, "secret"))
            {
                var port = channel.ListenTcp();
                SendHdlcCommand(device, ConnectionFactory.CreateTCPIPConnection("127.0.0.1", port, 0, 5000, 2000, true, "", "secret", NetworkModuleType.Tibbo));
                Assert.Equal(1, channel.Logins);
                // The login goes only over a newly opened socket: not on a second Connect, nor for a second device on the module.
                var again = ConnectionFactory.CreateTCPIPConnection("127.0.0.1", port, 0, 5000, 2000, true, "", "secret", NetworkModuleType.Tibbo);
                var second = ConnectionFactory.CreateTCPIPConnection("127.0.0.1", port, 0, 5000, 2000, true, "", "secret", NetworkModuleType.Tibbo);
                var terminal = new HdlcTerminal(again);
                terminal.Connect();
                again.Connect();
                second.Connect();
                Assert.Equal(2, channel.Logins);
                Assert.Equal(new byte[] { 0xE8, 0x07, 5, 1, 8, 30, 0, 0x7E, 0x7D }, again.SendCommandAndGetHdlcResult(new byte[] { 0x03, 0x00 }));
                second.Disconnect();
                terminal.Disconnect();
                var wrong = ConnectionFactory.CreateTCPIPConnection("127.0.0.1", port, 0, 5000, 2000, true, "", "other", NetworkModuleType.Tibbo);
                Assert.Throws<TibboDSLoginException>(() => wrong.Connect());
                Assert.False(wrong.Connected);
            }
        }
    }
}
