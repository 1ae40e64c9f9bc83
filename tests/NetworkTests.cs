/*
 * Runs the gateway, UHF reader, online encoder and UDP socket clients against peers that each test
 * starts on loopback, and the encoder's serial form against a pseudo-terminal. The clients raise
 * events on their own threads. Handlers push those events into BlockingCollections, and Take and
 * WaitFor turn each arrival into a wait bounded by 30 seconds. StartGateway and Records attach
 * these handlers before any traffic starts, so early messages are not lost.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Devices.Encoder;
using Devices.Gateway;
using Devices.Hdlc;
using Devices.Serial;
using Devices.Uhf;
using Devices.UdpPeer;
using TorleTor;
using Xunit;

namespace Tests
{
    /// <summary>The network helpers against their stand-ins in stubs/Devices.</summary>
    public class NetworkTests
    {
        /// <summary>
        /// The loop polls every 20 ms. Once 30 seconds have passed, the assertion fails with "timed
        /// out", so a condition that never comes true ends the test instead of blocking it.
        /// </summary>
        internal static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// This waits up to 30000 ms for the next item and fails the test if none arrives in time.
        /// </summary>
        private static T Take<T>(BlockingCollection<T> items)
        {
            Assert.True(items.TryTake(out T item, 30000), "timed out");
            return item;
        }

        /// <summary>
        /// The handler is attached before Start so the first reply cannot be missed. The method
        /// returns only after IsConnected is true.
        /// </summary>
        private static GatewayTCPClient StartGateway(Gateway gateway, ManualResetEvent ack, BlockingCollection<GatewayTCPClient.DataReceivedEventArgs> replies)
        {
            var client = new GatewayTCPClient("127.0.0.1", gateway.ListenTcp(), "123456", ref ack);
            client.DataReceived += (s, e) => replies.Add(e);
            client.Start();
            WaitFor(client.IsConnected);
            return client;
        }

        // The heartbeat's DeviceInfo at once, then each command kind escaped and answered through DataReceived.
        [Fact]
        public void GatewaySessionSendsEachCommandKind()
        {
            var replies = new BlockingCollection<GatewayTCPClient.DataReceivedEventArgs>();
            using (var gateway = new Gateway())
            using (var client = StartGateway(gateway, new ManualResetEvent(false), replies))
            {
                // The first reply, which arrives before any command is sent, is DeviceInfo.
                Assert.Equal(GatewayTCPClient.Command.DeviceInfo, Take(replies).Command);
                // The value contains 0x7E and 0x7D, so every command that carries it goes through
                // escaping. The frames checked below show these bytes as they were sent.
                var value = new byte[] { 0x7E, 0x01, 0x7D };
                var sent = new[]
                {
                    Tuple.Create(GatewayTCPClient.Command.Session, GatewayTCPClient.CommandParameters.None),
                    Tuple.Create(GatewayTCPClient.Command.SetParameter, GatewayTCPClient.CommandParameters.EthernetPort),
                    Tuple.Create(GatewayTCPClient.Command.GetParameter, GatewayTCPClient.CommandParameters.EthernetPort),
                    Tuple.Create(GatewayTCPClient.Command.EraseAllEvents, GatewayTCPClient.CommandParameters.None),
                };
                // Only one command is in flight at a time, so each reply taken belongs to the
                // command just sent and echoes its command and parameter.
                foreach (var command in sent)
                {
                    client.SendCommand(command.Item1, command.Item2, value);
                    var reply = Take(replies);
                    Assert.Equal(command.Item1, reply.Command);
                    Assert.Equal(command.Item2, reply.CommandParameters);
                }
                // The read happens under the list's lock, so it cannot race with frames still
                // being added.
                lock (gateway.Frames)
                {
                    // Frame 0 is the heartbeat. Its bytes 5 to 8 are 123456, the id passed to the
                    // client: 0x0001E240 written little-endian. Frame 1 is Session. Frames 2 and 3
                    // are SetParameter and GetParameter, which share the second byte 0x39, and
                    // only the set frame carries the value. Frame 4 is EraseAllEvents, which makes
                    // five frames in all.
                    Assert.Equal(new byte[] { 0x40, 0xE2, 0x01, 0x00 }, gateway.Frames[0].Skip(5).Take(4));
                    Assert.Equal(0x01, gateway.Frames[0][9]);
                    Assert.Equal(0x08, gateway.Frames[1][2]);
                    Assert.Equal(new byte[] { 0x50, 0x39, 0x7E, 0x01, 0x7D }, gateway.Frames[2].Skip(9));
                    Assert.Equal(new byte[] { 0x51, 0x39 }, gateway.Frames[3].Skip(9));
                    Assert.Equal(5, gateway.Frames.Count);
                }
            }
        }

        /// <summary>
        /// The header is ASCII text padded with '*' to 256 bytes, and its fifth dash-separated
        /// field holds the CRC as decimal text. The data follows the header.
        /// </summary>
        private static byte[] FirmwareFile(byte[] data, string crc)
        {
            var header = Encoding.ASCII.GetBytes(("Dorvinex-1-0-GATEWAY-" + crc + "-").PadRight(256, '*'));
            return header.Concat(data).ToArray();
        }

        // Firmware upload, each packet acknowledged by the gateway, again after Stop and Start; a bad file is refused.
        [Fact]
        public void GatewayFirmwareUploadIsAcknowledgedPacketByPacket()
        {
            // The 500 bytes run from 100 upward and wrap past 255.
            var data = Enumerable.Range(0, 500).Select(i => (byte)(i + 100)).ToArray();
            var file = FirmwareFile(data, HdlcDevice.Crc(data, data.Length).ToString());
            var progress = new List<int>();
            using (var gateway = new Gateway())
            using (var client = StartGateway(gateway, new ManualResetEvent(false), new BlockingCollection<GatewayTCPClient.DataReceivedEventArgs>()))
            {
                // Each entry encodes current*10 + total. The expected 12, 12, 22 means two
                // packets, with packet 1 reported twice.
                client.FirmwarePacketProgress += (current, total) => progress.Add(current * 10 + total);
                Assert.True(client.UpdateGatewayFirmware(file), client.ErrorMessage);
                Assert.Equal(data, gateway.Firmware);
                Assert.Equal(new[] { 12, 12, 22 }, progress);

                // After Stop and Start, the client must be connected again before the second
                // upload.
                client.Stop();
                client.Start();
                WaitFor(client.IsConnected);
                Assert.True(client.UpdateGatewayFirmware(file), client.ErrorMessage);
                Assert.Equal(data, gateway.Firmware);

                // A CRC text of "1" does not match the data, so the upload is refused with this
                // message.
                Assert.False(client.UpdateGatewayFirmware(FirmwareFile(data, "1")));
                Assert.Equal("Invalid firmware data.", client.ErrorMessage);
            }
        }

        private static BlockingCollection<string> Records(UHFControler uhf)
        {
            var records = new BlockingCollection<string>();
            // Events without RecordData are ignored.
            uhf.GetRecordRaised += (s, e) => { if (e.RecordData != null) records.Add(e.RecordData.Data); };
            return records;
        }

        // Connect, the firmware version, tags of the field arrive as their 8 middle characters, disconnect.
        [Fact]
        public void UhfReaderTagsArriveThroughGetRecordRaised()
        {
            using (var reader = new UhfReader())
            using (var uhf = new UHFControler("127.0.0.1", reader.ListenTcp()))
            {
                var records = Records(uhf);
                Assert.True(uhf.Connect(), uhf.ErrorMessage);
                Assert.Equal("UHF LongRangeReader Ver: 01.02", uhf.GetDeviceInfo());
                // The first record taken is 1A2B3C4D, which is characters 5 to 12 of the third
                // tag. The two tags before it yield no record ahead of it.
                reader.AddTag("000000000000000000000000");
                reader.AddTag("11223344556677889900AABB");
                reader.AddTag("40401A2B3C4D404000000001");
                Assert.True(uhf.Start());
                Assert.Equal("1A2B3C4D", Take(records));
                Assert.True(uhf.Disconnect());
                Assert.True(uhf.IsConnected, uhf.ErrorMessage);
            }
        }

        // After a Disconnect and a new Connect, a broken link is connected again by the reconnect timer.
        [Fact]
        public void UhfReaderReconnectsAfterTheLinkBreaks()
        {
            using (var reader = new UhfReader())
            using (var uhf = new UHFControler("127.0.0.1", reader.ListenTcp()))
            {
                var records = Records(uhf);
                Assert.True(uhf.Connect());
                uhf.Disconnect();
                Assert.True(uhf.Connect());
                reader.AddTag("4040CAFE0001404000000002");
                uhf.Start();
                Assert.Equal("CAFE0001", Take(records));
                // DropLinks breaks the connection. The new tag's record can only arrive after the
                // reconnect timer has restored the link. WaitFor polls Contains because earlier
                // records may still be in the queue.
                reader.DropLinks();
                reader.AddTag("4040CAFE0002404000000002");
                WaitFor(() => records.Contains("CAFE0002"));
            }
        }

        // Over TCP, with Connect alone, card reads arrive through GetRecordRaised, a read of another length is
        // dropped without losing the link, and the heartbeat pings the device.
        [Fact]
        public void OnlineEncoderCardReadsArriveOverTcp()
        {
            using (var device = new OnlineEncoderDevice())
            using (var encoder = new OnlineEncoder("127.0.0.1", device.ListenTcp()) { HeartbeatEnabled = true })
            {
                var records = new BlockingCollection<string>();
                encoder.GetRecordRaised += (s, e) => { if (e.RecordData != null) records.Add(e.RecordData.Data); };
                Assert.True(encoder.Connect());
                // The card frame is sent only after the device has seen the client.
                WaitFor(() => device.Clients == 1);
                device.Send(OnlineEncoderDevice.Frame("E1234567"));
                Assert.Equal("E1234567", Take(records));
                // Three bytes that are not a card frame go first. The 10-character card is then
                // resent on each poll until one arrives, which shows the link survived.
                device.Send(new byte[] { 0x01, 0x00, 0x12 });
                WaitFor(() =>
                {
                    device.Send(OnlineEncoderDevice.Frame("E123456789"));
                    return records.TryTake(out string card, 1000) && card == "E123456789";
                });
                WaitFor(() => device.Pings > 0);
                Assert.True(encoder.Disconnect());
                Assert.False(encoder.Connected);
            }
        }

        // A device that goes away is reported through GetErrorRaised.
        [Fact]
        public void OnlineEncoderReportsALostDevice()
        {
            // The device is not in a using block because it is disposed mid-test to make the
            // encoder lose it. The first error reported starts with a fixed message.
            var device = new OnlineEncoderDevice();
            using (var encoder = new OnlineEncoder("127.0.0.1", device.ListenTcp()) { HeartbeatEnabled = true })
            {
                var errors = new BlockingCollection<string>();
                encoder.GetErrorRaised += (s, e) => errors.Add(e.ErrorData.Data);
                Assert.True(encoder.Connect());
                device.Dispose();
                Assert.StartsWith("قطع اتصال شبکه", Take(errors));
            }
        }

        // The encoder's serial form: Connect opens the port, Disconnect closes it. Mono raises no DataReceived, so the reads
        // themselves are tested over TCP.
        [Fact]
        public void OnlineEncoderOpensItsSerialPort()
        {
            using (var pty = new Pty())
            {
                var encoder = new OnlineEncoder(pty.PortName, false);
                // Reception cannot be activated before Connect has opened the port.
                Assert.False(encoder.SerialDataReceivingActivate(true));
                Assert.True(encoder.Connect());
                Assert.True(encoder.SerialDataReceivingActivate(true));
                encoder.Disconnect();
                Assert.False(encoder.Connected);
                // No pseudo-terminal has this name, so Connect returns false.
                Assert.False(new OnlineEncoder(pty.PortName + "0", false).Connect());
            }
        }

        private static int FreeUdpPort()
        {
            // Binding to port 0 lets the OS pick a free port. The port is released on dispose, so
            // it is only likely to still be free when it is used.
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
        }

        // Discovery finds the peer that answers "found"; with none (only its own message heard), the fallback.
        [Fact]
        public void FindDeviceIpFindsThePeerOrFallsBack()
        {
            using (var peer = new UdpPeer(IPAddress.Parse("127.0.0.2")))
            using (var socket = new UDPSocket { DiscoveryAddress = IPAddress.Parse("127.0.0.2") })
                Assert.Equal("127.0.0.2", socket.FindDeviceIpOrUseFallback("127.0.0.9", peer.Port, "where are you", 30000));

            using (var socket = new UDPSocket { DiscoveryAddress = IPAddress.Loopback })
                Assert.Equal("127.0.0.9", socket.FindDeviceIpOrUseFallback("127.0.0.9", FreeUdpPort(), "where are you", 300));
        }

        // A client's messages reach the server's OnDataReceived_UDP with the sender's address.
        [Fact]
        public void UdpServerReceivesClientMessages()
        {
            var received = new BlockingCollection<UDPSocket.SocketDataReceivedEventArgs>();
            int port = FreeUdpPort();
            using (var server = new UDPSocket())
            using (var client = new UDPSocket())
            {
                // The handler is attached before Server starts, and each event reports the
                // sender's address in IP.
                server.OnDataReceived_UDP += (s, e) => received.Add(e);
                server.Server("127.0.0.1", port);
                client.Client("127.0.0.1", port);
                client.Send("hello");
                var message = Take(received);
                Assert.Equal("hello", message.Data);
                Assert.Equal("127.0.0.1", message.IP);
            }
        }
    }
}
