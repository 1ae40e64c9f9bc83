/*
 * Checks Tibbo discovery, echo-reply parsing and configuration against a TibboServer on a loopback
 * address of its own. The server's Status and Overflow strings supply the letters of its echo
 * reply, and GetTibboDSState and TibboDS.Pars decode those letters into state enums. Settings maps
 * two-letter setting codes to values, so after each TibboDS setter the dictionary shows the value
 * that reached the server.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Devices.Tibbo;
using TorleTor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tibbo device servers over UDP 32767, against the stand-in, which listens on a loopback address of its own
    /// so that parallel runs never share the fixed port.
    /// </summary>
    public class TibboTests
    {
        // The stand-in is found by its echo reply, and its state read.
        [Fact]
        public void TibboServerIsFoundAndItsStateRead()
        {
            // The five Status letters and the two Overflow letters are what the seven state fields
            // asserted below are decoded from. "ES" gives an overflow in both directions.
            using (var server = new TibboServer { Status = "*TNIU", Overflow = "ES" })
            {
                var state = TibboDSManager.GetTibboDSState(server.Address);
                Assert.Equal(server.MAC, state.MACAddress);
                // The data port, owner name and device name come from the server's echo reply.
                Assert.Equal(1001, state.DataPortNumber);
                Assert.Equal(DSProgrammingMode.InbandTCPOrCommandPhaseTCP, state.ProgrammingMode);
                Assert.Equal(DSErrorStatus.EthernetPortFailure, state.ErrorStatus);
                Assert.Equal(DSIPAddressStatus.ObtainedViaDHCP, state.IPAddressStatus);
                Assert.Equal(DSDataConnectionStatus.UDPConnectionEstablished, state.DataConnectionStatus);
                Assert.Equal(DSOverflowState.OverflowDetected, state.EthernetToSerialBufferOverflowState);
                Assert.Equal(DSOverflowState.OverflowDetected, state.SerialToEthernetBufferOverflowState);
                Assert.Equal("owner", state.OwnerName);
                Assert.Equal("device", state.DeviceName);
                Assert.Equal(server.Address.ToString(), state.IPAddress);

                // Discovery at the server's address finds exactly one device.
                var found = TibboDSManager.ActiveDevices(server.Address).Single();
                Assert.Equal(server.MAC, found.MACAddress);
                Assert.Equal(server.Address.ToString(), found.IPAddress);
            }
        }

        // An unknown letter gives the first state of its own field only; a short reply does not parse.
        [Fact]
        public void TibboEchoReplyLettersParse()
        {
            // The reply has six slash-separated parts: MAC, port, status letters, overflow
            // letters, owner and device name. 'x' and '?' are not mapped letters, while 'L' still
            // decodes as LinkServerLoginInProgress.
            var ds = TibboDS.Pars("A1.2.3.4.5.6/80/*?x?L/??/o/d");
            Assert.Equal("1.2.3.4.5.6", ds.MACAddress);
            Assert.Equal(DSProgrammingMode.None, ds.ProgrammingMode);
            Assert.Equal(DSDataConnectionStatus.LinkServerLoginInProgress, ds.DataConnectionStatus);
            Assert.Equal(DSOverflowState.NoOverflow, ds.EthernetToSerialBufferOverflowState);
            Assert.Equal(DSOverflowState.NoOverflow, ds.SerialToEthernetBufferOverflowState);
            // This reply has five parts instead of six, so TryPars returns false and sets the out
            // value to null.
            Assert.False(TibboDS.TryPars("A1.2.3.4.5.6/80/*SEMU/**/o", out var none));
            Assert.Null(none);
        }

        // Login (wrong, then right), every setting, the baud rate read back, logout, reset.
        [Fact]
        public void TibboServerIsConfigured()
        {
            using (var server = new TibboServer())
            {
                server.Settings["PW"] = "secret";
                var ds = new TibboDS(server.MAC);
                Assert.True(ds.Connect(server.Address.ToString()));
                Assert.False(ds.Login("wrong"));
                // Setters are refused until a login succeeds.
                Assert.False(ds.SetBaudrate(BaudrateMode.B9600));
                Assert.True(ds.Login("secret and more"));
                // Some values reach the server changed, as the expected dictionary shows: timeout
                // 150 is stored as CT 99, packet length 0 as ML 1, and delay 300 as MD 255.
                Assert.True(ds.SetConnectionTimeout(150));
                Assert.True(ds.SetTransportProtocol(TransportProtocolMode.TCP));
                Assert.True(ds.SetRoutingMode(RoutingMode.Client));
                Assert.True(ds.SetSourceIPFiltering(true));
                Assert.True(ds.SetDataLogin(false));
                Assert.True(ds.SetSerialInterface(SerialInterfaceMode.HalfDuplex));
                Assert.True(ds.SetFlowControl(true));
                Assert.True(ds.SetDTRMode(DTRMode.ProgrammingByCommand));
                Assert.True(ds.SetBaudrate(BaudrateMode.B57600));
                Assert.Equal(BaudrateMode.B57600, ds.GetBaudrate());
                Assert.True(ds.SetParity(ParityMode.Even));
                Assert.True(ds.SetBitsPerByte(BitsPerByteMode.Bits8));
                Assert.True(ds.SetMaximumPacketLength(0));
                Assert.True(ds.SetMaximumIntercharacterDelay(300));
                Assert.True(ds.SetIpAddress(IPAddress.Parse("127.0.0.50")));
                Assert.True(ds.SetPassword("newpw"));
                Assert.Equal(new Dictionary<string, string>
                {
                    { "PW", "newpw" }, { "CT", "99" }, { "TP", "1" }, { "RM", "2" }, { "SF", "1" }, { "DL", "0" }, { "SI", "1" },
                    { "FC", "1" }, { "DT", "2" }, { "BR", "6" }, { "PR", "1" }, { "BB", "1" }, { "ML", "1" }, { "MD", "255" },
                    { "IP", "127.0.0.50" },
                }.OrderBy(s => s.Key), server.Settings.OrderBy(s => s.Key));
                Assert.True(ds.Logout());
                // After Logout, GetBaudrate gives B300 rather than the B57600 set while logged in.
                Assert.Equal(BaudrateMode.B300, ds.GetBaudrate());
                // The new password set above is now the one that logs in, and one Reset shows as
                // one count on the server.
                Assert.True(ds.Login("newpw"));
                Assert.True(ds.Reset());
                Assert.Equal(1, server.Resets);
                ds.Disconnect();
            }
        }
    }
}
