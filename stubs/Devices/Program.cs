// Starts one device stand-in from the command line: Devices <kind> <args>...
using System;
using System.Linq;

namespace Devices
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var rest = args.Skip(1).ToArray();
            switch (args.FirstOrDefault()?.ToLower())
            {
                case "uhf": Uhf.UhfReader.Run(rest); break;
                case "gateway": Gateway.Gateway.Run(rest); break;
                case "encoder": Encoder.OnlineEncoderDevice.Run(rest); break;
                case "udppeer": UdpPeer.UdpPeer.Run(rest); break;
                case "tibbo": Tibbo.TibboServer.Run(rest); break;
                case "sensor": Sensor.SensorModule.Run(rest); break;
                case "sensorclock": Sensor.SensorClock.Run(rest); break;
                case "hdlc": Hdlc.HdlcDevice.Run(rest); break;
                case "modem": Modem.HayesModem.Run(rest); break;
                case "tibbodata": Tibbo.TibboDataChannel.Run(rest); break;
                case "posterminal": PosTerminal.SamanPosTerminal.Run(rest); break;
                case "pos": Pos.MifarePosTerminal.Run(rest); break;
                case "gps": Gps.GpsLogger.Run(rest); break;
                case "face": Face.FaceTerminal.Run(rest); break;
                case "accesscontrol": AccessControl.AccessControlDevice.Run(rest); break;
                case "accesscontrolr2": AccessControlR2.AccessControlR2Device.Run(rest); break;
                case "guard": Guard.GuardDevice.Run(rest); break;
                case "receiver": Receiver.ReceiverDongle.Run(rest); break;
                case "gateboard": GateBoard.GateBoard.Run(rest); break;
                case "clock": Clock.ClockDevice.Run(rest); break;
                case "eclock": EClock.E512Terminal.Run(rest); break;
                case "mmc": Mmc.MmcReader.Run(rest); break;
                default: Console.WriteLine("Devices <kind> <args>: uhf, gateway, encoder, udppeer, tibbo, sensor, sensorclock, hdlc, modem, tibbodata, posterminal, pos, gps, face, accesscontrol, accesscontrolr2, guard, receiver, gateboard, clock, eclock, mmc"); break;
            }
        }
    }
}
