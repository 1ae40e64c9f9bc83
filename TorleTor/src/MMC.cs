using System;
using System.IO.Ports;

namespace TorleTor
{
    /// <summary>
    /// The reader of the MMC cards on which bus card readers keep their records, on a serial port (PortName, e.g.
    /// "COM3"). GetRecord asks it for the next record of the card ("R" and a CR) and reads its answer, one line ending
    /// in a CR (empty once no record is left). The port opens at the first GetRecord and stays open until Dispose.
    /// </summary>
    public class MMC : IDisposable
    {
        private SerialPort _serialPort;

        public string PortName { get; set; } = "COM1";

        /// <summary>The next record as the reader sends it; TimeoutException when the reader does not answer.</summary>
        public virtual string GetRecord()
        {
            if (_serialPort == null)
            {
                _serialPort = new SerialPort(PortName, 9600, Parity.None, 8, StopBits.One) { ReadTimeout = 2000, NewLine = "\r" };
                _serialPort.Open();
            }
            _serialPort.Write("R\r");
            return _serialPort.ReadLine();
        }

        public void Dispose()
        {
            if (_serialPort != null)
                _serialPort.Close();
            _serialPort = null;
        }
    }
}
