/*
 * Talks to a gateway over TCP with HDLC-style framed packets carrying a CRC-16. Start spawns a
 * background thread that connects, optionally runs a DeviceInfo heartbeat, and reads the socket in
 * chunks. Each chunk is scanned for ProgramDevice acks, which store the acknowledged index and
 * signal the wait handle, and is then raised as DataReceived. SendCommand builds command frames,
 * while UpdateGatewayFirmware validates a firmware file and streams it as a start frame plus
 * numbered data frames, waiting on the handle for each ack. Both hold _syncLock while sending, so
 * heartbeat commands cannot interleave with an upload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;


namespace TorleTor
{
    public class GatewayTCPClient : IDisposable
    {
        /// <summary>
        /// Payload of DataReceived; Command and CommandParameters are the ones last sent by this
        /// client, not values parsed from the received bytes.
        /// </summary>
        public class DataReceivedEventArgs : EventArgs
        {
            public Command Command { get; set; }
            public CommandParameters CommandParameters { get; set; }
            public byte[] DataBytes { get; set; }
            public string DataString { get; set; }
        }

        /// <summary>
        /// Codes written as the command byte after the serial number; Session instead goes in the
        /// byte after the prefix and is followed directly by the parameter byte.
        /// </summary>
        public enum Command : byte
        {
            Default = 0x00,
            Session = 0x08,
            GetParameter = 0x51,
            SetParameter = 0x50,
            DeviceInfo = 0x01,
            ProgramDevice = 0xF0,
            EraseAllEvents = 0x60,
        }
        /// <summary>
        /// Codes written after the command byte; with SetParameter, only the named values other
        /// than None let BuildCommandPacket append the caller's data.
        /// </summary>
        public enum CommandParameters : byte
        {
            None = 0x00,
            SerialNumber = 0x2E,
            EthernetInfo = 0x11,
            EthernetPort = 0x39,
            MACAddress = 0x48,
            LongRangeState = 0x17,
            ReadPointerPosition = 0x20,
            WritePointerPosition = 0x21
        }

        /// <summary>
        /// Parsed by HexStringToBytes into three bytes; the leading 0x7E is the opening flag, which
        /// the CRC skips and which is replaced when the frame is escaped.
        /// </summary>
        private const string ConstCommandStr = "7e 14 00";
        /// <summary>
        /// Size of each socket read chunk; longer bursts arrive over several ListenForData
        /// iterations.
        /// </summary>
        private const int DefaultBufferSize = 1024;
        /// <summary>
        /// Length of the text header at the start of a firmware file; the bytes after it are the
        /// payload that is checked and uploaded.
        /// </summary>
        private const int ConstHeaderSize = 256;

        private TcpClient _socketConnection;
        private Thread _clientReceiveThread;
        private readonly int _port;
        private string _gatewayIp;
        private string _gatewaySerial;

        /// <summary>
        /// Volatile because the listener thread, heartbeat callbacks and caller threads read and
        /// write these flags without a shared lock.
        /// </summary>
        private volatile bool _isDisposed;
        private volatile bool _isRunning;
        private volatile bool _isCancel;
        /// <summary>
        /// Read once when the listener connects; if true, a heartbeat is created that calls
        /// SendCommand with DeviceInfo.
        /// </summary>
        public bool HasHeartBeat { get; set; } = true;
        /// <summary>
        /// Serializes Start, Stop, SendCommand and whole firmware uploads; Monitor locks are
        /// reentrant, so Stop can run inside SendCommand's lock.
        /// </summary>
        private readonly object _syncLock = new object();
        /// <summary>
        /// Serializes socket polls in IsConnected, which the heartbeat and senders can call
        /// concurrently.
        /// </summary>
        private readonly object _isConnectLock = new object();
        /// <summary>
        /// Raised on the uploading thread after the start frame with (1, total) and after each
        /// acknowledged data frame with (frame number, total).
        /// </summary>
        public event Action<int, int> FirmwarePacketProgress; // current packet, total packets, 
        /// <summary>
        /// Reset before each firmware packet and set by ReadProgramDeviceAcks, after it has written
        /// ProgramDevice_CurrntPacketIndex.
        /// </summary>
        private ManualResetEvent _waitRecievedResponseHandle;
        /// <summary>
        /// Last command and parameter sent; copied into each DataReceived event so subscribers can
        /// interpret the reply.
        /// </summary>
        private Command _currentCommand = Command.Default;
        private CommandParameters _currentCommandParam = CommandParameters.None;
        /// <summary>
        /// Written by the listener thread and read by the uploading thread, hence the lock in the
        /// property.
        /// </summary>
        private ushort _programDevice_CurrntPacketIndex = 0; // current packet index
        private readonly object _packetIndexLock = new object(); // for thread safety

        public bool IsRunning { get => _isRunning; set => _isRunning = value; }
        public bool IsCancel { get => _isCancel; set => _isCancel = value; }
        public string ErrorMessage { get; private set; }
        public string GatewayIp { get => _gatewayIp; set => _gatewayIp = value; }
        public string GatewaySerial { get => _gatewaySerial; set => _gatewaySerial = value; }
        public ushort ProgramDevice_CurrntPacketIndex
        {
            get
            {
                lock (_packetIndexLock)
                {
                    return _programDevice_CurrntPacketIndex;
                }
            }
            set
            {
                lock (_packetIndexLock)
                {
                    _programDevice_CurrntPacketIndex = value;
                }
            }
        }

        /// <summary>
        /// Raised on the listener thread for every non-empty read, after ack scanning; handler
        /// exceptions are caught and stored in ErrorMessage.
        /// </summary>
        public event EventHandler<DataReceivedEventArgs> DataReceived;

        #region Initialization

        /// <summary>
        /// Only the handle reference is kept. Dispose disposes the caller's handle, so the caller
        /// must not use it afterwards.
        /// </summary>
        public GatewayTCPClient(string gatewayIp, int port, string gatewaySerial, ref ManualResetEvent manualResetEvent)
        {
            // The serial must also parse as an integer, because every frame converts it to four
            // bytes; a non-numeric value fails only when sending.
            if (string.IsNullOrWhiteSpace(gatewayIp))
                throw new ArgumentException("IP address cannot be null or empty", nameof(gatewayIp));
            if (string.IsNullOrWhiteSpace(gatewaySerial))
                throw new ArgumentNullException(nameof(gatewaySerial));

            _gatewayIp = gatewayIp;
            _port = port;
            _gatewaySerial = gatewaySerial;
            _waitRecievedResponseHandle = manualResetEvent;
        }

        /// <summary>
        /// Returns at once, because the connection is made on the new thread. IsConnected therefore
        /// stays false until ListenForData has connected and set the running flag. Errors creating
        /// the thread only set ErrorMessage.
        /// </summary>
        public void Start()
        {
            if (_isDisposed) return;

            lock (_syncLock)
            {
                try
                {
                    _clientReceiveThread = new Thread(ListenForData)
                    {
                        IsBackground = true,
                        Name = "TCPClientListener"
                    };
                    _clientReceiveThread.Start();
                }
                catch (Exception ex)
                {
                    ErrorMessage = "Start failed: " + ex.Message;
                }
            }
        }

        public void Stop()
        {
            if (_isDisposed) return;

            lock (_syncLock)
            {
                try
                {
                    // Clearing the running flag makes IsConnected report false at once, so
                    // heartbeat sends stop before the socket closes.
                    _isRunning = false;
                    _isCancel = false;

                    // Closing the socket makes the blocked stream.Read in ListenForData throw,
                    // which ends the listener loop.
                    _socketConnection?.Close();
                    if (_clientReceiveThread != null && _clientReceiveThread.IsAlive)
                    {
                        // Waits up to one second for the listener to exit before aborting it;
                        // ListenForData does not record that abort as an error.
                        if (!_clientReceiveThread.Join(1000))
                        {
                            _clientReceiveThread.Abort();
                        }
                    }
                    ErrorMessage = "Disconnected...";
                }
                catch (Exception ex)
                {
                    ErrorMessage = "Stop failed: " + ex.Message;
                }
                finally
                {
                    // Cleared even if Join or Abort throws, so a later Start creates a fresh
                    // thread.
                    _clientReceiveThread = null;
                }
            }
        }
        #endregion

        public bool IsConnected()
        {
            // Reports false before the listener has connected or after it has stopped.
            if (_socketConnection == null || !_isRunning)
                return false;
            try
            {
                lock (_isConnectLock)
                {
                    Socket s = _socketConnection.Client;
                    // Poll waits up to 1000 microseconds; a socket that is readable yet has zero
                    // bytes available means the peer closed the connection. Any exception also
                    // yields false.
                    bool readable = s.Poll(1000, SelectMode.SelectRead);
                    bool noBytesAvailable = (s.Available == 0);
                    if (readable && noBytesAvailable)
                        return false;
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Throws only after disposal. A dead connection only sets ErrorMessage, and send errors
        /// set it and call Stop.
        /// </summary>
        public void SendCommand(Command command, CommandParameters parameters = CommandParameters.None, byte[] data = null)
        {
            if (_isDisposed)
                throw new ObjectDisposedException(GetType().Name);

            if (!IsConnected())
            {
                ErrorMessage = "Session Expired...";
                return;
            }

            lock (_syncLock)
            {
                try
                {
                    // Building also records the command and parameter for later DataReceived
                    // events and clears ErrorMessage.
                    var packet = BuildCommandPacket(command, parameters, data);
                    if (packet != null && packet.Length > 0)
                    {
                        SendPacket(packet);
                    }
                }
                catch (SocketException ex)
                {
                    ErrorMessage = "Network error: " + ex.Message;
                    Stop();
                }
                catch (Exception ex)
                {
                    ErrorMessage = "Unexpected error: " + ex.Message;
                    Stop();
                }
            }
        }

        /// <summary>
        /// Blocks the calling thread for the whole upload while holding _syncLock; on any failure
        /// it returns false with ErrorMessage set.
        /// </summary>
        public bool UpdateGatewayFirmware(byte[] firmwareData)
        {
            // Set before any check, so replies raised during the upload are tagged as
            // ProgramDevice.
            _currentCommand = Command.ProgramDevice;
            _currentCommandParam = CommandParameters.None;
            if (_isDisposed)
                throw new ObjectDisposedException(GetType().Name);
            if (!IsConnected())
            {
                ErrorMessage = "Session Expired...";
                return false;
            }
            lock (_syncLock)
            {
                try
                {
                    // دریافت داده‌ها و CRC از هدر
                    int crcInFile = 0;
                    // filedata receives the bytes after the 256-byte header, and crcInFile
                    // receives the CRC taken from the header.
                    if (!IsValidFirmwareFile(firmwareData, out byte[] filedata, out crcInFile))
                    {
                        ErrorMessage = "Invalid firmware data.";
                        return false;
                    }

                    // آماده‌سازی اولیه
                    var serialBytes = BitConverter.GetBytes(Convert.ToInt32(_gatewaySerial));
                    int totalDataSize = filedata.Length;
                    // Ceiling division into 450-byte chunks: 1000 bytes gives (1000 + 449) / 450 =
                    // 3 packets of 450, 450 and 100 bytes.
                    int totalPackets = (totalDataSize + 450 - 1) / 450;

                    // ارسال بسته اول (شروع برنامه)
                    var packet = new List<byte>();
                    packet.AddRange(HexStringToBytes(ConstCommandStr));
                    packet.Add(0x00);
                    // Length counts the fields between it and the CRC: 4 serial + 1 command + 2
                    // index + 2 packet count + 4 total size + 2 file CRC = 15.
                    packet.AddRange(BitConverter.GetBytes((ushort)(serialBytes.Length + 1 + 2 + 2 + 4 + 2)));
                    packet.AddRange(serialBytes);
                    packet.Add((byte)Command.ProgramDevice);
                    // Index 0 marks the start frame; data frames use indices 1 to totalPackets.
                    packet.AddRange(BitConverter.GetBytes((ushort)0x0000));
                    packet.AddRange(BitConverter.GetBytes((ushort)totalPackets));
                    packet.AddRange(BitConverter.GetBytes(totalDataSize));
                    packet.AddRange(BitConverter.GetBytes((ushort)crcInFile));
                    // CRC covers the bytes from index 1 to the end, skipping only the opening
                    // flag, and is appended low byte first.
                    var crc16 = CalculateCrc16(packet, 1, packet.Count);
                    packet.Add((byte)(crc16 & 0xFF));
                    packet.Add((byte)((crc16 >> 8) & 0xFF));
                    packet.Add(0x7E);

                    // ارسال بسته اول و انتظار پاسخ
                    _waitRecievedResponseHandle?.Reset();
                    // Both flags are stripped, and BytesToHdlc adds them back while escaping the
                    // body, CRC bytes included.
                    SendPacket(BytesToHdlc(packet.Skip(1).Take(packet.Count - 2)));
                    // Waits up to five seconds for ReadProgramDeviceAcks to signal; success is
                    // decided by the index test below, not by the wait result.
                    _waitRecievedResponseHandle.WaitOne(5000);

                    // گزارش پیشرفت برای بسته اول
                    FirmwarePacketProgress?.Invoke(1, totalPackets);

                    // بررسی پاسخ بسته اول
                    var receivedIndex = ProgramDevice_CurrntPacketIndex;
                    // The gateway must echo index 0 for the start frame.
                    if (receivedIndex != 0)
                    {
                        ErrorMessage = $"Unexpected response index for first packet: {receivedIndex}";
                        return false;
                    }

                    // ارسال بسته‌های داده (با شروع از 1)
                    for (ushort Current_packet_index = 0; Current_packet_index < totalPackets; Current_packet_index++)
                    {
                        int startIdx = Current_packet_index * 450;
                        // The last chunk is shorter: with 1000 bytes, loop index 2 starts at 900
                        // and takes Math.Min(450, 100) = 100 bytes.
                        int currentPacketSize = Math.Min(450, totalDataSize - startIdx);
                        var currentPacketData = filedata.Skip(startIdx).Take(currentPacketSize).ToArray();

                        packet = new List<byte>();
                        packet.AddRange(HexStringToBytes(ConstCommandStr));
                        packet.Add(0x00);
                        // Same length rule as the start frame, 4 + 1 + 2 + 2 + chunk size, so 459
                        // for a full chunk.
                        packet.AddRange(BitConverter.GetBytes((ushort)(serialBytes.Length + 1 + 2 + 2 + currentPacketSize)));
                        packet.AddRange(serialBytes);
                        packet.Add((byte)Command.ProgramDevice);
                        // The loop index is zero-based but frames are numbered from 1, and the ack
                        // must carry that same number.
                        packet.AddRange(BitConverter.GetBytes((ushort)(Current_packet_index + 1)));
                        packet.AddRange(BitConverter.GetBytes((ushort)currentPacketSize));
                        packet.AddRange(currentPacketData);
                        crc16 = CalculateCrc16(packet, 1, packet.Count);
                        packet.Add((byte)(crc16 & 0xFF));
                        packet.Add((byte)((crc16 >> 8) & 0xFF));
                        packet.Add(0x7E);
                        // Framed once, outside the retry loop, so every attempt resends identical
                        // bytes.
                        byte[] frameBody = packet.Skip(1).Take(packet.Count - 2).ToArray();
                        byte[] hdlcFrame = BytesToHdlc(frameBody);
                        const int maxRetries = 3;
                        bool success = false;

                        for (int attempt = 1; attempt <= maxRetries; attempt++)
                        {
                            _waitRecievedResponseHandle?.Reset();
                            SendPacket(hdlcFrame);
                            // Each attempt waits at most 80 ms for an ack, with a 10 ms pause
                            // after a miss, so a packet gives up after about 270 ms.
                            _waitRecievedResponseHandle.WaitOne(80);

                            receivedIndex = ProgramDevice_CurrntPacketIndex;

                            // An ack carrying any other index counts as a miss, and the frame is
                            // resent.
                            if (receivedIndex == Current_packet_index + 1)
                            {
                                success = true;
                                FirmwarePacketProgress?.Invoke(Current_packet_index + 1, totalPackets);
                                break;
                            }

                            Thread.Sleep(10);
                        }

                        if (!success)
                        {
                            // The reported number is the zero-based loop index, one less than the
                            // frame number sent.
                            ErrorMessage = $"Packet {Current_packet_index} failed after {maxRetries} retries.";
                            return false;
                        }
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    ErrorMessage = "Firmware update failed: " + ex.Message;
                    return false;
                }
            }
        }


        #region Networking (Private)

        /// <summary>
        /// Splits on colons and parses each part as hex, so "AA:BB:CC:DD:EE:FF" gives six bytes; a
        /// non-hex part throws FormatException.
        /// </summary>
        public byte[] ParseMacAddress(string mac) => mac.Split(':').Select(b => Convert.ToByte(b, 16)).ToArray();
   
        public void ConvertIpToByteArrayAndHex(string ipAddress, out byte[] byteArray, out string hexString)
        {
            // ابتدا رشته IP را تبدیل به آرایه بایت کنید
            byteArray = System.Net.IPAddress.Parse(ipAddress).GetAddressBytes();

            // سپس هر بایت را به فرمت هگزادسیمال تبدیل کنید
            hexString = string.Join(" ", byteArray.Select(b => $"0x{b:X2}"));
        }



        /// <summary>
        /// Runs on the listener thread and owns the connection from creation to close. The finally
        /// block clears the running flag on exit, which makes IsConnected, and so every sender,
        /// stop.
        /// </summary>
        private void ListenForData()
        {
            HeartBeat heartBeat = null;

            try
            {
                // Connects synchronously on this thread; a refused or unreachable gateway lands in
                // the SocketException handler, and the running flag is never set.
                _socketConnection = new TcpClient(_gatewayIp, _port);
                _socketConnection.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                // Set before the heartbeat starts, so that its first DeviceInfo, at once, is sent.
                _isRunning = true;
                if (HasHeartBeat)
                {
                    // The callback goes through SendCommand, so it takes _syncLock and waits while
                    // an upload holds it.
                    heartBeat = new HeartBeat(_socketConnection, 50, () =>
                    {
                        SendCommand(Command.DeviceInfo, CommandParameters.None);
                    });
                    heartBeat.Start();
                }
                byte[] buffer = new byte[DefaultBufferSize];

                // Reads until IsCancel is set or the socket reports disconnected; Stop closes the
                // socket to break a blocked Read.
                while (!IsCancel && _socketConnection.Connected)
                {
                    try
                    {
                        NetworkStream stream = _socketConnection.GetStream();
                        int bytesRead = stream.Read(buffer, 0, buffer.Length);

                        if (bytesRead > 0)
                        {
                            byte[] data = new byte[bytesRead];
                            Buffer.BlockCopy(buffer, 0, data, 0, bytesRead);
                            // Acks are scanned before subscribers run, so an upload waiting on the
                            // handle is released even if a handler is slow or throws.
                            ReadProgramDeviceAcks(data);
                            OnDataReceived(data);
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorMessage = "Data receive error: " + ex.Message;
                        break;
                    }

                }
            }
            catch (SocketException ex)
            {
                ErrorMessage = "Connection error: " + ex.Message;
            }
            catch (Exception ex)
            {
                // Stop aborts this thread when Join times out; that abort is not recorded as an
                // error.
                if (!ex.Message.Equals("Thread was being aborted."))
                    ErrorMessage = "Unexpected error: " + ex.Message;
            }
            finally
            {
                // Runs on every exit path, so the socket is closed and the heartbeat stopped and
                // disposed however the loop ended.
                _isRunning = false;
                _socketConnection?.Close();
                heartBeat?.Stop();
                heartBeat?.Dispose();

            }
        }

        private void OnDataReceived(byte[] data)
        {
            // The delegate is copied to a local first, so an unsubscribe on another thread between
            // the null test and the call cannot cause a NullReferenceException.
            var handler = DataReceived;
            if (handler != null)
            {
                try
                {
                    // DataString is the ASCII decoding of the raw bytes, so bytes above 0x7F
                    // appear as '?'.
                    handler(this, new DataReceivedEventArgs
                    {
                        Command = _currentCommand,
                        CommandParameters = _currentCommandParam,
                        DataBytes = data,
                        DataString = data != null ? System.Text.Encoding.ASCII.GetString(data) : string.Empty,
                    });
                }
                catch (Exception ex)
                {
                    if (!ex.Message.Equals("Thread was being aborted."))
                        ErrorMessage = "Event handler error: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// The gateway acknowledges each firmware packet with a ProgramDevice frame, escaped like
        /// the commands: 7E 14 00 00 len serial F0 index(LE) CRC 7E. Its index is the one the
        /// upload waits for (0 for the start frame).
        /// </summary>
        private void ReadProgramDeviceAcks(byte[] data)
        {
            // Frame state lives only for this call, so a frame whose closing flag arrives in a
            // later read is not recognized.
            var frame = new List<byte>();
            for (int i = 0; i < data.Length; i++)
            {
                // 0x7D escapes the next byte, which XOR 0x20 restores (7D 5E becomes 7E, 7D 5D
                // becomes 7D); a 0x7D at the end of the buffer is kept as is.
                if (data[i] == 0x7D && i + 1 < data.Length)
                    frame.Add((byte)(data[++i] ^ 0x20));
                else if (data[i] != 0x7E)
                    frame.Add(data[i]);
                else
                {
                    // After unescaping, frame[0] is the 0x14 prefix byte, frame[3..4] the length,
                    // frame[5..8] the serial, frame[9] the command and frame[10..11] the index; 14
                    // bytes covers these plus two CRC bytes. An opening flag finds an empty frame
                    // and only resets it.
                    if (frame.Count >= 14 && frame[0] == 0x14 && frame[9] == (byte)Command.ProgramDevice)
                    {
                        // The index is little-endian: bytes 03 00 give 3.
                        ProgramDevice_CurrntPacketIndex = (ushort)(frame[10] | frame[11] << 8);
                        _waitRecievedResponseHandle?.Set();
                    }
                    frame.Clear();
                }
            }
        }

        private void SendPacket(byte[] packet)
        {
            // Drops the packet without error when there is nothing to send or no connected socket;
            // write errors propagate to the caller's catch.
            if (packet == null || packet.Length == 0) return;
            if (_socketConnection == null || !_socketConnection.Connected) return;
            NetworkStream stream = _socketConnection.GetStream();
            if (stream.CanWrite)
            {
                stream.Write(packet, 0, packet.Length);
            }
        }
        #endregion

        #region Packet Building and Checksum

        /// <summary>
        /// Layout before escaping: prefix 7E 14 00, then the Session code or 0x00, a two-byte
        /// little-endian length, four serial bytes, command and parameter bytes (only the parameter
        /// for Session), optional data, CRC low and high, and the closing flag.
        /// </summary>
        private byte[] BuildCommandPacket(Command command, CommandParameters parameters, byte[] data = null)
        {

            _currentCommand = command;
            _currentCommandParam = parameters;
            ErrorMessage = string.Empty;
            byte paramByte = (byte)parameters;
            // Convert.ToUInt32 throws for a non-numeric serial; SendCommand catches that and stops
            // the client.
            var serialBytes = BitConverter.GetBytes(Convert.ToUInt32(_gatewaySerial));
            // For GetParameter with SerialNumber: 1 + 4 + 1 + 0 = 6, matching the serial, command
            // and parameter bytes.
            int contentLength = 1 + serialBytes.Length + (parameters == CommandParameters.None ? 0 : 1) + (data?.Length ?? 0);

            var packet = new List<byte>();
            packet.AddRange(HexStringToBytes(ConstCommandStr));
            packet.Add((byte)(command == Command.Session ? (byte)command : 0x00));
            packet.Add((byte)(contentLength & 0xFF));
            packet.Add((byte)((contentLength >> 8) & 0xFF));
            packet.AddRange(serialBytes);

            if (command == Command.Session)
                packet.Add(paramByte);
            else
            {
                packet.Add((byte)command);
                packet.Add(paramByte);
            }

            // Data is appended only for SetParameter with one of these parameters; other commands
            // send no data bytes.
            if (data != null && data.Length > 0 && command == Command.SetParameter && (
                parameters == CommandParameters.SerialNumber ||
                parameters == CommandParameters.LongRangeState ||
                parameters == CommandParameters.ReadPointerPosition ||
                parameters == CommandParameters.WritePointerPosition ||
                parameters == CommandParameters.EthernetInfo ||
                parameters == CommandParameters.EthernetPort ||
                parameters == CommandParameters.MACAddress))
            {
                packet.AddRange(data);
            }

            // Count is used as the end index, so the CRC covers bytes 1 to the end, excluding the
            // opening flag.
            ushort crc = CalculateCrc16(packet, 1, packet.Count);
            packet.Add((byte)(crc & 0xFF));
            packet.Add((byte)((crc >> 8) & 0xFF));
            packet.Add(0x7E);

            // Strips both flags and re-frames the body with escaping, as the firmware frames are.
            return BytesToHdlc(packet.Skip(1).Take(packet.Count - 2));
        }

        /// <summary>
        /// Reflected CRC-16 with polynomial 0xA001 and start value 0xFFFF over
        /// buffer[offset..count), where count is an end index rather than a length. Returns 0 for a
        /// null buffer or an empty range.
        /// </summary>
        private ushort CalculateCrc16(IList<byte> buffer, int offset, int count)
        {
            if (buffer == null || offset >= count) return 0;

            ushort crc = 0xFFFF;
            for (int i = offset; i < count; i++)
            {
                crc ^= buffer[i];
                for (int j = 0; j < 8; j++)
                {
                    bool lsb = (crc & 0x0001) != 0;
                    crc >>= 1;
                    if (lsb) crc ^= 0xA001;
                }
            }

            return crc;
        }

        /// <summary>
        /// True only when the header holds the expected vendor tag, an accepted device type, and a
        /// CRC field equal to the payload's CRC. Both out values are always assigned, and crcInFile
        /// can hold a parsed value even when false is returned.
        /// </summary>
        private bool IsValidFirmwareFile(byte[] inputFile, out byte[] dataFile, out int crcInFile)
        {
            dataFile = new byte[Math.Max(0, inputFile.Length - ConstHeaderSize)];
            crcInFile = 0;

            try
            {
                // بررسی اندازه فایل
                if (inputFile.Length < ConstHeaderSize)
                    return false;

                // استخراج هدر (256 بایت اول)
                byte[] Header = new byte[ConstHeaderSize];
                Array.Copy(inputFile, Header, ConstHeaderSize);

                // استخراج داده‌های فایل (بعد از هدر)
                Array.Copy(inputFile, ConstHeaderSize, dataFile, 0, inputFile.Length - ConstHeaderSize);

                // بررسی هدر با کدپیج 1252
                string[] strArray = Encoding.GetEncoding(1252).GetString(Header).Split('-');

                if (strArray[0].Equals("Dorvinex") && (strArray[3].ToUpper().Equals("NEWGUARDE3") ||
                    strArray[3].ToUpper().Equals("REPEATER") ||
                    strArray[3].ToUpper().Equals("GUARDE3") ||
                    strArray[3].ToUpper().Equals("GUARDE2") ||
                    strArray[3].ToUpper().Equals("GATEWAY") || strArray[3].ToUpper().Equals("NETWORKRECEIVER")))
                {
                    // Asterisks and spaces are removed, so "12345**" parses as 12345; other text
                    // makes Convert.ToInt32 throw.
                    string crcText = strArray[4].Replace("*", string.Empty).Replace(" ", string.Empty);
                    crcInFile = Convert.ToInt32(crcText);

                    // محاسبه CRC برای فایل داده‌ها
                    var crc = CreateCrc16(dataFile, 0, dataFile.Length);
                    // The payload CRC uses the same algorithm as CalculateCrc16; an empty payload
                    // gives 0xFFFF.
                    if (crc == crcInFile)
                        return true;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"IsValidFirmwareFile error: {ex.Message}");
            }

            return false;
        }


        /// <summary>
        /// Same algorithm as CalculateCrc16 but without the null or empty-range guard, so an empty
        /// range returns 0xFFFF rather than 0.
        /// </summary>
        private static ushort CreateCrc16(IList<byte> buffer, int offset, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = offset; i < count; ++i)
            {
                crc ^= buffer[i];
                for (int j = 0; j < 8; ++j)
                {
                    var lsb = crc;
                    crc >>= 1;
                    if ((lsb & 1) != 0) crc ^= 0xA001;
                }
            }
            return crc;
        }

        /// <summary>
        /// Applied to ConstCommandStr, "7e 14 00" becomes {0x7E, 0x14, 0x00}; spaces are ignored,
        /// and blank input gives an empty array.
        /// </summary>
        private byte[] HexStringToBytes(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return new byte[0];
            hex = hex.Replace(" ", "");
            if (hex.Length % 2 != 0) throw new ArgumentException("Hex string must have even length");

            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }
        /// <summary>
        /// Wraps the bytes in 0x7E flags and escapes any inner 0x7E or 0x7D: {14, 7E, 01} becomes
        /// 7E 14 7D 5E 01 7E, which ReadProgramDeviceAcks reverses.
        /// </summary>
        public byte[] BytesToHdlc(IEnumerable<byte> buffer)
        {
            var result = new List<byte> { 0x7E }; // شروع با فلگ
            foreach (byte b in buffer)
            {
                switch (b)
                {
                    case 0x7E:
                        result.Add(0x7D);
                        result.Add(0x5E);
                        break;
                    case 0x7D:
                        result.Add(0x7D);
                        result.Add(0x5D);
                        break;
                    default:
                        result.Add(b);
                        break;
                }
            }
            result.Add(0x7E); // پایان با فلگ
            return result.ToArray();
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Managed cleanup happens only when called from Dispose; the finalizer path just marks the
        /// object disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_isDisposed) return;

            if (disposing)
            {
                // Stop must run before the disposed flag is set, because Stop returns early once
                // the object is disposed.
                Stop();
                if (_socketConnection != null)
                {
                    _socketConnection.Close();
                    _socketConnection = null;
                }
                if (_waitRecievedResponseHandle != null)
                {
                    // Disposes the caller-supplied handle shared with the upload, then clears the
                    // field.
                    _waitRecievedResponseHandle.Dispose();
                    _waitRecievedResponseHandle = null;
                }
            }

            _isDisposed = true;
        }

        ~GatewayTCPClient()
        {
            Dispose(false);
        }

        #endregion
    }
}
