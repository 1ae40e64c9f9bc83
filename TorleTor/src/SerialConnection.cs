using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace TorleTor
{
    /// <summary>
    /// Link over a serial port: port number n is the port named "COMn" (Mono opens that name as a path, so a file or
    /// link named COMn in the working directory serves). Connections to one port share it through the list of active
    /// ports; a background thread reads the port while it is open.
    /// </summary>
    public class SerialConnection : Connection
    {
        private static readonly object ActiveSerialPortsLock = new object();
        private static readonly List<PortData> ActiveSerialPorts = new List<PortData>();

        protected SerialPort _serialPort;
        private PortData _portData;

        public int PortNumber { get; private set; }
        public Parity Parity { get; private set; }
        public int MaxPacketSize = 512;

        public SerialPort Socket
        {
            get { return _serialPort; }
        }

        public SerialConnection(int portNumber, int baudRate, Parity parity, int readTimeOut, int writeTimeOut)
        {
            PortNumber = portNumber;
            Parity = parity;
            ReadTimeout = readTimeOut;
            WriteTimeout = writeTimeOut;
            _serialPort = new SerialPort("COM" + portNumber, baudRate, parity, 8, StopBits.One)
            {
                ReadTimeout = 500,
                WriteTimeout = writeTimeOut
            };
        }

        public override int BaudRate
        {
            get { return _serialPort.BaudRate; }
            set { _serialPort.BaudRate = value; }
        }

        public override bool Connected
        {
            get { return _serialPort.IsOpen; }
        }

        public override PCCheckRecords PCCheckRecords
        {
            get { return _portData != null ? _portData.PCCheckRecords : null; }
        }

        /// <summary>
        /// Records whether the modem on the port has dialled, for every connection sharing the port.
        /// </summary>
        public static void SetInitializedStateInActiveSerialPortsList(string portName, bool initialized)
        {
            lock (ActiveSerialPortsLock)
            {
                var portData = ActiveSerialPorts.Find(n => n.Data == portName);
                if (portData != null)
                    portData.Initialized = initialized;
            }
        }

        /// <summary>
        /// Opens the port, or takes it from a connection that has it open, then initializes the link and, when the
        /// owner's protocol is Hdlc, opens the session.
        /// </summary>
        public override void Connect()
        {
            lock (ActiveSerialPortsLock)
            {
                _portData = ActiveSerialPorts.Find(n => n.Data == _serialPort.PortName);
                if (_portData != null && ((SerialPort)_portData.Port).IsOpen)
                    _serialPort = (SerialPort)_portData.Port;
                else
                {
                    if (_portData != null)
                        ActiveSerialPorts.Remove(_portData);
                    _serialPort.Open();
                    _portData = new PortData(new object(), new object(), new object(), new object(), _serialPort, _serialPort.PortName, false);
                    ActiveSerialPorts.Add(_portData);
                    new Thread(ReadPort) { IsBackground = true }.Start(_portData);
                }
                _portData.AddActiveConnections(this);
                Initialized = _portData.Initialized;
                SendCommandLock = _portData.SendCommandLock;
                TakeReplies(_serialPort);
            }
            Logger.Log(System.Diagnostics.TraceEventType.Verbose, "SerialConnection opened " + _serialPort.PortName);
            if (Initialize())
                CheckHdlcProtocolAndOpenHdlcSession();
        }

        /// <summary>
        /// The port is closed when the last connection sharing it disconnects: its reader closes it once it is off the
        /// list of active ports, and this waits for that.
        /// </summary>
        public override void Disconnect(bool closeHdlcSession = true)
        {
            base.Disconnect(closeHdlcSession);
            if (_portData == null)
                return;
            var closing = false;
            lock (ActiveSerialPortsLock)
            {
                _portData.RemoveActiveConnections(this);
                if (_portData.ActiveConnectionsCount == 0)
                    closing = ActiveSerialPorts.Remove(_portData);
                _portData = null;
            }
            while (closing && _serialPort.IsOpen)
                Thread.Sleep(10);
        }

        protected override void Write(byte[] buffer, int offset, int count)
        {
            TakeReplies(_serialPort);
            _serialPort.Write(buffer, offset, count);
        }

        /// <summary>
        /// Reads the port while it is on the list of active ports and hands what comes to the connection that wrote last
        /// on it; then closes it. Mono never raises DataReceived, so the port is read on this thread, and only this
        /// thread closes it, so no read is under way on a closed port (whose descriptor may already serve another).
        /// </summary>
        private static void ReadPort(object portData)
        {
            var data = (PortData)portData;
            var serialPort = (SerialPort)data.Port;
            var buffer = new byte[StateObject.BufferSize];
            try
            {
                while (IsActive(data))
                {
                    try
                    {
                        var count = serialPort.Read(buffer, 0, buffer.Length);
                        AddRecievedBytes(serialPort, buffer, count);
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(System.Diagnostics.TraceEventType.Verbose, "SerialConnection read ended: " + ex.Message);
            }
            finally
            {
                ReleasePort(serialPort);
                serialPort.Close();
            }
        }

        private static bool IsActive(PortData portData)
        {
            lock (ActiveSerialPortsLock)
                return ActiveSerialPorts.Contains(portData);
        }

        public override string ToString()
        {
            return _serialPort.PortName;
        }
    }
}
