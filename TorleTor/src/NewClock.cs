/*
 * Drives a time-clock device through `cn`, using either a binary HDLC protocol or a text protocol
 * chosen by `Protocol`. It reads attendance records and their optional images, the device
 * date/time, device info and parameters, and switches the fingerprint module between the mainboard
 * and the PC. For HDLC, records are fetched in batches into `_records` and used one at a time from
 * the front. `_hdlcReadPointer` plus `_hdlcReadPointerOffset` gives the image number of the
 * current record. The model string cached in `_deviceModel` decides how many header bytes are
 * stripped from each reply. Image capability is checked lazily before the first image read and is
 * checked again later if that check fails or gets no clear answer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using FP_CLOCKLib;

namespace TorleTor
{
    public partial class NewClock : NewDevice
    {
        private const int SensorModeBaudrate = 57600;
        private const int ClockModeBaudrate = 9600;
        /// <summary>
        /// Milliseconds compared against an `Environment.TickCount` difference in MustReadDateTime,
        /// so 30000 means the date/time is due again after 30 seconds.
        /// </summary>
        private const int MustReadDateTimeTickCount = 30000;
        /// <summary>
        /// A frame payload shorter than this marks the last frame of an image. 506 payload bytes
        /// plus 4 header bytes plus 1 checksum byte is 511, which fits the 512-byte frame buffer.
        /// </summary>
        private const int MaxImagePacketSize = 506;
        private const string NotSupported = "Not Supported!";

        /// <summary>
        /// Raw record slices of HdlcRecordLen bytes from the last batch. Index 0 is the current
        /// record until HdlcNextRecord removes it.
        /// </summary>
        private readonly List<byte[]> _records = new List<byte[]>();
        private readonly BackgroundWorker _bw = new BackgroundWorker();

        private int _badRecordRetryCount;
        private bool _clockHasCaptureImageCapability;
        /// <summary>
        /// With the default None, ReadRecordImage attaches no image to any record.
        /// </summary>
        private ClockGetIoImagesState _getRecordIoImagesState = ClockGetIoImagesState.None;
        private int _connectionBaudRate;
        private float _firmwareVer;
        private string _hdlcDevCam;
        private string _hdlcDevMem;
        private string _hdlcDevModel;
        private string _hdlcDevVer;
        /// <summary>
        /// Set from GetReadPointer after each batch fetch. The offset counts the records used from
        /// that batch, and the sum is the image number of the front record.
        /// </summary>
        private int _hdlcReadPointer;
        private int _hdlcReadPointerOffset;
        private bool _isDateTimeRead;
        private bool _isSensorConnected;
        /// <summary>
        /// Starts true so the first image read runs the capability check. It is cleared before the
        /// check and set back to true when the HDLC check throws or the text check gets no clear
        /// answer.
        /// </summary>
        private bool _mustCheckClockHasCaptureImageCapability = true;
        private int _maxBadRecordRetryCount = 3;
        private bool _pcToFpm;
        private byte _lastExecutedCommandCode;
        /// <summary>
        /// Cached answer of HdlcIsEmpty together with the tick count when it was stored.
        /// HdlcGetRecord and HdlcDump refresh both when records arrive.
        /// </summary>
        private bool _lastGetRecordIsEmptyStatus;
        private int _lastGetRecordIsEmptyStatusTickCount;
        /// <summary>
        /// Empty until the first GetModel call in HdlcDump or SetRecivedPacketBasedOnDeviceModel.
        /// After that the cached value picks the reply header layout.
        /// </summary>
        private string _deviceModel = string.Empty;

        /// <summary>
        /// Passed to ClockRecord.Parse for text-protocol records. `_lastReadDateTimeTickCount` is
        /// what MustReadDateTime measures against.
        /// </summary>
        protected DateTime _lastReadDateTime;
        private int _lastReadDateTimeTickCount;
        /// <summary>
        /// Backing delegate for the ProgressChanged event accessors.
        /// </summary>
        protected event ProgressChangedEventHandler _progressChanged;

        public NewClock()
        {
        }

        public NewClock(NewConnection connection)
        {
            SetConnection(connection);
             Logger.Log(TraceEventType.Verbose,"Create clock instance with this properties in Clock class constructor: " + Environment.NewLine);
        }

        public NewClock(NewConnection connection, ProtocolType protocol, int sourceAddress, int destAddress, EncryptionMode encryptionMode, ProtocolType sensorProtocolType)
        {
            SetConnection(connection);
            SetProtocol(protocol, sourceAddress, destAddress, encryptionMode);
            // Only the Zk sensor protocol creates a sensor here. For any other value, Sensor stays
            // null until the property is set.
            if (sensorProtocolType == ProtocolType.Zk)
            {
                this.Sensor = new NewSensorZk(connection, sensorProtocolType);
            }
            Logger.Log(TraceEventType.Verbose,"Create clock by sensor instance with this properties in Clock class constructor: " +
                                 Environment.NewLine + "sensorProtocolType: " + sensorProtocolType);
        }


        /// <summary>
        /// Same as the address-based constructor, except the protocol is set up from a single
        /// trtNumber.
        /// </summary>
        public NewClock(NewConnection connection, ProtocolType protocol, int trtNumber, ProtocolType sensorProtocolType)
        {
            SetConnection(connection);
            SetProtocol(protocol, trtNumber);
            if (sensorProtocolType == ProtocolType.Zk)
            {
                this.Sensor = new NewSensorZk(connection, sensorProtocolType);
            }
            Logger.Log(TraceEventType.Verbose,"Create clock by sensor instance with this properties in Clock class constructor: " +
                                 Environment.NewLine + "sensorProtocolType: " + sensorProtocolType);
        }

        /// <summary>
        /// Updated only by HdlcSwitchFpmBetweenMainboardAndPc, and only after the device replies
        /// with success.
        /// </summary>
        public bool PcToFPM
        {
            get { return _pcToFpm; }
            set { _pcToFpm = value; }
        }

        public NewSensor Sensor { get; set; }

        /// <summary>
        /// When true, the pre-2.7 firmware paths push newBaudrate to the sensor with
        /// Sensor.SetBaudRate.
        /// </summary>
        public bool ClockSensor265AutoBaudRate { get; set; }

        /// <summary>
        /// All fetches an image for every record. CardsOnly fetches one only for records whose
        /// FingerPrint flag is false. Any other value fetches none.
        /// </summary>
        public ClockGetIoImagesState GetRecordIoImagesState
        {
            get { return _getRecordIoImagesState; }
            set { _getRecordIoImagesState = value; }
        }

        public int MaxBadRecordRetryCount
        {
            get { return _maxBadRecordRetryCount; }
            set { _maxBadRecordRetryCount = value; }
        }

        #region Protected methods

        /// <summary>
        /// HdlcGetRecord slices each batch by this length. HdlcDump uses a fixed 14 instead.
        /// </summary>
        protected virtual int HdlcRecordLen
        {
            get { return 14; }
        }

        /// <summary>
        /// Text-protocol path: the record is parsed relative to the last date/time read from the
        /// device, then an image may be attached.
        /// </summary>
        protected virtual ClockRecord ProccessRecordData(string result)
        {
            var record = ClockRecord.Parse(result, _lastReadDateTime, DateType, false);
            ReadRecordImage(record);
            return record;
        }

        /// <summary>
        /// HDLC path. The R2 layout flag is passed only when "R2" appears after the first character
        /// of the model string. A parse failure throws with the raw bytes shown as Windows-1252
        /// text. Sequence is always 'A'. RecType1 is 01 for leave, 02 for mission, and 00
        /// otherwise; leave is tested first, so it wins if both flags are set. RecType2 is 02 for
        /// Exit, 03 for Enter, and 00 for anything else.
        /// </summary>
        protected virtual Record ProccessRecordData(byte[] data)
        {
            Logger.Log(TraceEventType.Verbose, "ProccessRecordData");
            ClockRecord record;
            if (!ClockRecord.TryParseHdlc(data, out record, !string.IsNullOrEmpty(_hdlcDevModel) && _hdlcDevModel.IndexOf("R2") > 0, _hdlcDevModel))
                throw new InvalidRecordException(Encoding.GetEncoding(1252).GetString(data));
            record.Sequence = 'A';
            if (record.IsLeaveOfAbsence)
                record.RecType1 = "01";
            else if (record.IsMission)
                record.RecType1 = "02";
            else
                record.RecType1 = "00";
            switch (record.IOType)
            {
                case IOType.Exit:
                    record.RecType2 = "02";
                    break;
                case IOType.Enter:
                    record.RecType2 = "03";
                    break;
                default:
                    record.RecType2 = "00";
                    break;
            }
            ReadRecordImage(record);
            return record;
        }

        #endregion

        #region Process events

        /// <summary>
        /// Each handler is also attached to Sensor if it is non-null at subscribe time. A Sensor
        /// assigned later does not get earlier handlers. Removal acts on whatever Sensor is current
        /// at that moment.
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

        public event IdentifyFingerprintCompletedEventHandler IdentifyFingerprintCompleted;
        public event EnrollFingerprintCompletedEventHandler EnrollFingerprintCompleted;
        public event EnrollFingerprintChangedProgressEventHandler EnrollFingerprintChangedProgress;
        public event VerifyFingerprintCompletedEventHandler VerifyFingerprintCompleted;

        #endregion

        #region private methods

        /// <summary>
        /// Each of the first four dot-separated parts is parsed as decimal and reduced to element
        /// [0] of Hdlc.Int32ToBytes. Parts after the fourth are ignored, and a non-numeric part is
        /// rethrown as ArgumentException.
        /// </summary>
        private static byte[] ConvertIpToHdlcNumber(string ipAddress)
        {
            if (string.IsNullOrEmpty(ipAddress)) throw new ArgumentException("IP Address can not be empty");
            var loc = ipAddress.Split('.');
            if (loc.Length < 4) throw new ArgumentException("Invalid IP format");
            try
            {
                var locRes = new byte[4];
                locRes[0] = Hdlc.Int32ToBytes(int.Parse(loc[0]))[0];
                locRes[1] = Hdlc.Int32ToBytes(int.Parse(loc[1]))[0];
                locRes[2] = Hdlc.Int32ToBytes(int.Parse(loc[2]))[0];
                locRes[3] = Hdlc.Int32ToBytes(int.Parse(loc[3]))[0];
                return locRes;
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Invalid IP format", ex);
            }
        }
        /// <summary>
        /// Same scheme as the IP conversion, but with six colon-separated hexadecimal parts. Extra
        /// parts are ignored, and parse failures become ArgumentException.
        /// </summary>
        private static byte[] ConvertMacAddressToHdlcNumber(string macAddress)
        {
            if (string.IsNullOrEmpty(macAddress)) throw new ArgumentException("IP Address can not be empty");
            var loc = macAddress.Split(':');
            if (loc.Length < 6) throw new ArgumentException("Invalid IP format");
            try
            {
                    var locRes = new byte[6];
                    locRes[0] = Hdlc.Int32ToBytes(int.Parse(loc[0], System.Globalization.NumberStyles.HexNumber))[0];
                    locRes[1] = Hdlc.Int32ToBytes(int.Parse(loc[1], System.Globalization.NumberStyles.HexNumber))[0];
                    locRes[2] = Hdlc.Int32ToBytes(int.Parse(loc[2], System.Globalization.NumberStyles.HexNumber))[0];
                    locRes[3] = Hdlc.Int32ToBytes(int.Parse(loc[3], System.Globalization.NumberStyles.HexNumber))[0];
                    locRes[4] = Hdlc.Int32ToBytes(int.Parse(loc[4], System.Globalization.NumberStyles.HexNumber))[0];
                    locRes[5] = Hdlc.Int32ToBytes(int.Parse(loc[5], System.Globalization.NumberStyles.HexNumber))[0];
                    return locRes;
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Invalid IP format", ex);
            }
        }
        /// <summary>
        /// The first four characters are cast to byte, keeping their low 8 bits. Each is turned
        /// back into a number with Hdlc.BytesToInt32 and the four are joined with dots.
        /// </summary>
        private static String ConvertHdlcNumberToIp(string number)
        {
            if (string.IsNullOrEmpty(number)) throw new ArgumentException("number can not be empty");
            if (number.Length < 4) throw new ArgumentException("Invalid IP format");
            try
            {
                return string.Format("{0}.{1}.{2}.{3}",
                                     Hdlc.BytesToInt32(new[] {(byte) number[0]}),
                                     Hdlc.BytesToInt32(new[] {(byte) number[1]}),
                                     Hdlc.BytesToInt32(new[] {(byte) number[2]}),
                                     Hdlc.BytesToInt32(new[] {(byte) number[3]}));
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Invalid IP format", ex);
            }
        }

        /// <summary>
        /// Reads one record image over HDLC; the image arrives as a series of 512-byte frames, each
        /// sent by the clock as two 256-byte HDLC packets. Each frame's payload is appended to
        /// data; each retry first drops the bytes written by the failed attempt.
        /// </summary>
        private bool GetHdlcRecordImage(int readPointer, MemoryStream data)
        {
            bool errorInRead = true;
            var length = new ByteArray(0, 0, 0);
            var packetNumber = new ByteArray(0, 0, 0);
            // The request is command 0x30 followed by the first three bytes that Hdlc.Int32ToBytes
            // gives for the image number.
            byte[] packetNumberBytes = Hdlc.Int32ToBytes(readPointer);
            var hdlcPacket = new byte[4];
            hdlcPacket[0] = 0x30;
            Array.Copy(packetNumberBytes, 0, hdlcPacket, 1, 3);
            var imageBuffer = new byte[512];
            // Remembered so that each retry can truncate data back to this point. Without it,
            // partial or bad frames from a failed attempt would stay in front of the retried
            // image.
            long imageStart = data.Position;
            for (int retry = 0; retry < cn.RetryCount; retry++)
            {
                bool firstPacket = false;
                data.SetLength(imageStart);

                Logger.Log(TraceEventType.Verbose,"Getting Clock Record Image Try=" + retry);

                // A failed send moves on to the next attempt. errorInRead stays true, so if this
                // was the last attempt the method returns false.
                if (!cn.SendCommand(hdlcPacket)) continue;
                bool packads = true;
                errorInRead = false;
                bool isImageNotOk = false;
                while (packads)
                {
                    byte[] rawPacketData;
                    HdlcPacket packet = cn.GetHdlcPacket(out rawPacketData);
                    rawPacketData = packet != null ? packet.GetData() : null;
                    // Only 256-byte payloads are accepted. A null or differently sized payload
                    // counts as a framing error for this attempt.
                    if (rawPacketData != null && rawPacketData.Length == 256)
                    {
                        // The two halves alternate. The first fills bytes 0-255 and the loop reads
                        // again; the second fills bytes 256-511, and only then is the frame
                        // parsed.
                        if (!firstPacket)
                        {
                            Array.Copy(rawPacketData, 0, imageBuffer, 0, 256);
                            firstPacket = true;
                            continue;
                        }
                        Array.Copy(rawPacketData, 0, imageBuffer, 256, 256);
                        firstPacket = false;
                        // Bytes 0-1 are used only in log text. The 16-bit value in bytes 2-3 is
                        // taken as the payload length and also decides whether this is the last
                        // frame.
                        length.LowByte = imageBuffer[0];
                        length.HighByte = imageBuffer[1];
                        packetNumber.LowByte = imageBuffer[2];
                        packetNumber.HighByte = imageBuffer[3];
                        int packetLen = packetNumber.Int16Value;
                        // The payload plus 4 header bytes plus 1 checksum byte must fit in 512.
                        // For example, 506 gives 511 and passes, while 508 gives 513 and is
                        // rejected as a framing error.
                        if (packetLen < 0 || packetLen + 5 > imageBuffer.Length)
                        {
                            errorInRead = true;
                            Logger.Log(TraceEventType.Error, "Getting Clock Record Image Packet Error Invalid Packet Len=" + packetLen);
                        }
                        else
                        {
                            // The payload is written even when its checksum fails. The attempt is
                            // then marked bad, and the next attempt's SetLength discards it.
                            bool isOkImagePacket = IsValidImagePacket(imageBuffer, packetLen);
                            data.Write(imageBuffer, 4, packetLen);
                            if (!isOkImagePacket)
                            {
                                isImageNotOk = true;
                                Logger.Log(TraceEventType.Error,"Getting Clock Record Image Packet Error =" + length.Int16Value + Environment.NewLine +
                                                     "Data=" + Encoding.GetEncoding(1252).GetString(imageBuffer));
                            }
                            else Logger.Log(TraceEventType.Verbose,"Getting Clock Record Image Packet OK =" + length.Int16Value);
                        }
                    }
                    else
                    {
                        //errors
                        errorInRead = true;
                        if(rawPacketData == null)
                            Logger.Log(TraceEventType.Error,"Getting Clock Record Image Packet Error : data is null");
                        else
                            Logger.Log(TraceEventType.Error, "Getting Clock Record Image Packet Error Packet Len=" + rawPacketData.Length + Environment.NewLine +
                                                 "Data=" + rawPacketData);
                    }
                    // After a framing error the method waits 5 seconds and clears pending input
                    // before retrying. This keeps stale halves from pairing with the next
                    // attempt's packets.
                    if (errorInRead)
                    {
                        Thread.Sleep(5000);
                        cn.ClearInputBuffer(true);
                        break;
                    }
                    // For example, a 1200-byte image arrives as frames carrying 506, 506 and 188
                    // bytes. The loop stops after the third because 188 is below 506.
                    if (packetNumber.Int16Value < MaxImagePacketSize) packads = false;
                }
                // A clean attempt ends the retries. Otherwise a checksum failure is turned into an
                // error below, so it counts against the final result.
                if (!errorInRead && !isImageNotOk)
                {
                    break;
                }
                if (isImageNotOk) errorInRead = true;
            }
            if (errorInRead)
                Logger.Log(TraceEventType.Verbose,"Getting Clock Record Image Completed With Error");
            else
                Logger.Log(TraceEventType.Verbose,"Getting Clock Record Image Completed Successfully");

            // True only when the final attempt had no framing error and no checksum failure.
            return !errorInRead;
        }

        /// <summary>
        /// Two phases. First a size request (0x32, 0x53, 3-byte image number, chunk size 184) is
        /// retried until the reply echoes those fields and carries the chunk count. Then each chunk
        /// is requested with 0x32, 0x44, the image number and a 3-byte chunk number, from 0 to
        /// count-1. The data after each 7-byte echo is appended to data. The result is true only if
        /// every chunk arrived; bytes from a failed read are left in data.
        /// </summary>
        private bool GetHdlcRecordImageStShine(int readPointer, MemoryStream data)
        {
            byte[] hdlcPacket;
            int imagePacketSize = 184;
            int imagePacketCount = 0;
            byte[] imageBuffer;
            byte command;
            byte[] imagePacketCountBytes = Hdlc.Int32ToBytes(readPointer);
            for (int retry = 0; retry < cn.RetryCount; retry++)
            {
                imagePacketCount = 0;
                hdlcPacket = new byte[6];
                hdlcPacket[0] = 0x32;
                command = 0x53;
                hdlcPacket[1] = command;
                Array.Copy(imagePacketCountBytes, 0, hdlcPacket, 2, 3);
                var imagePacketSizeBytes = Hdlc.Int32ToBytes(imagePacketSize);
                Array.Copy(imagePacketSizeBytes, 0, hdlcPacket, 5, 1);
                Logger.Log(TraceEventType.Verbose,"Getting Clock Record Image Try=" + retry);
                try
                {
                    // An exception from sending or reading is logged and leads to the next
                    // attempt. A reply that fails the checks also just retries.
                    cn.SendCommand(hdlcPacket);
                    string result = cn.GetResult(out imageBuffer);
                    if (imageBuffer != null)
                    {
                        // The reply must be longer than 7 bytes and echo the command, image number
                        // and chunk size. Its bytes 5-7 then hold the chunk count.
                        if (imageBuffer.Length > 7 && imageBuffer[0] == command && imageBuffer[1] == imagePacketCountBytes[0]
                        && imageBuffer[2] == imagePacketCountBytes[1] && imageBuffer[3] == imagePacketCountBytes[2] &&
                        imageBuffer[4] == imagePacketSizeBytes[0])
                        {
                            imagePacketCount = Hdlc.BytesToInt32(imageBuffer, 5, 3);
                            break;
                        }
                        else if (imageBuffer.Length == 1 && imageBuffer[0] == 0x02)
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
                    Logger.Log(TraceEventType.Verbose, "Getting Clock Record Image Error in sending commnad =" + ex);
                }
            }
            bool errorInRead = false;
            bool readNextPacket = true;
            var packetNumber = new byte[] { 0x00, 0x00, 0x00 };
            hdlcPacket = new byte[8];
            int tryNextCount = 0;
            if (imagePacketCount > 0)
            {
                errorInRead = false;
                while (readNextPacket)
                {
                    hdlcPacket[0] = 0x32;
                    command = 0x44;
                    hdlcPacket[1] = command;
                    Array.Copy(imagePacketCountBytes, 0, hdlcPacket, 2, 3);
                    Array.Copy(packetNumber, 0, hdlcPacket, 5, 3);
                    try
                    {
                        errorInRead = false;
                        cn.SendCommand(hdlcPacket);
                        string result = cn.GetResult(out imageBuffer);
                        // The reply must echo command, image number and chunk number in bytes 0-6,
                        // and carry at most 184 data bytes after them. An exact 7-byte reply is
                        // accepted with no data.
                        if (imageBuffer != null && imageBuffer.Length >= 7 && imageBuffer.Length - 7 <= imagePacketSize &&
                        imageBuffer[0] == command && imageBuffer[1] == imagePacketCountBytes[0]
                        && imageBuffer[2] == imagePacketCountBytes[1] && imageBuffer[3] == imagePacketCountBytes[2] &&
                        imageBuffer[4] == packetNumber[0] && imageBuffer[5] == packetNumber[1] && imageBuffer[6] == packetNumber[2])
                        {
                            var dataToWrite = new byte[imagePacketSize];
                            Array.Copy(imageBuffer, 7, dataToWrite, 0, imageBuffer.Length - 7);
                            data.Write(dataToWrite, 0, imageBuffer.Length - 7);
                            int packetNumberInt = Hdlc.BytesToInt32(packetNumber, 0, 3);
                            // Chunks are numbered from 0. Reaching count-1 ends the loop;
                            // otherwise the next number's first three Int32ToBytes bytes are
                            // stored for the next request.
                            if (packetNumberInt == imagePacketCount - 1)
                            {
                                readNextPacket = false;
                            }
                            else
                            {
                                packetNumberInt++;
                                byte[] packetNumberBytes = Hdlc.Int32ToBytes(packetNumberInt);
                                Array.Copy(packetNumberBytes, 0, packetNumber, 0, 3);
                            }
                        }
                        else
                        {
                            errorInRead = true;
                            Logger.Log(TraceEventType.Verbose,"Getting Clock Record Image Error in getting data");
                        }
                        if (errorInRead)
                        {
                            //errors
                            throw new Exception("errorInRead = Invalid Recived Packet");
                        }
                    }
                    catch (Exception)
                    {
                        // Each bad or failed chunk waits 0.5 seconds, clears input, waits 1 second
                        // more, and then re-requests the same chunk number.
                        Thread.Sleep(500);
                        cn.ClearInputBuffer(true);
                        Thread.Sleep(1000);
                        tryNextCount++;
                        errorInRead = true;
                        // tryNextCount is never reset between chunks. RetryCount failures across
                        // the whole image end the read with errorInRead true.
                        if (tryNextCount == cn.RetryCount) break;
                    }
                }
                // The logs tell apart a clean read, a read that recovered from some failures, and
                // one that gave up.
                if (tryNextCount > 0)
                {
                    if (errorInRead)
                        Logger.Log(TraceEventType.Error,"Getting Clock Record Image Completed With Error");
                    else
                        Logger.Log(TraceEventType.Verbose,"Getting Clock Record Image Completed Successfully With Some Errors During");
                }
                else
                {
                    Logger.Log(TraceEventType.Verbose,"Getting Clock Record Image Completed Successfully");
                } 
            }
            else
            {
                // No usable count after all size attempts, including the no-data reply, is
                // reported as a failure.
                errorInRead = true;
                Logger.Log(TraceEventType.Error,"Getting Clock Record Image Error in Getting Packet Count");
            }
            return !errorInRead;
        }

        /// <summary>
        /// The checksum is the byte-wise sum, wrapping at 256, of the 4 header bytes and the
        /// payload. It must equal the byte right after the payload. For example, header 01 02 03 04
        /// with no payload sums to 10, so data[4] must be 10. If the checksum byte would fall
        /// outside data, the result is false.
        /// </summary>
        private bool IsValidImagePacket(byte[] data, int packetLen)
        {
            try
            {
                if (data == null || packetLen < 0 || packetLen + 4 >= data.Length) return false;
                byte resAll = 0;
                for (int i = 0; i < packetLen + 4; i++) resAll += data[i];
                return resAll == data[packetLen + 4];
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error,"IsValidImagePacket Error:" + ex);
                return false;
            }
        }

        /// <summary>
        /// To disconnect, it restarts the sensor and then switches the module back to the
        /// mainboard. To connect, it switches to the PC and prepares the sensor. The result is true
        /// only when the switch succeeded.
        /// </summary>
        private bool ConnectDisconnectClockSensor270(bool disconnect, int newBaudrate)
        {
            if (disconnect)
            {
                Sensor.Restart();
                if (SwitchFPMBetweenMainboardAndPC(false)) return true;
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
        /// The module is switched to the PC even when disconnecting, so the sensor can be restarted
        /// and reconfigured first. It is then switched back, or initialized when connecting. The
        /// connection's baud rate is saved in _connectionBaudRate before anything changes.
        /// </summary>
        private bool ConnectDisconnectClockSensor265(bool disconnect, bool tryToConnect, int newBaudrate)
        {
            _connectionBaudRate = cn.BaudRate;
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
                    // If the sensor does not respond and tryToConnect is set, its current baud
                    // rate is probed, with 0 meaning none was found. The same restart, rate and
                    // switch sequence is then repeated. The rate is set only when it differs, and
                    // exceptions here reach the caller.
                    if (!tryToConnect) return false;

                    int connectBaudRate = Sensor.FindBaudRate();
                    if (connectBaudRate == 0) return false;
                    Sensor.Restart();
                    if (ClockSensor265AutoBaudRate && !(connectBaudRate == newBaudrate))
                        Sensor.SetBaudRate(newBaudrate);
                    if (disconnect)
                        SwitchFPMBetweenMainboardAndPC(false);
                    else
                        InitializeSensor265();
                }
                // Once the module switch to the PC succeeded, the fallback path returns true
                // without checking the result of switching back.
                return true;
            }
            return false;
        }

        private void InitializeSensor265()
        {
            Sensor.Prepare();
            Sensor.IsFreeScan = false;
            Sensor.ApplySettings();
        }

        /// <summary>
        /// Firmware below 2.7 may also get a baud-rate change before returning to the mainboard.
        /// Since _firmwareVer starts at 0, this older path is used until a version is stored.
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

        /// <summary>
        /// HDLC devices are checked through the CAM field of the device info. Text devices get
        /// "ACM?", with a reply length of 4 on RS232 and 8 otherwise. A reply starting with YES
        /// means capable. A first "I" is ignored and asked again, and a second "I" means not
        /// capable. Any other reply waits 1 second, clears input and retries.
        /// </summary>
        private void CheckClockCaptureImageCapability()
        {
            Logger.Log(TraceEventType.Verbose,"Checking Clock Capture Image Capability");
            if (IsHdlcProtocol())
            {
                HdlcCheckClockCaptureImageCapability();
                Logger.Log(TraceEventType.Verbose, string.Format("Clock Capture Image Capability:{0}", _clockHasCaptureImageCapability));
            }
            else
            {
                _clockHasCaptureImageCapability = false;
                int pkLen = Protocol is RS232 ? 4 : 8;
                bool tryAsBit = true;
                bool state = false;
                for (int retry = 0; retry < cn.RetryCount; retry++)
                {
                    string result = cn.SendCommandAndGetResult("ACM?", pkLen);
                    result = Protocol.GetPacketData(result);
                    result = result.ToUpper();
                    if (result.IndexOf("YES") == 0)
                    {
                        _clockHasCaptureImageCapability = true;
                        state = true;
                        Logger.Log(TraceEventType.Verbose,"Clock Capture Image Capability = YES");
                    }
                    else if (result == "I")
                    {
                        if (tryAsBit)
                        {
                            tryAsBit = false;
                            continue;
                        }
                        _clockHasCaptureImageCapability = false;
                        state = true;
                        Logger.Log(TraceEventType.Verbose,"Clock Capture Image Capability = NO");
                    }
                    else
                    {
                        Thread.Sleep(1000);
                        cn.ClearInputBuffer();
                        Logger.Log(TraceEventType.Verbose,"Error in Checking Clock Capture Image Capability:" + result);
                        continue;
                    }
                    break;
                }
                // If no attempt gave a clear answer, the flag is set so the next image read checks
                // again.
                _mustCheckClockHasCaptureImageCapability = !state;
            }
        }

        private bool HdlcSwitchFpmBetweenMainboardAndPc(bool toPc)
        {
            // Command 0x52 with 1 switches the module to the PC and 0 switches it to the
            // mainboard. The 1-second pause happens whatever the reply is.
            byte[] readResult = cn.SendCommandAndGetHdlcResult(new byte[] { 0x52, (byte)(toPc ? 0x01 : 0x00) });
            Thread.Sleep(1000);
            if (Hdlc.GetResultType(readResult) == HdlcResults.Success)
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
        /// True when at least 30 seconds have passed since the last date/time read, and false when
        /// the tick counts are equal. The unchecked unsigned difference survives
        /// Environment.TickCount wrapping: last = int.MaxValue - 10000 and now = int.MinValue +
        /// 20000 give 30001, which returns true.
        /// </summary>
        private bool MustReadDateTime()
        {
            bool val = false;
            int now = Environment.TickCount;
            if (now > _lastReadDateTimeTickCount)
                val = unchecked((uint)(now - _lastReadDateTimeTickCount)) >= MustReadDateTimeTickCount;
            else if (now < _lastReadDateTimeTickCount)
                val = unchecked((uint)(now - _lastReadDateTimeTickCount)) >= MustReadDateTimeTickCount;
            return val;
        }

        /// <summary>
        /// ImageData is cleared and ReadPointer set to -1 first, so a record without an image is
        /// left in that state. Ver2 records whose Camera flag is false get no image.
        /// </summary>
        private void ReadRecordImage(ClockRecord clockRecord)
        {
            Logger.Log(TraceEventType.Verbose,string.Format("ReadRecordImage RecordVersion:{0} Camera:{1}", clockRecord.RecordVersion, clockRecord.Camera));

            clockRecord.ImageData = null;
            clockRecord.ReadPointer = -1;
            if (clockRecord.RecordVersion == ClockRecordVersion.Ver2 && !clockRecord.Camera) return;

            Logger.Log(TraceEventType.Verbose,string.Format("GetRecordIoImagesState:{0}", GetRecordIoImagesState));
            if (GetRecordIoImagesState == ClockGetIoImagesState.All
                || GetRecordIoImagesState == ClockGetIoImagesState.CardsOnly && !clockRecord.FingerPrint)
            {
                if (_mustCheckClockHasCaptureImageCapability)
                {
                    _mustCheckClockHasCaptureImageCapability = false;
                    // This call is outside the try below, so an exception from the capability
                    // check reaches the caller instead of just dropping the image.
                    CheckClockCaptureImageCapability();
                }

                    clockRecord.ImageData = new MemoryStream();
                    try
                    {
                        int readPointer;
                        // For HDLC the image number is the batch pointer plus the number of
                        // records already used. Otherwise the device is asked for its read
                        // pointer.
                        if (IsHdlcProtocol())
                            readPointer = _hdlcReadPointer + _hdlcReadPointerOffset;
                        else
                            readPointer = GetReadPointer();
                        // A failed or throwing image read closes the stream and leaves ImageData
                        // null. The record itself is still returned without an image.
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

        /// <summary>
        /// Buffered records mean not empty, with no device call. Otherwise an answer less than 1000
        /// ms old is reused. Command 0x02 is sent, where a zero first reply byte means empty and
        /// the second byte is kept as the last executed command code. An empty reply throws
        /// InvalidRecordException.
        /// </summary>
        private bool HdlcIsEmpty()
        {
            if (_records.Count > 0) return false;

            int now = Environment.TickCount;
            if (Math.Abs(now - _lastGetRecordIsEmptyStatusTickCount) < /*Is Empty Timeout*/ 1000)
                return _lastGetRecordIsEmptyStatus;

            byte[] rawPacketData;
            HdlcPacket packet = cn.SendCommandAndGetHdlcResult(new byte[] { 0x02 }, out rawPacketData, true, 1, 1000, 5);
            if (rawPacketData == null || rawPacketData.Length == 0) throw new InvalidRecordException(string.Empty);

            _lastGetRecordIsEmptyStatus = rawPacketData[0] == 0;
            _lastExecutedCommandCode = rawPacketData[1];
            _lastGetRecordIsEmptyStatusTickCount = Environment.TickCount;
            return _lastGetRecordIsEmptyStatus;
        }

        private Record HdlcGetRecord()
        {
            return HdlcGetRecord(false);
        }

        /// <summary>
        /// A new batch is requested only when the buffer is empty. Command 0x20 is used normally,
        /// and 0x21 when useCtrlIAndC is set. The offset restarts at 0 for each batch. A multi-byte
        /// reply has its header stripped and is cut into HdlcRecordLen slices, so a 2-byte header
        /// plus 42 bytes gives three records. A one-byte reply is a status, where NoData means
        /// empty. The front record is parsed but not removed, so repeated calls return the same
        /// record.
        /// </summary>
        private Record HdlcGetRecord(bool useCtrlIAndC)
        {
            Record record = null;
            if (_records.Count == 0)
            {
                _hdlcReadPointerOffset = 0;
                byte[] rawPacketData = cn.SendCommandAndGetHdlcResult(useCtrlIAndC ? new byte[] { 0x21 } : new byte[] { 0x20 });
                if (rawPacketData == null || rawPacketData.Length == 0) throw new InvalidRecordException(string.Empty);
                if (rawPacketData.Length > 1)
                {
                    rawPacketData=SetRecivedPacketBasedOnDeviceModel(rawPacketData);
                    int packetCount = 0;
                    while (packetCount < rawPacketData.Length)
                    {
                        var packetTmp = new byte[HdlcRecordLen];
                        Array.Copy(rawPacketData, packetCount, packetTmp, 0, HdlcRecordLen);
                        _records.Add(packetTmp);
                        packetCount += HdlcRecordLen;
                    }
                    _lastGetRecordIsEmptyStatus = false;
                    _lastGetRecordIsEmptyStatusTickCount = Environment.TickCount;
                }
                else if (rawPacketData.Length == 1)
                {
                    _lastGetRecordIsEmptyStatus = Hdlc.GetResultType(rawPacketData) == HdlcResults.NoData;
                    _lastGetRecordIsEmptyStatusTickCount = Environment.TickCount;
                }
                _hdlcReadPointer = GetReadPointer();
            }
            // With useCtrlIAndC the batch is only loaded, and null is returned even when records
            // arrived.
            if (_records.Count > 0 && !useCtrlIAndC)
            {
                byte[] data = _records[0];
                record = ProccessRecordData(data);
            }
            return record;
        }

        /// <summary>
        /// Removes the front record and advances the offset. When the last record of a batch is
        /// removed, the next batch is requested with 0x21, which resets the offset to 0 and
        /// refreshes _hdlcReadPointer.
        /// </summary>
        private void HdlcNextRecord()
        {
            if (!(_records.Count > 0)) return;
            if (_records.Count == 1)
            {
                _records.RemoveAt(0);
                _hdlcReadPointerOffset++;
                HdlcGetRecord(true);
            }
            else
            {
                _records.RemoveAt(0);
                _hdlcReadPointerOffset++;
            }
        }

        /// <summary>
        /// Turns "HH:MM" into "HHMM" by dropping the character at index 2, so "08:30" becomes
        /// "0830". An empty string or any other length gives "FFFF".
        /// </summary>
        private static string FormatTime(string time)
        {
            string res;
            if (time == string.Empty || time.Length != 5)
                res = "FFFF";
            else
                res = time.Substring(0, 2) + time.Substring(3, 2);
            return res;
        }

        /// <summary>
        /// Sends 0x22 with a 3-byte start address and a 3-byte count. It then reads packets until
        /// count records are seen or a packet is null or empty. Each packet is header-stripped and
        /// cut into 14-byte records. Records that do not parse are returned in badRecords as
        /// Windows-1252 text. Application.DoEvents runs after each packet so the UI keeps
        /// processing messages during a long dump.
        /// </summary>
        private List<ClockRecord> HdlcDump(int startAddress, int count, out List<string> badRecords)
        {
           
                if (_deviceModel == string.Empty)
                {
                  _deviceModel=  GetModel();
                }

            var records = new List<ClockRecord>();
            badRecords = new List<string>();
            var hdlcPacket = new byte[7];
            hdlcPacket[0] = 0x22;
            var startAddressBytes = Hdlc.Int32ToBytes(startAddress);
            var countBytes = Hdlc.Int32ToBytes(count);
            Array.Copy(startAddressBytes, 0, hdlcPacket, 1, 3);
            Array.Copy(countBytes, 0, hdlcPacket, 4, 3);
            var singlePacket = new byte[14];
            int packetCount = 0;
            cn.SendCommand(hdlcPacket);
            while (packetCount < count)
            {
                byte[] rawPacketData;
                HdlcPacket packet = cn.GetHdlcPacket(out rawPacketData);
                rawPacketData = packet != null ? packet.GetData() : null;
                if (rawPacketData == null || rawPacketData.Length == 0)
                {
                    break;
                }
                if (rawPacketData.Length > 1)
                {
                    rawPacketData = SetRecivedPacketBasedOnDeviceModel(rawPacketData);
                    int rawPacketLen = 0;
                    while (rawPacketLen < rawPacketData.Length)
                    {
                        Array.Copy(rawPacketData, rawPacketLen, singlePacket, 0, 14);
                        packetCount++;
                        ClockRecord record;
                        // The count is not trimmed, so a final packet holding more records than
                        // still needed is parsed in full.
                        if (ClockRecord.TryParseHdlc(singlePacket, out record, _hdlcDevModel.IndexOf("R2") > 0, _hdlcDevModel))
                            records.Add(record);
                        else
                        {
                            badRecords.Add(Encoding.GetEncoding(1252).GetString(singlePacket));
                        }
                        rawPacketLen += 14;
                    }
                    _lastGetRecordIsEmptyStatus = false;
                    _lastGetRecordIsEmptyStatusTickCount = Environment.TickCount;
                }
                Application.DoEvents();
            }
            return records;
        }

        /// <summary>
        /// Sends 0x03 0x00, strips the model-specific header from the reply, and decodes the rest
        /// with Hdlc.BytesToDateTime. An empty reply throws InvalidRecordException.
        /// </summary>
        private DateTime HdlcGetDateTime()
        {
            var rawPacketData = cn.SendCommandAndGetHdlcResult(new byte[] { 0x03, 0x00 });
            rawPacketData =SetRecivedPacketBasedOnDeviceModel(rawPacketData);
            if (rawPacketData == null || rawPacketData.Length == 0) throw new InvalidRecordException(string.Empty);
            
           
            return Hdlc.BytesToDateTime(rawPacketData);
        }

        /// <summary>
        /// Null or empty input is returned unchanged. Other packets are trimmed according to the
        /// cached model.
        /// </summary>
        private byte[] SetRecivedPacketBasedOnDeviceModel(byte[] packet)
        {
            if (packet == null || packet.Length == 0)
                return packet;
            if (_deviceModel == string.Empty)
            {
                _deviceModel = GetModel();
            }
            if (_deviceModel.ToUpper().Contains("ST_SHINE"))
            {
                // For ST_SHINE models, three leading bytes are stripped when byte 0 is 88, byte 1
                // is 89, or byte 2 is 90. The packet is left as is only when none of them match.
                if (packet[0] != 88 && packet[1] != 89 && packet[2] != 90)
                    return packet;
                else
                {
                    var newPacket = new byte[packet.Length - 3];
                    Array.Copy(packet,3,newPacket,0,packet.Length-3);
                    Array.Resize(ref packet,packet.Length-3);
                    Array.Copy(newPacket,0,packet,0,newPacket.Length);
                    return packet;
                }
            }
            else if (_deviceModel.ToUpper().Contains("ST-PRO R2"))
                return packet;
            else
            {
                // For other models, except ST-PRO R2, two leading bytes are stripped when byte 0
                // is 88 or byte 1 is 89. For example, {88, 89, 5, 6} becomes {5, 6}.
                if (packet[0] != 88 && packet[1] != 89)
                    return packet;
                var newPacket = new byte[packet.Length - 2];
                Array.Copy(packet,2,newPacket,0,packet.Length-2);
                // Array.Resize puts a new array in the local variable, so callers must use the
                // returned array.
                Array.Resize(ref packet,packet.Length-2);
                Array.Copy(newPacket,0,packet,0,newPacket.Length);
                return packet;
            }
        }

        /// <summary>
        /// Sends 0x04 followed by the encoded date/time. Any reply other than Success throws
        /// HardwareException.
        /// </summary>
        private void HdlcSetDateTime(DateTime dateTime)
        {
            byte[] dt = Hdlc.DateTimeToBytes(dateTime);
            var newPacket = new byte[dt.Length + 1];
            newPacket[0] = 0x04;
            Array.Copy(dt, 0, newPacket, 1, dt.Length);
            byte[] readResult = cn.SendCommandAndGetHdlcResult(newPacket);
            if (Hdlc.GetResultType(readResult) != HdlcResults.Success) throw new HardwareException("Set DateTime Error");
        }

        /// <summary>
        /// Returns the first whole item that contains itemName anywhere, or an empty string when
        /// none does.
        /// </summary>
        private static string GetDevInfoItem(IList<string> items, string itemName)
        {
            for (int i = 0; i < items.Count; i++)
                if (items[i].IndexOf(itemName) >= 0) return items[i];
            return string.Empty;
        }

        /// <summary>
        /// Sends 0x01 and splits the text reply on ';'. The first field is the model. The Ver, Rec
        /// and CAM fields are stored as whole items, not just their values. An empty reply throws
        /// InvalidRecordException.
        /// </summary>
        private void ReadDevInfo()
        {
            byte[] rawPacketData;
            HdlcPacket packet = cn.SendCommandAndGetHdlcResult(new byte[] { 0x01 }, out rawPacketData, true, 1, 70, 100);
            if (rawPacketData == null || rawPacketData.Length == 0) throw new InvalidRecordException(string.Empty);
            string[] items = Encoding.GetEncoding(1252).GetString(rawPacketData).Split(';');
            _hdlcDevModel = items[0];
            _hdlcDevVer = GetDevInfoItem(items, "Ver");
            _hdlcDevMem = GetDevInfoItem(items, "Rec");
            _hdlcDevCam = GetDevInfoItem(items, "CAM");
        }

        private string HdlcGetFirmwareVersion()
        {
            ReadDevInfo();
            return _hdlcDevVer;
        }

        private string HdlcGetModel()
        {
            ReadDevInfo();
            return _hdlcDevModel;
        }

        private void HdlcCheckClockCaptureImageCapability()
        {
            try
            {
                ReadDevInfo();
                // Only an item that is exactly "CAM" counts as capable. An item with other text
                // around CAM gives false.
                _clockHasCaptureImageCapability = _hdlcDevCam == "CAM";
            }
            catch
            {
                // The flag is set again before rethrowing, so the next image read repeats the
                // check.
                _mustCheckClockHasCaptureImageCapability = true;
                throw;
            }
        }

        /// <summary>
        /// Sends the text command terminated by "\r" and returns only the packet data.
        /// WriteParameter does the same.
        /// </summary>
        private string ReadParameter(string parameter)
        {
            string result = cn.SendCommandAndGetResult(parameter, "\r");
            return Protocol.GetPacketData(result);
        }

        private string WriteParameter(string parameter)
        {
            string result = cn.SendCommandAndGetResult(parameter, "\r");
            return Protocol.GetPacketData(result);
        }

        /// <summary>
        /// A reply that does not parse as an integer gives 0, the same as a real 0.
        /// </summary>
        private int ReadIntParameter(string parameter)
        {
            int val;
            string result = ReadParameter(parameter);
            int.TryParse(result, out val);
            return val;
        }

        private byte[] ReadHdlcParameter(HdlcParameters parameter)
        {
            return ReadHdlcParameter(parameter, -1);
        }

        /// <summary>
        /// The request is 0x51, then the parameter code, then an index byte only when index is 0 or
        /// more; the overload passes -1 to leave it out. A null reply throws, and any other reply
        /// is returned without checking its status.
        /// </summary>
        private byte[] ReadHdlcParameter(HdlcParameters parameter, int index)
        {
            var hdlcPacket = new byte[index < 0 ? 2 : 3];
            hdlcPacket[0] = 0x51;
            hdlcPacket[1] = (byte)parameter;
            if (index >= 0) hdlcPacket[2] = (byte) index;
            byte[] readResult = cn.SendCommandAndGetHdlcResult(hdlcPacket);
            if (readResult == null) throw new InvalidRecordException(string.Empty);
            return readResult;
        }

        private bool WriteHdlcParameter(HdlcParameters parameter, byte[] value)
        {
            return WriteHdlcParameter(parameter, -1, value);
        }

        /// <summary>
        /// The request is 0x50, then the parameter code, an optional index byte, and the value
        /// bytes. The result is true only for a Success reply.
        /// </summary>
        private bool WriteHdlcParameter(HdlcParameters parameter, int index, byte[] value)
        {
            var hdlcPacket = new byte[index < 0 ? value.Length + 2 : value.Length + 3];
            hdlcPacket[0] = 0x50;
            hdlcPacket[1] = (byte)parameter;
            if (index >= 0)
            {
                hdlcPacket[2] = (byte) index;
                Array.Copy(value, 0, hdlcPacket, 3, value.Length);
            }
            else
                Array.Copy(value, 0, hdlcPacket, 2, value.Length);

            byte[] readResult = cn.SendCommandAndGetHdlcResult(hdlcPacket);
            return Hdlc.GetResultType(readResult) == HdlcResults.Success;
        }


        #endregion
    }
}
