/*
 * Connects a clock device to its Connection and speaks to it either through the binary Hdlc
 * protocol or through a text protocol. It reads attendance records and the images tied to them,
 * converts IP and MAC address text into the byte form the device uses, and moves the fingerprint
 * module between the clock mainboard and the PC. On the Hdlc path, HdlcGetRecord1 fetches a batch
 * of records into _records and caches the read pointer in _hdlcReadPointer. ProccessRecordData
 * then parses one record and calls ReadRecordImage, which uses that cached pointer plus
 * _hdlcReadPointerOffset to fetch the image. Several results are cached in fields and reused until
 * they expire: the empty status for 1000 ms, and the capture-image check until the clock gives a
 * definite answer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Threading;
using System.IO;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Diagnostics;

namespace TorleTor
{
    public partial class Clock : Device
    {
        /// <summary>
        /// Raw Hdlc record blocks, each HdlcRecordLen bytes, cut from one batch reply in
        /// HdlcGetRecord1. While it holds any, HdlcIsEmpty returns false without asking the clock.
        /// </summary>
        private readonly List<byte[]> _records = new List<byte[]>();
        private const int SensorModeBaudrate = 57600;
        private const int ClockModeBaudrate = 9600;
        /// <summary>
        /// GetHdlcRecordImage treats a paired packet whose length field is below 506 as the last
        /// packet of the image.
        /// </summary>
        private const int MaxImagePacketSize = 506;
        private const string NotSupported = "Not Supported!";
        private const string InvalidPassword = "Invalid Password!";
        private string _firmwareVersionTest = "Ver 96.0.0.1";
        private int _badRecordRetryCount;
        private bool _clockHasCaptureImageCapability;
        private int _connectionBaudRate;
        private int _currentPointer = 1;
        /// <summary>
        /// DisconnectFromSensor compares this against 2.7 to pick between the older and newer
        /// sensor handling.
        /// </summary>
        private float _firmwareVer;
        private string _hdlcDevCam;
        private string _hdlcDevMem;
        private string _hdlcDevModel;
        private string _hdlcDevVer;
        /// <summary>
        /// Set from GetReadPointer after each batch in HdlcGetRecord1. ReadRecordImage adds
        /// _hdlcReadPointerOffset to it to find the image of the current record.
        /// </summary>
        private int _hdlcReadPointer;
        /// <summary>
        /// Added to the pointer in ReadRecordImage and to GetReadPointer in HdlcGetRecord1, which
        /// then resets it to zero.
        /// </summary>
        private int _hdlcReadPointerOffset;
        /// <summary>
        /// Step back used when HdlcGetRecord1 rewinds the read pointer after a bad batch. A value
        /// of zero or less means a step of 1, and it returns to 0 after a rewind succeeds.
        /// </summary>
        private int _lastRecordOffsetForSetPointer = 0;
        private bool _isDateTimeRead;
        private bool _isSensorConnected;
        private byte _lastExecutedCommandCode;
        /// <summary>
        /// Empty status reused by HdlcIsEmpty until 1000 ms pass after the tick count stored beside
        /// it.
        /// </summary>
        private bool _lastGetRecordIsEmptyStatus;
        private int _lastGetRecordIsEmptyStatusTickCount;
        /// <summary>
        /// Passed to ClockRecord.Parse for text-protocol records. MustReadDateTime times its
        /// refresh through _lastReadDateTimeTickCount.
        /// </summary>
        protected DateTime _lastReadDateTime;
        private int _lastReadDateTimeTickCount;
        private ClockGetIoImagesState _getRecordIoImagesState = ClockGetIoImagesState.None;
        /// <summary>
        /// Cleared by ReadRecordImage before it runs the check. CheckClockCaptureImageCapability
        /// sets it back to true when no try gets a definite answer, so the check runs again on the
        /// next image.
        /// </summary>
        private bool _mustCheckClockHasCaptureImageCapability = true;
        public int PcCheckRecordWaitForRefresh { get; set; } = 0;
        private readonly BackgroundWorker _bw = new BackgroundWorker();
        /// <summary>
        /// 30 seconds, in Environment.TickCount milliseconds.
        /// </summary>
        private const int MustReadDateTimeTickCount = 30000;
        private bool _pcToFpm;
        private int _maxBadRecordRetryCount = 500;
        private bool _nextRecordIsError = false;
        /// <summary>
        /// Bytes of the previous batch reply. HdlcGetRecord1 accepts a new reply only if it matches
        /// the bytes stored here, then clears them.
        /// </summary>
        private List<byte> _currentPackets = new List<byte>();
        private string _deviceModel = string.Empty;
        private byte[] _oldPacket;

        /// <summary>
        /// This event will be fired when firmware update progress is changed.
        /// The percentage parameter will be the percent of elapsed recorded data.
        /// </summary>
        public event Action<int> ProgressChangedUpdateFirmware;

        /// <summary>
        /// InitializeSensor265 copies this to the sensor only when the sensor is a SensorSuprema.
        /// </summary>
        public bool ChangeFreeScan { get; set; }

        /// <summary>
        /// HdlcSwitchFpmBetweenMainboardAndPc sets this only after the clock reports success.
        /// </summary>
        public bool PcToFPM
        {
            get
            {
                return _pcToFpm;
            }
            set
            {
                _pcToFpm = value;
            }
        }

        /// <summary>
        /// The three-argument-protocol constructors create this for Suprema, Zk or SilkId. For any
        /// other sensor protocol type it is not assigned there.
        /// </summary>
        public Sensor Sensor { get; set; }

        /// <summary>
        /// When true, the 265 sensor path sends newBaudrate to the sensor after restarting it.
        /// </summary>
        public bool ClockSensor265AutoBaudRate { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether all io images will be received or not
        /// </summary>
        public ClockGetIoImagesState GetRecordIoImagesState
        {
            get
            {
                return _getRecordIoImagesState;
            }
            set
            {
                _getRecordIoImagesState = value;
            }
        }

        public int MaxBadRecordRetryCount
        {
            get
            {
                return _maxBadRecordRetryCount;
            }
            set
            {
                _maxBadRecordRetryCount = value;
            }
        }

        /// <summary>
        /// The pointer HdlcGetRecord1 read after its last batch, not a fresh query to the clock.
        /// </summary>
        public int CurrentHdlcReadPointer => _hdlcReadPointer;

        /// <summary>
        /// Constructor
        /// </summary>
        public Clock()
        {
        }

        /// <summary>
        /// Constructor; Accept connection as parameter
        /// </summary>
        public Clock(Connection connection)
        {
            SetConnection(connection);
            Logger.Log(TraceEventType.Verbose, "Create clock instance with this properties in Clock class constructor: " + Environment.NewLine);
        }

        /// <summary>
        /// The connection is set before the protocol, and the sensor that is created shares that
        /// same connection object with the clock.
        /// </summary>
        public Clock(Connection connection, ProtocolType protocol, int sourceAddress, int destAddress
            , EncryptionMode encryptionMode, ProtocolType sensorProtocolType)
        {
            SetConnection(connection);
            SetProtocol(protocol, sourceAddress, destAddress, encryptionMode);
            if (sensorProtocolType == ProtocolType.Suprema)
            {
                Sensor = new SensorSuprema(connection, sensorProtocolType);
            }
            else if (sensorProtocolType == ProtocolType.Zk)
            {
                Sensor = new ZkSensor(connection, sensorProtocolType);
            }
            else if (sensorProtocolType == ProtocolType.SilkId)
            {
                Sensor = new SensorSilkId(connection, sensorProtocolType);
            }
            Logger.Log(TraceEventType.Verbose, "Create clock by sensor instance with this properties in Clock class constructor: " + Environment.NewLine + "sensorProtocolType: " + sensorProtocolType.ToString());
        }

        /// <summary>
        /// Same sensor selection as the address-based constructor, but the protocol is set up from
        /// a single trtNumber.
        /// </summary>
        public Clock(Connection connection, ProtocolType protocol, int trtNumber, ProtocolType sensorProtocolType)
        {
            SetConnection(connection);
            SetProtocol(protocol, trtNumber);
            if (sensorProtocolType == ProtocolType.Suprema)
            {
                Sensor = new SensorSuprema(connection, sensorProtocolType);
            }
            else if (sensorProtocolType == ProtocolType.Zk)
            {
                Sensor = new ZkSensor(connection, sensorProtocolType);
            }
            else if (sensorProtocolType == ProtocolType.SilkId)
            {
                Sensor = new SensorSilkId(connection, sensorProtocolType);
            }
            Logger.Log(TraceEventType.Verbose, "Create clock by sensor instance with this properties in Clock class constructor: " + Environment.NewLine + "sensorProtocolType: " + sensorProtocolType.ToString());
        }

        /// <summary>
        /// We use this function to abstractly show progress of update fireware.
        /// </summary>
        protected virtual void OnProgressChanged(int percentage)
        {
            // The event is raised only when at least one handler is attached.
            if (ProgressChangedUpdateFirmware != null)
            {
                ProgressChangedUpdateFirmware(percentage);
            }
        }

        /// <summary>
        /// Batch replies are cut into blocks of this size. For example, 43 bytes after
        /// SetRecivedPacketBasedOnDeviceModel give blocks at 0, 14 and 28, and the last byte is
        /// left unused.
        /// </summary>
        protected virtual int HdlcRecordLen => 14;

        /// <summary>
        /// Parses a text-protocol reply using _lastReadDateTime and DateType, then tries to attach
        /// the record's image.
        /// </summary>
        protected virtual ClockRecord ProccessRecordData(string result)
        {
            var rec = ClockRecord.Parse(result, _lastReadDateTime, DateType, false);
            ReadRecordImage(rec);
            return rec;
        }

        /// <summary>
        /// Parses one Hdlc block. The R2 flag is true when _hdlcDevModel contains "R2" at a
        /// position after its first character.
        /// </summary>
        protected virtual Record ProccessRecordData(byte[] data)
        {
            Logger.Log(TraceEventType.Verbose, "ProccessRecordData");
            ClockRecord clockRecord;
            // On a failed parse, the raw bytes are shown as code page 1252 text in the exception
            // message.
            if (!ClockRecord.TryParseHdlc(data, out clockRecord, !string.IsNullOrEmpty(_hdlcDevModel) && _hdlcDevModel.IndexOf("R2") > 0, _hdlcDevModel))
                throw new InvalidRecordException(Encoding.GetEncoding(1252).GetString(data));
            clockRecord.Sequence = 'A';
            // Leave of absence is checked first, so a record flagged as both leave and mission
            // gets "01".
            if (clockRecord.IsLeaveOfAbsence)
                clockRecord.RecType1 = "01";
            else if (clockRecord.IsMission)
                clockRecord.RecType1 = "02";
            else
                clockRecord.RecType1 = "00";
            // Maps Exit to "02" and Enter to "03"; every other IOType gets "00".
            switch (clockRecord.IOType)
            {
                case IOType.Exit:
                    clockRecord.RecType2 = "02";
                    break;
                case IOType.Enter:
                    clockRecord.RecType2 = "03";
                    break;
                default:
                    clockRecord.RecType2 = "00";
                    break;
            }
            // The image is fetched last. If the fetch fails, ImageData is null but the parsed
            // record is still returned.
            ReadRecordImage(clockRecord);
            return clockRecord;
        }

        /// <summary>
        /// Handlers are forwarded to Sensor only if it exists at the moment of subscribing. A
        /// sensor assigned later does not receive handlers that were added earlier.
        /// </summary>
        public event ProgressChangedEventHandler ProgressChanged
        {
            add
            {
                _progressChanged += value;
                if (Sensor != null)
                    Sensor.ProgressChanged += value;
            }
            remove
            {
                _progressChanged -= value;
                if (Sensor != null)
                    Sensor.ProgressChanged -= value;
            }
        }

        protected event ProgressChangedEventHandler _progressChanged;

        public event IdentifyFingerprintCompletedEventHandler IdentifyFingerprintCompleted;
        public event EnrollFingerprintCompletedEventHandler EnrollFingerprintCompleted;
        public event EnrollFingerprintChangedProgressEventHandler EnrollFingerprintChangedProgress;
        public event VerifyFingerprintCompletedEventHandler VerifyFingerprintCompleted;

        /// <summary>
        /// Splits dotted text and keeps element 0 of Hdlc.Int32ToBytes for each of the first four
        /// parts. For example, "10.0.0.5.9" uses only 10, 0, 0 and 5. Any parse error is rethrown
        /// as ArgumentException.
        /// </summary>
        private static byte[] ConvertIpToHdlcNumber(string ipAddress)
        {
            if (string.IsNullOrEmpty(ipAddress))
                throw new ArgumentException("IP Address can not be empty");
            var fragList = ipAddress.Split('.');
            if(fragList.Length < 4)
                throw new ArgumentException("Invalid IP format");
            try
            {
                var res = new byte[4];
                res[0] = Hdlc.Int32ToBytes(int.Parse(fragList[0]))[0];
                res[1] = Hdlc.Int32ToBytes(int.Parse(fragList[1]))[0];
                res[2] = Hdlc.Int32ToBytes(int.Parse(fragList[2]))[0];
                res[3] = Hdlc.Int32ToBytes(int.Parse(fragList[3]))[0];
                return res;
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Invalid IP format", ex);
            }
        }

        /// <summary>
        /// Expects colon-separated hex, such as "00:1A:2B:3C:4D:5E", and keeps one byte per part
        /// for the first six parts.
        /// </summary>
        private static byte[] ConvertMacAddressToHdlcNumber(string macAddress)
        {
            if (string.IsNullOrEmpty(macAddress))
                throw new ArgumentException("IP Address can not be empty");
            var fragList = macAddress.Split(':');
            if (fragList.Length < 6)
                throw new ArgumentException("Invalid IP format");
            try
            {
                var res = new byte[6];
                res[0] = Hdlc.Int32ToBytes(int.Parse(fragList[0], NumberStyles.HexNumber))[0];
                res[1] = Hdlc.Int32ToBytes(int.Parse(fragList[1], NumberStyles.HexNumber))[0];
                res[2] = Hdlc.Int32ToBytes(int.Parse(fragList[2], NumberStyles.HexNumber))[0];
                res[3] = Hdlc.Int32ToBytes(int.Parse(fragList[3], NumberStyles.HexNumber))[0];
                res[4] = Hdlc.Int32ToBytes(int.Parse(fragList[4], NumberStyles.HexNumber))[0];
                res[5] = Hdlc.Int32ToBytes(int.Parse(fragList[5], NumberStyles.HexNumber))[0];
                return res;
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Invalid IP format", ex);
            }
        }

        /// <summary>
        /// Same conversion as the colon form, but the parts are separated by dashes, as in
        /// "00-1A-2B-3C-4D-5E".
        /// </summary>
        private static byte[] ConvertWifiMacAddressToHdlcNumber(string macAddress)
        {
            if (string.IsNullOrEmpty(macAddress))
                throw new ArgumentException("Mac Address can not be empty");
            var fragList = macAddress.Split('-');
            if (fragList.Length < 6)
                throw new ArgumentException("Invalid Mac format");
            try
            {
                var res = new byte[6];
                res[0] = Hdlc.Int32ToBytes(int.Parse(fragList[0], NumberStyles.HexNumber))[0];
                res[1] = Hdlc.Int32ToBytes(int.Parse(fragList[1], NumberStyles.HexNumber))[0];
                res[2] = Hdlc.Int32ToBytes(int.Parse(fragList[2], NumberStyles.HexNumber))[0];
                res[3] = Hdlc.Int32ToBytes(int.Parse(fragList[3], NumberStyles.HexNumber))[0];
                res[4] = Hdlc.Int32ToBytes(int.Parse(fragList[4], NumberStyles.HexNumber))[0];
                res[5] = Hdlc.Int32ToBytes(int.Parse(fragList[5], NumberStyles.HexNumber))[0];
                return res;
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Invalid Mac format", ex);
            }
        }

        /// <summary>
        /// Reverse of ConvertIpToHdlcNumber. The chars go back to bytes through code page 1252, the
        /// one the callers read them with, and the first four bytes are the octets. Extra chars are ignored.
        /// </summary>
        private static string ConvertHdlcNumberToIp(string number)
        {
            if (string.IsNullOrEmpty(number))
                throw new ArgumentException("number can not be empty");
            if (number.Length < 4)
                throw new ArgumentException("Invalid IP format");
            try
            {
                byte[] octets = Encoding.GetEncoding(1252).GetBytes(number);
                // Each octet is passed to Hdlc.BytesToInt32 as a one-byte array to get its number.
                return string.Format("{0}.{1}.{2}.{3}"
                    , Hdlc.BytesToInt32(new[] { octets[0] })
                    , Hdlc.BytesToInt32(new[] { octets[1] })
                    , Hdlc.BytesToInt32(new[] { octets[2] })
                    , Hdlc.BytesToInt32(new[] { octets[3] })
                    );
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Invalid IP format", ex);
            }
        }

        #region GetRecordImage

        /// <summary>
        /// Sends command 48 followed by three bytes of the read pointer. The image arrives as
        /// 256-byte packets joined in pairs into a 512-byte buffer: bytes 0-1 hold a counter, bytes
        /// 2-3 the payload length, then the payload and a checksum byte. Payloads are appended to
        /// data, and the method returns true only when one try reads every packet without error.
        /// </summary>
        private bool GetHdlcRecordImage(int readPointer, MemoryStream data)
        {
            // Starts as true, so the method returns false when SendCommand fails on every try.
            bool errorInRead = true;

            var readCounter = new ByteArray(0, 0, 0);
            var readLength = new ByteArray(0, 0, 0);

            //read record head info
            var readPointerBytes = Hdlc.Int32ToBytes(readPointer);
            var cmd = new byte[4];
            cmd[0] = 48;
            Array.Copy(readPointerBytes, 0, cmd, 1, 3);

            var tmpBuff = new byte[512];
            // Each try truncates data back to this position, so payload written by a failed try is
            // dropped.
            var imageStart = data.Position;
            int trying;
            for (trying = 0; trying < _connection.RetryCount; trying++)
            {
                bool pair = false;
                Logger.Log(TraceEventType.Verbose, "Getting Clock Record Image Try=" + trying);
                if (!_connection.SendCommand(cmd))
                    continue;
                bool imageNotCompleted = true;
                errorInRead = false;
                data.SetLength(imageStart);

                bool errorForCurrentTry = false;
                while (imageNotCompleted)
                {

                    var hdlcPacket = _connection.GetHdlcPacket(out byte[] packet);
                    packet = hdlcPacket?.GetData();

                    // Any packet that is not exactly 256 bytes, including a null one, fails the
                    // whole try.
                    if (packet != null && packet.Length == 256)
                    {
                        // The first packet of a pair fills the first half of the buffer and the
                        // loop waits for the second half.
                        if (!pair)
                        {
                            Array.Copy(packet, 0, tmpBuff, 0, 256);
                            pair = true;
                            continue;
                        }

                        Array.Copy(packet, 0, tmpBuff, 256, 256);
                        pair = false;

                        readCounter.LowByte = tmpBuff[0];
                        readCounter.HighByte = tmpBuff[1];
                        readLength.LowByte = tmpBuff[2];
                        readLength.HighByte = tmpBuff[3];
                        var packetLen = readLength.Int16Value;
                        // The checksum byte sits at packetLen + 4 and must fit in the 512-byte
                        // buffer, so a length of 508 or more is rejected. The largest accepted
                        // length is 507.
                        if (packetLen < 0 || packetLen + 4 >= tmpBuff.Length)
                        {
                            errorInRead = true;
                            Logger.Log(TraceEventType.Error, "Getting Clock Record Image Packet Error Invalid Packet Len=" + packetLen);
                        }
                        else
                        {
                            // The payload is written even when its checksum fails. The rest of the
                            // image is still read, and then the whole try is repeated.
                            var packetIsValid = IsValidImagePacket(tmpBuff, packetLen);
                            data.Write(tmpBuff, 4, packetLen);
                            if (!packetIsValid)
                            {
                                errorForCurrentTry = true;
                                Logger.Log(TraceEventType.Error, "Getting Clock Record Image Packet Error =" + readCounter.Int16Value
                                                                 + Environment.NewLine
                                                                 + "Data=" + Encoding.GetEncoding(1252).GetString(tmpBuff));

                            }
                            else
                                Logger.Log(TraceEventType.Verbose, "Getting Clock Record Image Packet OK =" + readCounter.Int16Value);
                        }
                    }
                    else
                    {
                        errorInRead = true;
                        if (packet == null)
                            Logger.Log(TraceEventType.Error, "Getting Clock Record Image Packet Error : data is null");

                        else
                            Logger.Log(TraceEventType.Error, "Getting Clock Record Image Packet Error Packet Len=" + packet.Length
                                                             + Environment.NewLine
                                                             + "Data=" + packet);
                    }
                    // After a framing error, waits 5 s and flushes input so leftover packets do
                    // not leak into the next try.
                    if (errorInRead)
                    {
                        Thread.Sleep(5000);
                        _connection.ClearInputBuffer(true);
                        break;
                    }

                    // For example, a length of 506 keeps reading, while 300 ends the image.
                    if (readLength.Int16Value < MaxImagePacketSize)
                        imageNotCompleted = false;
                }

                if (!errorInRead && !errorForCurrentTry)
                    break;
                // Keeps errorInRead true when the last try had a checksum failure, so the method
                // then reports an error.
                if (errorForCurrentTry) errorInRead = true;
            }
            Logger.Log(TraceEventType.Verbose, (errorInRead ? "Getting Clock Record Image Completed With Error" : "Getting Clock Record Image Completed Successfully"));
            return !errorInRead;
        }

        /// <summary>
        /// Works in two phases. First, subcommand 83 asks for the packet count of the image at
        /// readPointer, with a packet size of 184. Then subcommand 68 fetches packets 0 to
        /// packetCount - 1 in order, appending each payload to data. It returns false if no count
        /// was obtained or the retries ran out.
        /// </summary>
        private bool GetHdlcRecordImageStShine(int readPointer, MemoryStream data)
        {
            byte[] cmd;
            const int ePacketSize = 184;
            int packetCount = 0; //packets in the image
            // read info and get the packet count
            byte subCommand;

            var readPointerBytes = Hdlc.Int32ToBytes(readPointer);

            for (int i = 0; i < _connection.RetryCount; i++)
            {
                // Reset on each try so that a rejected reply never leaves a count behind.
                packetCount = 0;
                cmd = new byte[6];
                cmd[0] = 50;
                subCommand = 83;
                cmd[1] = subCommand;
                Array.Copy(readPointerBytes, 0, cmd, 2, 3);
                var pktPacketSize = Hdlc.Int32ToBytes(ePacketSize);
                // Sends one byte of the size encoding, the same byte that index 4 of the reply is
                // checked against.
                Array.Copy(pktPacketSize, 0, cmd, 5, 1);

                Logger.Log(TraceEventType.Verbose, "Getting Clock Record Image Try=" + i);

                try
                {
                    _connection.SendCommand(cmd);
                    var result = _connection.GetResult(out byte[] infoReply);
                    if (infoReply != null)
                    {
                        // The reply must echo the subcommand, the three pointer bytes and the size
                        // byte before its three-byte count is trusted. Any other reply leads to
                        // another try.
                        if (infoReply.Length > 7 && infoReply[0] == subCommand
                                            && infoReply[1] == readPointerBytes[0]
                                            && infoReply[2] == readPointerBytes[1]
                                            && infoReply[3] == readPointerBytes[2]
                                            && infoReply[4] == pktPacketSize[0])
                        {
                            packetCount = Hdlc.BytesToInt32(infoReply, 5, 3);
                            break;
                        }

                        // A single byte 2 means the clock has no image for this pointer. The loop
                        // stops without retrying, and packetCount stays 0.
                        if (infoReply.Length == 1 && infoReply[0] == (byte)HdlcResults.NoData)
                        {
                            Logger.Log(TraceEventType.Verbose, "Getting Clock Record Image Error No Data for Requested Image Number =" + readPointer);
                            break;
                        }
                    }
                    else
                    {
                        Logger.Log(TraceEventType.Verbose, "Getting Clock Record Image Error No Data for Requested Image Number =" + readPointer);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(TraceEventType.Verbose, "Getting Clock Record Image Error in sending commnad =" + ex.ToString());
                }
            }

            byte[] packetReply;
            bool errorInRead = false;
            bool morePackets = true;
            // All zeros, so fetching starts at packet 0.
            var packetNo = new byte[3];
            cmd = new byte[8];
            int errorCount = 0;

            // Packets are numbered 0 to packetCount - 1. For
            // example, packetCount 3 fetches packets 0, 1 and 2.
            if (packetCount > 0) // read image packets
            {
                while (morePackets)
                {
                    cmd[0] = 50;
                    subCommand = 68;
                    cmd[1] = subCommand;
                    Array.Copy(readPointerBytes, 0, cmd, 2, 3);
                    Array.Copy(packetNo, 0, cmd, 5, 3);

                    try
                    {
                        _connection.SendCommand(cmd);
                        var result = _connection.GetResult(out packetReply);

                            // A valid reply echoes the subcommand, the pointer and the packet
                            // number in its first 7 bytes and carries at most 184 payload bytes
                            // after them.
                            if (packetReply != null
                                && packetReply.Length >= 7
                                && packetReply.Length - 7 <= ePacketSize
                                && packetReply[0] == subCommand
                                && packetReply[1] == readPointerBytes[0]
                                && packetReply[2] == readPointerBytes[1]
                                && packetReply[3] == readPointerBytes[2]
                                && packetReply[4] == packetNo[0]
                                && packetReply[5] == packetNo[1]
                                && packetReply[6] == packetNo[2])
                            {
                                errorInRead = false;
                                var packet = new byte[ePacketSize];
                                Array.Copy(packetReply, 7, packet, 0, packetReply.Length - 7);
                                data.Write(packet, 0, packetReply.Length - 7);

                                // Advances packetNo only after a valid packet, so a retry asks for
                                // the same packet number again.
                                int packetNoFromPacket = Hdlc.BytesToInt32(packetNo, 0, 3);

                                if (packetNoFromPacket == packetCount - 1)
                                {
                                    morePackets = false;
                                }
                                else
                                {
                                    packetNoFromPacket++;
                                    var packetNoFromPacketBytes = Hdlc.Int32ToBytes(packetNoFromPacket);
                                    Array.Copy(packetNoFromPacketBytes, 0, packetNo, 0, 3);
                                }
                            }
                            else
                            {
                                errorInRead = true;
                                Logger.Log(TraceEventType.Verbose, "Getting Clock Record Image Error in getting data");
                            }
                            if (errorInRead)
                            {
                                // An invalid reply is thrown so that it goes through the same
                                // pause, flush and count as a send failure.
                                throw new Exception("errorInRead = Invalid Recived Packet");
                            }
                    }
                    catch (Exception)
                    {
                        // Waits 0.5 s, flushes input, then waits 1 s before asking for the same
                        // packet again.
                        Thread.Sleep(500);
                        _connection.ClearInputBuffer(true);
                        Thread.Sleep(1000);
                        errorCount++;
                        errorInRead = true;
                        // errorCount is never reset, so RetryCount limits the failures across the
                        // whole image, not per packet.
                        if (errorCount == _connection.RetryCount)
                        {
                            break;
                        }
                    }
                }

                // When some packets failed but the image still finished, the result is success,
                // with a different log message.
                if (errorCount > 0)
                {
                    if (errorInRead)
                        Logger.Log(TraceEventType.Error, "Getting Clock Record Image Completed With Error");
                    else
                        Logger.Log(TraceEventType.Verbose, "Getting Clock Record Image Completed Successfully With Some Errors During");
                }
                else
                {
                    Logger.Log(TraceEventType.Verbose, "Getting Clock Record Image Completed Successfully");
                }
            }
            else
            {
                errorInRead = true;
                Logger.Log(TraceEventType.Error, "Getting Clock Record Image Error in Getting Packet Count");
            }

            return !errorInRead;
        }

        /// <summary>
        /// Adds the four header bytes and the payload as bytes, which wrap modulo 256, and compares
        /// the sum with the byte that follows. For example, bytes that add up to 300 must be
        /// followed by 44. An index outside the array returns false.
        /// </summary>
        private bool IsValidImagePacket(byte[] data, int packetLen)
        {
            try
            {
                byte sum = 0;
                for (int i = 0; i < packetLen + 4; i++)
                    sum += data[i];
                return sum == data[packetLen + 4];
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "IsValidImagePacket Error:" + ex);
                return false;
            }
        }

        #endregion


        #region ConnectDisconnectClockSensor

        /// <summary>
        /// Disconnecting restarts the sensor and then hands the module back to the mainboard.
        /// Connecting switches it to the PC and prepares the sensor. Returns true only when the
        /// switch succeeds.
        /// </summary>
        private bool ConnectDisconnectClockSensor270(bool disconnect, int newBaudrate)
        {
            if (disconnect)
            {
                Sensor.Restart();
                if (SwitchFPMBetweenMainboardAndPC(false))
                    return true;
            }
            else
            {
                if (SwitchFPMBetweenMainboardAndPC(true))
                {
                    PrepareSensor();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Switches the module to the PC first, even when disconnecting, so the Sensor calls that
        /// follow reach the module. If a sensor call throws and tryToConnect is set, FindBaudRate
        /// searches for the rate, where 0 means none was found. The restart is then repeated, and
        /// the baud rate is set only if it differs from the rate found.
        /// </summary>
        private bool ConnectDisconnectClockSensor265(bool disconnect, bool tryToConnect, int newBaudrate)
        {
            // Saves the connection's current baud rate before any sensor call can change it.
            _connectionBaudRate = _connection.BaudRate;

            if (SwitchFPMBetweenMainboardAndPC(true))
            {
                try
                {
                    Sensor.Restart();
                    if (ClockSensor265AutoBaudRate)
                        Sensor.SetBaudRate(newBaudrate);
                    if (disconnect)
                        SwitchFPMBetweenMainboardAndPC(false);
                    else
                        InitializeSensor265();
                    return true;
                }
                catch
                {
                    if (!tryToConnect)
                        return false;
                    var findedBaudRate = Sensor.FindBaudRate();
                    if (findedBaudRate == 0)
                        return false;
                    Sensor.Restart();
                    if (ClockSensor265AutoBaudRate && findedBaudRate != newBaudrate)
                        Sensor.SetBaudRate(newBaudrate);
                    if (disconnect)
                        SwitchFPMBetweenMainboardAndPC(false);
                    else
                        InitializeSensor265();
                    return true;
                }
            }
            else
                return false;
        }

        /// <summary>
        /// Order matters here: the free-scan settings are set after Prepare and before
        /// ApplySettings, which sends them.
        /// </summary>
        private void InitializeSensor265()
        {
            Sensor.Prepare();
            Sensor.IsFreeScan = false;
            //Handle Suprema
            if (Sensor is SensorSuprema)
            {
                ((SensorSuprema)Sensor).ChangeFreeScan = ChangeFreeScan;
            }
            Sensor.ApplySettings();
        }

        /// <summary>
        /// Firmware below 2.7 takes the 265 route with an optional baud reset. Newer firmware only
        /// restarts the sensor. Both then return the module to the mainboard.
        /// </summary>
        private void DisconnectFromSensor(int newBaudrate)
        {
            if (_firmwareVer < 2.7)
            {
                Sensor.Restart();
                if (ClockSensor265AutoBaudRate)
                    Sensor.SetBaudRate(newBaudrate);
                SwitchFPMBetweenMainboardAndPC(false);
            }
            else
            {
                Sensor.Restart();
                SwitchFPMBetweenMainboardAndPC(false);
            }
        }

        #endregion

        /// <summary>
        /// On Hdlc, this hands the check to HdlcCheckClockCaptureImageCapability. On the text
        /// protocol, it sends "ACM?" with a reply length of 4 for RS232 and 8 otherwise. A reply
        /// starting with "YES" means yes. A first "I" is ignored and a second one means no, so the
        /// replies "I" then "I" give no, and "I" then "YES" give yes.
        /// </summary>
        private void CheckClockCaptureImageCapability()
        {
            Logger.Log(TraceEventType.Verbose, "Checking Clock Capture Image Capability");

            if (IsHdlcProtocol())
            {
                HdlcCheckClockCaptureImageCapability();
                Logger.Log(TraceEventType.Verbose, string.Format("Clock Capture Image Capability:{0}",
                    _clockHasCaptureImageCapability));
                return;
            }
            _clockHasCaptureImageCapability = false;
            var packetSize = Protocol is RS232 ? 4 : 8;
            bool firstFail = true;
            var success = false;
            for (var i = 0; i < _connection.RetryCount; i++)
            {
                var tempData = _connection.SendCommandAndGetResult("ACM?", packetSize);
                tempData = Protocol.GetPacketData(tempData);
                tempData = tempData.ToUpper();
                if (tempData.IndexOf("YES") == 0)
                {
                    _clockHasCaptureImageCapability = true;
                    success = true;
                    Logger.Log(TraceEventType.Verbose, "Clock Capture Image Capability = YES");
                    break;
                }

                if (tempData == "I")
                {
                    if (firstFail)
                    {
                        firstFail = false;
                        // Goes straight to the next try, skipping the pause and flush that other
                        // unclear replies get.
                        continue;
                    }
                    _clockHasCaptureImageCapability = false;
                    success = true;
                    Logger.Log(TraceEventType.Verbose, "Clock Capture Image Capability = NO");
                    break;
                }


                Thread.Sleep(1000);
                _connection.ClearInputBuffer();
                Logger.Log(TraceEventType.Verbose, "Error in Checking Clock Capture Image Capability:" + tempData);
            }
            _mustCheckClockHasCaptureImageCapability = !success;
        }

        /// <summary>
        /// Sends command 82 with 1 for the PC or 0 for the mainboard. It waits 1 s whatever the
        /// result and updates PcToFPM only on success.
        /// </summary>
        private bool HdlcSwitchFpmBetweenMainboardAndPc(bool toPc)
        {
            var receivedData = _connection.SendCommandAndGetHdlcResult(new byte[] { 82, (byte)(toPc ? 1 : 0) });
            Thread.Sleep(1000);
            if (Hdlc.GetResultType(receivedData) == HdlcResults.Success)
            {
                PcToFPM = toPc;
                return true;
            }
            return false;
        }

        private bool IsHdlcProtocol()
        {
            return Protocol is Hdlc;
        }

        /// <summary>
        /// True once at least MustReadDateTimeTickCount (30000 ms) has passed since
        /// _lastReadDateTimeTickCount, measured with Environment.TickCount. The gap is taken as an
        /// unsigned difference, so it stays right when the tick count wraps past int.MaxValue to
        /// int.MinValue. Equal ticks give false.
        /// </summary>
        private bool MustReadDateTime()
        {
            var res = false;
            // For example, a last tick of int.MaxValue - 10000 and a current tick of int.MinValue
            // + 20000 give an unsigned gap of 30001, which returns true.
            var tickCount = Environment.TickCount;
            if (tickCount > _lastReadDateTimeTickCount)
                res = unchecked((uint)(tickCount - _lastReadDateTimeTickCount)) >= MustReadDateTimeTickCount;
            else if (tickCount < _lastReadDateTimeTickCount)
                res = unchecked((uint)(tickCount - _lastReadDateTimeTickCount)) >= MustReadDateTimeTickCount;
            return res;
        }

        /// <summary>
        /// Always resets ImageData to null and ReadPointer to -1 first. An image is fetched when
        /// the state is All, when the ID is 9999999999, or when the state is CardsOnly and the
        /// record is not a fingerprint record. Ver2 records without the Camera flag are skipped.
        /// </summary>
        private void ReadRecordImage(ClockRecord clockRecord)
        {
            Logger.Log(TraceEventType.Verbose, string.Format("ReadRecordImage RecordVersion:{0} Camera:{1}", clockRecord.RecordVersion, clockRecord.Camera));

            clockRecord.ImageData = null;
            clockRecord.ReadPointer = -1;
            if (clockRecord.RecordVersion == ClockRecordVersion.Ver2
                && !clockRecord.Camera)
                return;
            Logger.Log(TraceEventType.Verbose, string.Format("GetRecordIoImagesState:{0}", GetRecordIoImagesState));
            if (GetRecordIoImagesState == ClockGetIoImagesState.All
                || clockRecord.ID == 9999999999
                || (GetRecordIoImagesState == ClockGetIoImagesState.CardsOnly
                    && !clockRecord.FingerPrint))
            {
                // The capability check runs the first time an image is needed, and again later
                // only if an earlier check got no definite answer.
                if (_mustCheckClockHasCaptureImageCapability)
                {
                    _mustCheckClockHasCaptureImageCapability = false;
                    CheckClockCaptureImageCapability();
                }
                clockRecord.ImageData = new MemoryStream();
                try
                {
                    int readPointer;
                    // HDLC takes the pointer cached by HdlcGetRecord plus the pending offset.
                    // Other protocols ask the clock.
                    if (IsHdlcProtocol())
                        readPointer = _hdlcReadPointer + _hdlcReadPointerOffset;
                    else
                        readPointer = GetReadPointer();
                    // On a false result or an exception, the stream is closed and ImageData
                    // returns to null, so callers see either a filled stream or null.
                    if (!GetRecordImage(readPointer, clockRecord.ImageData))
                    {
                        clockRecord.ImageData.Close();
                        clockRecord.ImageData = null;
                    }
                }
                catch (Exception)
                {
                    if (clockRecord.ImageData != null)
                    {
                        clockRecord.ImageData.Close();
                        clockRecord.ImageData = null;
                    }
                }
            }
        }

        #region Hdlc

        /// <summary>
        /// Reports false while records are buffered. Otherwise it reuses the cached status for 1000
        /// ms, and after that sends command 0x02, which expects a 2-byte reply. A first byte of 0
        /// means empty, and the second byte is kept in _lastExecutedCommandCode.
        /// </summary>
        private bool HdlcIsEmpty()
        {
            if (_records.Count > 0)
                return false;
            var nowTickCount = Environment.TickCount;
            if (Math.Abs(nowTickCount - _lastGetRecordIsEmptyStatusTickCount) >= 1000)
            {
                byte[] data = null;
                var retry = 0;
                // Up to 5 attempts, with a flush and a 1 s pause between them. After five bad
                // replies it throws InvalidRecordException.
                do
                {
                    try
                    {
                        data = _connection.SendCommandAndGetHdlcResult(new byte[] { 0x02 });
                        if (data != null && data.Length == 2)
                            break;
                    }
                    catch
                    {
                        data = null;
                    }
                    _connection.ClearInputBuffer();
                    Thread.Sleep(1000);
                } while ((data == null || data.Length != 2) && ++retry < 5);
                if (data == null || data.Length != 2)
                    throw new InvalidRecordException(string.Empty);
                _lastGetRecordIsEmptyStatus = (data[0] == 0x00);
                _lastExecutedCommandCode = data[1];
                _lastGetRecordIsEmptyStatusTickCount = Environment.TickCount;
            }
            return _lastGetRecordIsEmptyStatus;
        }

        /// <summary>
        /// Delegates to the bool overload with false.
        /// </summary>
        private Record HdlcGetRecord()
        {
            return HdlcGetRecord(false);
        }

        /// <summary>
        /// Returns false whenever either side is null or empty. Otherwise it compares the two
        /// element by element.
        /// </summary>
        private bool CompareWith(byte[] otherArray)
        {
            if (_currentPackets == null || _currentPackets.Count == 0 || otherArray == null || otherArray.Length == 0)
                return false;
            return _currentPackets.SequenceEqual(otherArray);
        }

        /// <summary>
        /// Contacts the clock only when _records is empty. It sends 0x21 when useCtrlIAndC is set
        /// and 0x20 otherwise, splits a multi-byte reply into records, then refreshes
        /// _hdlcReadPointer. With useCtrlIAndC set, a bad reply rewinds the read pointer and the
        /// method returns null.
        /// </summary>
        private Record HdlcGetRecord1(bool useCtrlIAndC)
        {
            Record result = null;
            var recordPos = 0;
            if (_records.Count == 0)
            {
                byte[] data;
                recordPos = GetReadPointer() + _hdlcReadPointerOffset;
                _hdlcReadPointerOffset = 0;

                bool issame = true;
                data = useCtrlIAndC ? _connection.SendCommandAndGetHdlcResult(new byte[] { 0x21 }) : _connection.SendCommandAndGetHdlcResult(new byte[] { 0x20 });

                // When nothing is stored, a non-empty reply is stored and accepted. When a reply
                // is stored, the new one is accepted only if it is identical, and the store is
                // then cleared. A different reply, or an empty one with nothing stored, counts as
                // failure.
                if (data != null && data.Length > 0 && _currentPackets.Count == 0) _currentPackets.AddRange(data);
                else
                {
                    issame = CompareWith(data);
                    if (issame) _currentPackets.Clear();
                }

                if (data == null || data.Length == 0 || !issame)
                {
                    // The 0x20 path throws on failure. The 0x21 path instead tries to step the
                    // read pointer back.
                    if (!useCtrlIAndC) throw new InvalidRecordException(string.Empty);
                    try
                    {
                        int nth = 0;
                        // nth runs from 1 to 9, so there are at most nine rewind attempts, 200 ms
                        // apart. A successful one clears _nextRecordIsError, while an exception
                        // sets it.
                        while (++nth < 10)
                        {
                            recordPos = GetReadPointer();

                            if (SetReadPointer(recordPos - (_lastRecordOffsetForSetPointer > 0 ? _lastRecordOffsetForSetPointer : 1)))
                            {
                                Logger.LogSpecific(TraceEventType.Verbose,
                                    string.Format(
                                        "Ip : {0} - Clock::SetReadPointer to : {1} - Nth : {2}\n ",
                                        ((TCPIPConnection)_connection).IP, recordPos - 1, nth));
                                _lastRecordOffsetForSetPointer = 0;
                                _nextRecordIsError = false;
                                break;
                            }
                            Thread.Sleep(200);
                        }
                    }
                    catch (Exception ex)
                    {
                        _nextRecordIsError = true;
                        Logger.LogSpecific(TraceEventType.Error, "Ip : " + ((TCPIPConnection)_connection).IP + " - Clock::SetReadPointer Error. " + ex);
                    }

                    Logger.LogSpecific(TraceEventType.Verbose, "Ip : " + ((TCPIPConnection)_connection).IP + " - Clock::HdlcGetRecord(true) return null. ");

                    return result;
                }

                // Hex dump used only for the log; for example, the bytes 0x0A and 0xFF give "0A
                // FF".
                var vrecord = data.Select(b => b.ToString("X2")).ToArray();
                var srecord = string.Join(" ", vrecord);
                Logger.LogSpecific(TraceEventType.Information, "HdlcGetRecord(" + (useCtrlIAndC ? "0x23" : "0x20") + ")-> Ip : " + ((TCPIPConnection)_connection).IP + " - ReadHdlcParameter bytes : " + srecord);

                // A multi-byte reply holds records and marks the clock as not empty. A single byte
                // is a result code, and NoData there means empty.
                if (data.Length > 1)
                {
                    data = SetRecivedPacketBasedOnDeviceModel(data);

                    int dataPos = 0;

                    while ((dataPos + HdlcRecordLen <= data.Length))
                    {
                        var record = new byte[HdlcRecordLen];
                        Array.Copy(data, dataPos, record, 0, HdlcRecordLen);
                        _records.Add(record);
                        dataPos += HdlcRecordLen;
                    }


                    _lastGetRecordIsEmptyStatus = false;
                    _lastGetRecordIsEmptyStatusTickCount = Environment.TickCount;
                }
                else if (data.Length == 1)
                {
                    _lastGetRecordIsEmptyStatus = Hdlc.GetResultType(data) == HdlcResults.NoData;
                    _lastGetRecordIsEmptyStatusTickCount = Environment.TickCount;
                }

                // One retry after 100 ms. If both reads fail, the errors are logged and
                // _hdlcReadPointer keeps its previous value.
                try
                {
                    Logger.LogSpecific(TraceEventType.Information, string.Format("HdlcGetRecord({0})", useCtrlIAndC));
                    _hdlcReadPointer = GetReadPointer();
                }
                catch (Exception ex)
                {
                    Logger.LogSpecific(TraceEventType.Information, string.Format("HdlcGetRecord({0})\r\n error : {1}", useCtrlIAndC, ex.Message));
                    Thread.Sleep(100);

                    try
                    {
                        _hdlcReadPointer = GetReadPointer();
                    }
                    catch (Exception ex1)
                    {
                        Logger.LogSpecific(TraceEventType.Error, "Clock::GetReadPointer try again Error. " + ex1);
                    }

                    Logger.LogSpecific(TraceEventType.Error, "Clock::GetReadPointer Error. " + ex);
                }
            }
            // Only the 0x20 path parses a record; with useCtrlIAndC set the method returns null
            // even when records are buffered.
            if (_records.Count > 0 && !useCtrlIAndC)
            {
                var record = _records[0];
                result = ProccessRecordData(record);
            }
            return result;
        }

        #endregion
    }
}
