/*
 * Opens a TCP or serial connection to a time clock, reads its model, firmware and time, then walks
 * its records and prints each one with its photo size, disconnecting once connected even if a read
 * fails.
 */
using System;
using System.IO.Ports;
using TorleTor;

namespace Examples
{
    /// <summary>
    /// Reads a time clock over HDLC: its model, firmware and time, then its records, each with the size of its photo:
    /// torletor &lt;ip&gt; &lt;port&gt; | torletor COM&lt;n&gt;.
    /// </summary>
    public static class TorleTorExample
    {
        public static int Run(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Examples.exe torletor <ip> <port> | torletor COM<n>");
                return 1;
            }
            // Three or more arguments mean IP and port; otherwise args[1] must be "COM" followed
            // by the port number, e.g. "COM3" gives 3, opened at 9600 baud without parity.
            var connection = args.Length > 2
                ? ConnectionFactory.CreateTCPIPConnection(args[1], int.Parse(args[2]))
                : ConnectionFactory.CreateSerialConnection(int.Parse(args[1].Substring(3)), 9600, Parity.None);
            var clock = new Clock(connection, ProtocolType.Hdlc, 1, 1, EncryptionMode.None, ProtocolType.Hdlc);
            clock.Connect();
            try
            {
                Console.WriteLine("Model: " + clock.GetModel() + ", firmware: " + clock.GetFirmwareVersion());
                Console.WriteLine("Time: " + clock.GetDateTime());
                // Set before the foreach, which walks the clock's records; records whose ImageData
                // is null or empty are printed without a photo size.
                clock.GetRecordIoImagesState = ClockGetIoImagesState.All;
                foreach (ClockRecord record in clock)
                    Console.WriteLine("Record: ID " + record.ID + " at " + record.DateTime + ", " + record.IOType
                                      + (record.ImageData != null && record.ImageData.Length > 0 ? ", photo of " + record.ImageData.Length + " bytes" : ""));
            }
            finally
            {
                clock.Disconnect();
            }
            return 0;
        }
    }
}
