/*
 * Drives PosSaman over the serial port that SamanPosTerminal opens. SendDataToPos returns before
 * the answer arrives, so Reply polls Complete and then parses the XML left in the static
 * returnArg. Because returnArg is static, only one request can be checked at a time.
 */
using System;
using System.Threading;
using System.Xml.Linq;
using Devices.PosTerminal;
using PosToPc;
using Xunit;

namespace Tests
{
    public class PosToPcTests
    {
        private static XElement Reply(PosSaman pos)
        {
            // The wait is at most 1000 polls of 10 ms, about ten seconds.
            for (int i = 0; i < 1000 && !pos.Complete; i++)
                Thread.Sleep(10);
            Assert.True(pos.Complete);
            return XElement.Parse(PosSaman.returnArg.Xml);
        }

        [Fact]
        public void PaymentRequestIsAnsweredByTheTerminal()
        {
            using (var terminal = new SamanPosTerminal())
            {
                // Amounts are given as comma-grouped text. The reply's Amount comes back as plain
                // digits, for example 1,250,000 as "1250000".
                var pos = new PosSaman { Mablaq1 = "1,000,000", Print1 = "1", Mablaq2 = "250,000", Print2 = "1", Customer = "Karimi", Printcustomer = "1", Factnum = "4711", Printfact = "1", TotalFee = "1,250,000", Port = terminal.OpenSerial().PortName };
                pos.SendDataToPos();
                var reply = Reply(pos);
                Assert.Equal("00", (string)reply.Element("RespCode"));
                Assert.Equal("1250000", (string)reply.Element("Amount"));
                Assert.Equal("4711", (string)reply.Element("Factnum"));

                // A second request on the same instance waits for its own reply.
                pos.TotalFee = "0";
                // A total of zero is answered with RespCode 13 and Amount 0.
                pos.SendDataToPos();
                reply = Reply(pos);
                Assert.Equal("13", (string)reply.Element("RespCode"));
                Assert.Equal("0", (string)reply.Element("Amount"));
            }
        }

        [Fact]
        public void NullTotalFeeIsRefusedBeforeThePortIsOpened()
        {
            // With TotalFee left null, SendDataToPos throws a plain Exception carrying the
            // null-reference message, and the port name COM-none is never reached.
            var pos = new PosSaman { Mablaq1 = "1000", Port = "COM-none" };
            var error = Assert.Throws<Exception>(() => pos.SendDataToPos());
            Assert.StartsWith("Object reference not set to an instance of an object", error.Message);
        }
    }
}
