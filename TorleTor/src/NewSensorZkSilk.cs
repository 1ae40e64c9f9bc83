/*
 * Controls a fingerprint module over its connection by sending commands as hex text and parsing
 * each reply string with ZkSensorRecord, which is then usually converted to the shared
 * SensorRecord. A command is an opcode followed by fixed-width fields built with FormatID,
 * FormatSize or Format, plus a flag. Module settings are numbered parameters that ReadParameter
 * and WriteParameter read and write. User lists, templates and images travel as numbered packets
 * acknowledged one at a time, with four-byte additive checksums checked on download and appended
 * on upload. Connect opens the link and Prepare then loads version, type and input timeout.
 */
namespace TorleTor
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Drawing;
    using System.Linq;
    using System.Text;
    using System.Windows.Forms;
    using TorleTor.Enum;
    using TorleTor.Utility;
    using MR6100Api;
    using System.Globalization;
    using System.Threading;

    /// <summary>
    /// Represents the ZK Silk fingerprint sensor module.
    /// </summary>
    public class NewSensorZkSilk : NewSensor
    {
        /// <summary>
        /// Size of the sensor packets in bytes.
        /// </summary>
        private const int SensorPacketSize = 14;

        /// <summary>
        /// Default user input timer in seconds.
        /// </summary>
        private const int DefaultUserInputTimeout = 10;

        /// <summary>
        /// Size of the sensor packets in extended mode in bytes.
        /// </summary>
        private const int ExCommandPacketSize = 512;

        /// <summary>
        /// Template size.
        /// </summary>
        public const int TemplateSize = 1664;

        /// <summary>
        /// Connection of the sensor.
        /// </summary>
        private readonly NewConnection _connection;

        /// <summary>
        /// Gets or sets a value indicating whether sensor must use extended commands.
        /// </summary>
        private bool _useExtendedMode;

        /// <summary>
        /// Indicates whether SensorRecord is handling SendCommandAndGetResult or not.
        /// </summary>
        private bool _isInSendCommandAndGetResultWithUserInputTimeout;

        /// <summary>
        /// Sensor firmware version.
        /// </summary>
        private string _firmwareVer;

        /// <summary>
        /// Status Change Event.
        /// </summary>
        public event ProgressChangedEventHandler ProgressChanged;

        /// <summary>
        /// Seconds the module waits for a finger, as last accepted by SetUserInputTimeout. It
        /// starts at 30 and changes only after a successful write, for example the one Prepare
        /// makes. GetUserInputTimeout turns it into a millisecond budget.
        /// </summary>
        private int _userInputTimeout = 30;

        #region constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="NewSensorZkSilk" /> class.
        /// </summary>
        /// <param name="connection">The connection which is used to connect to this sensor.</param>
        /// <param name="protocolType">Connection protocol type.</param>
        public NewSensorZkSilk(NewSerialConnection2 connection, ProtocolType protocolType)
        {
            this._connection = connection;
            // Registers this sensor as the connection's owner before any command can be sent
            // through it.
            this._connection.Owner = this;
            // The constructor's last step selects the caller's protocol type with protocol version
            // 1, before Connect or any command can run.
            this.SetProtocol(protocolType, /*ZKProtocolVersion*/1);
        }

        #endregion constructor

        #region public methods

        /// <summary>
        /// Connects this instance to the sensor.
        /// </summary>
        public override void Connect()
        {
            // Only opens the link and sends no command. Prepare is the separate step that queries
            // the module for version, type and timeout.
            this._connection.Connect();
        }

        /// <summary>
        /// Gets setted with retry count.
        /// </summary>
        public override int RetryCount
        {
            // Mirrors the connection's retry count. WaitForSensorToBeReady and FindBaudRate use it
            // as their attempt limit, and the extended transfers use it when they are passed a
            // retry count of 0.
            get { return this._connection.RetryCount; }
        }

        /// <summary>
        /// Reads the stored user IDs in two steps. A fixed command returns a record whose Param is
        /// the ID count, and then a raw block of four bytes per ID plus one terminator byte
        /// follows. With Param = 3 the code asks for 13 bytes, checks that the last one is 10,
        /// trims it to 12 and decodes three IDs from offsets 0, 4 and 8.
        /// </summary>
        public List<long> GetUserIDs()
        {
            string cmd = "28000000000000000000";
            string sensorResult = this._connection.SendCommandAndGetResult(cmd);
            ZkSensorRecord SREnd = ZkSensorRecord.Parse(sensorResult);
            byte[] data;
            this._connection.GetResult(out data, (int)SREnd.Param * 4 + 1);
            // A block that does not end in byte 10 is treated as malformed. The exception message
            // holds the received bytes decoded with code page 1252.
            if (data[data.Length - 1] != 10) throw new InvalidRecordException(Encoding.GetEncoding(1252).GetString(data));
            // Dropping the terminator leaves data holding exactly Param * 4 ID bytes, which the
            // loop below walks in steps of four.
            Array.Resize(ref data, data.Length - 1);
            List<long> IDs = new List<long>((int)SREnd.Param);
            for (int i = 0; i < data.Length - 1; i += 4)
            {
                // ReverseBytesOrderAndConvertToHexString is given i + 3, the index of the last
                // byte of the current group. The hex text it returns is parsed with
                // AllowHexSpecifier, which takes bare hex digits without a 0x prefix, and the int
                // result is widened to long for the list.
                IDs.Add(int.Parse(ZkSensorRecord.ReverseBytesOrderAndConvertToHexString(data, i + 3), NumberStyles.AllowHexSpecifier));
            }
            return IDs;
        }

        /// <summary>
        /// Wraps the single template from GetTemplateEx in a list so GetUserTemplate can take
        /// element [0]. The capacity of 16 is only a starting size; the list holds one element.
        /// </summary>
        private List<byte[]> GetTemplates(int id, int fingerIndex)
        {
            byte[] template = new byte[0];
            template=GetTemplateEx(id, fingerIndex);
            List<byte[]> results = new List<byte[]>(16);
            results.Add(template);
            return results;
        }

        public override bool Connected
        {
            // Delegates to the connection without sending a command, so it reports the link state,
            // not whether the module answers.
            get { return this._connection.Connected; }
        }

        private byte[] GetImage(ProgressBar progressBar)
        {
            return null;
        }

        /// <summary>
        /// Gets an image.
        /// </summary>
        /// <returns>Image bytes in array.</returns>
        public byte[] GetImage()
        {
            return GetImage((ProgressBar)null);
        }

        /// <summary>
        /// Converts Little Endian String into a byte array.
        /// Sample: x016a1e00 will be converted to 0x00,0x1e,0x6a,0x01
        /// </summary>
        /// <param name="value">String Value</param>
        /// <returns>Byte Array</returns>
        private byte[] ConvertLittleEndianToDecimalByteArray(string value)
        {
            // The output length is half the string length, rounded down. With an odd length the
            // final character is skipped because of the i < Length - 1 bound.
            byte[] bytes = new byte[value.Length / 2];
            int index = 0;

            for (int i = 0; i < value.Length - 1; i += 2)
            {
                // Each two-character pair becomes one byte, parsed as base 16, in the order it
                // appears; nothing is reversed. "016a1e00" yields 0x01, 0x6A, 0x1E, 0x00, and a
                // pair that is not hex makes Convert.ToByte throw FormatException.
                bytes[index] = Convert.ToByte(value.Substring(i, 2), 16);
                index++;
            }

            return bytes;
        }

        /// <summary>
        /// Builds the block that EnrollByImage uploads. It starts with a 28-byte header of seven
        /// four-byte fields: width, height, two zeros, format code, pixel count and zero. Packed
        /// pixels follow from offset 28, and byte 10 goes in the last slot. For Binary the width
        /// must be a multiple of 8, or GetPixel is asked for a column past the edge and throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private byte[] ConvertToImageData(Bitmap bitmap, ImageFormat imageFormat)
        {
            // size counts pixels, so a 256 x 288 bitmap gives 73728.
            int size = bitmap.Width * bitmap.Height;
            byte[] result;
            switch (imageFormat)
            {
                case TorleTor.ImageFormat.Binary:
                    // Binary packs eight pixels per byte. A 73728-pixel image gives 9216 data
                    // bytes after the 28 header bytes, in a 9246-byte array whose last index,
                    // 9245, receives the 10.
                    result = new byte[(size / 8) + 30];
                    break;
                case TorleTor.ImageFormat.Gray:
                    // Gray stores one byte per pixel: 73728 pixels + 28 header bytes + 1
                    // terminator = 73757 bytes.
                    result = new byte[size + 29];
                    break;
                case TorleTor.ImageFormat.Gray4Bit:
                    // Gray4Bit stores two pixels per byte, so 73728 pixels need 36864 data bytes
                    // and a 36893-byte array.
                    result = new byte[(size / 2) + 29];
                    break;
                default:
                    // Other formats get a gray-sized buffer, but the pixel switch below writes
                    // nothing for them, so their data area stays zero and only the header and
                    // terminator are filled.
                    result = new byte[size + 29];
                    break;
            }

            byte[] dataBytes = new byte[4];

            // Each header field is the text from Format turned into bytes by
            // ConvertLittleEndianToDecimalByteArray, and its first four bytes are copied into the
            // next slot. Width goes at 0, height at 4, zeros at 8 and 12, the format code at 16,
            // the pixel count at 20 and a zero at 24.
            string dataStr = Format(bitmap.Width);
            dataBytes = ConvertLittleEndianToDecimalByteArray(dataStr);
            Array.Copy(dataBytes, 0, result, 0, 4);
            dataStr = Format(bitmap.Height);
            dataBytes = ConvertLittleEndianToDecimalByteArray(dataStr);
            Array.Copy(dataBytes, 0, result, 4, 4);
            dataStr = Format(0);
            dataBytes = ConvertLittleEndianToDecimalByteArray(dataStr);
            Array.Copy(dataBytes, 0, result, 8, 4);
            dataStr = Format(0);
            dataBytes = ConvertLittleEndianToDecimalByteArray(dataStr);
            Array.Copy(dataBytes, 0, result, 12, 4);
            // The format code is the enum's numeric value minus 48, the character code of '0'. An
            // enum value of 49 would be written as 1.
            dataStr = Format((int)imageFormat - '0');
            dataBytes = ConvertLittleEndianToDecimalByteArray(dataStr);
            Array.Copy(dataBytes, 0, result, 16, 4);
            dataStr = Format(size);
            dataBytes = ConvertLittleEndianToDecimalByteArray(dataStr);
            Array.Copy(dataBytes, 0, result, 20, 4);
            dataStr = Format(0);
            dataBytes = ConvertLittleEndianToDecimalByteArray(dataStr);
            Array.Copy(dataBytes, 0, result, 24, 4);

            // Pixel data starts right after the seven header fields: 7 x 4 = 28.
            int index = 28;

            switch (imageFormat)
            {
                case TorleTor.ImageFormat.Binary:
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        for (int x = 0; x < bitmap.Width; x += 8)
                        {
                            byte b = 0;
                            // Each step shifts the byte left and sets the low bit when the pixel
                            // equals Color.Black. The leftmost of the eight pixels therefore ends
                            // up in the most significant bit.
                            for (int k = 0; k < 8; k++)
                            {
                                b = (byte)(b << 1);
                                if (bitmap.GetPixel(x + k, y) == Color.Black)
                                    b |= (byte)1;
                            }
                            result[index] = b;
                            index++;
                        }
                    }
                    break;
                case TorleTor.ImageFormat.Gray:
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        for (int x = 0; x < bitmap.Width; x++)
                        {
                            // Only the blue channel is kept, which equals the gray level when R, G
                            // and B are equal.
                            result[index] = bitmap.GetPixel(x, y).B;
                            index++;
                        }
                    }
                    break;
                case TorleTor.ImageFormat.Gray4Bit:
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        int x = 0;
                        for (int i = 0; i < (bitmap.Width / 2); i++)
                        {
                            // The upper nibbles of two neighbouring pixels share one byte, with
                            // the left pixel on top. Blue values 0xA7 and 0x3C give 0xA0 | 0x03 =
                            // 0xA3. With an odd width the last column is not read, because the
                            // loop runs Width / 2 times.
                            byte pixel = (byte)(bitmap.GetPixel(x, y).B & 0xF0);
                            pixel |= (byte)((byte)(bitmap.GetPixel(x + 1, y).B & 0xF0) >> 4);
                            result[index] = pixel;
                            x += 2;
                            index++;
                        }
                    }
                    break;
                default:
                    break;
            }

            // The last byte is set to 10, the same terminator value that GetUserIDs checks for and
            // VerifybyTemplate appends.
            result[result.Length - 1] = 10;
            return result;
        }

        #region Format index

        /// <summary>
        /// Puts the decimal text of input between a leading "0" and a trailing "00". 5 becomes
        /// "0500" and 12 becomes "01200", so the width is fixed only for one-digit inputs.
        /// </summary>
        private string FormatIndex(int input)
        {
            string s = string.Empty;
            s = "0";
            s += input.ToString();
            s += "00";
            return s;
        }

        #endregion

        #region Format ID

        /// <summary>
        /// Turns a value up to 0xFFFF into eight hex characters: the two bytes in low-high order,
        /// then four zeros. Traces: 5 → "5" → "0500"; 42 → "2a" → "2a00"; 419 → "1a3" → "a3" + "0"
        /// + "1" = "a301"; 0x1234 → "3412". Digits are lower case because Convert.ToString(int, 16)
        /// emits lower case. Larger values throw ArgumentException, and many callers keep only
        /// Substring(0, 4), the 16-bit pair.
        /// </summary>
        protected override string FormatID(int input)
        {
            string retval = string.Empty;
            retval = input.ToString();
            string a = Convert.ToString(input, 16);
            long maxVal = int.Parse("FFFF", NumberStyles.HexNumber);
            long curVal = int.Parse(a, NumberStyles.HexNumber);
            if (curVal > maxVal)
                throw new ArgumentException("Template Id Is Greater Than FFFF");

            if (a.Length == 1)
            {
                a = "0" + a + "00";
            }
            else if (a.Length == 2)
            {
                a += "00";
            }
            else if (a.Length == 3)
            {
                string t = a;
                a = t.Substring(1, 2) + "0" + t.Substring(0, 1);
            }
            else if (a.Length == 4)
            {
                string t = a;
                a = t.Substring(2, 2) + t.Substring(0, 2);
            }
            // Zeros are appended on the right, so the 16-bit field sits in the first four
            // characters and the rest of the eight is zero, as in "05000000".
            if (a.Length < 8)
            {
                for (int i = a.Length; i < 8; i++)
                {
                    a += "0";
                }
            }
            retval = MakeLittleEndian(a);
            return a;
        }

        #endregion Format ID

        #region Format Size

        /// <summary>
        /// Swaps bytes the same way as FormatID for values of up to four hex digits. Values from
        /// 0x10000 upward are only padded on the right and not reordered: 8 → "08000000", 0x684 →
        /// "84060000", 0x12345 → "12345000". EnrollByImage and SetDateTime build their size and
        /// time fields with it.
        /// </summary>
        protected string FormatSize(int input)
        {
            string retval = string.Empty;
            retval = input.ToString();
            string a = Convert.ToString(input, 16);
            long maxVal = long.Parse("FFFFFFFF", NumberStyles.HexNumber);
            long curVal = int.Parse(a, NumberStyles.HexNumber);
            if (curVal > maxVal)
                throw new ArgumentException("Template Id Is Greater Than FFFF");

            if (a.Length == 1)
            {
                a = "0" + a + "00";
            }
            else if (a.Length == 2)
            {
                a += "00";
            }
            else if (a.Length == 3)
            {
                string t = a;
                a = t.Substring(1, 2) + "0" + t.Substring(0, 1);
            }
            else if (a.Length == 4)
            {
                string t = a;
                a = t.Substring(2, 2) + t.Substring(0, 2);
            }
            if (a.Length < 8)
            {
                for (int i = a.Length; i < 8; i++)
                {
                    a += "0";
                }
            }
            retval = MakeLittleEndian(a);
            return a;
        }

        #endregion

        /// <summary>
        /// Sets the parameter and restarts the hardware.
        /// </summary>
        /// <param name="id">Parameter ID.</param>
        /// <param name="value">Parameter value.</param>
        /// <returns>True if setted successfully, false otherwjise.</returns>
        private bool SaveParameter(int id, int value)
        {
            // The module is told to persist parameters only after the write itself reports
            // Success.
            if (this.WriteParameter(id, value) == ScanStateZk.Success)
            {
                // The result of SaveSystemParameters is not checked, so true means the write
                // succeeded. No reset is sent here; SetBaudRate sends its own reset afterwards.
                this.SaveSystemParameters();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Resets the sensor Hardware
        /// </summary>
        /// <param name="checkResult">Sensor must respond or not</param>
        /// <returns>Result</returns>
        private bool ResetModule(bool checkResult)
        {
            // Opcode 208 goes out as the hex text "d0", followed by zero ID and size fields and
            // flag 0.
            int command = 208;
            string cmd = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            // With checkResult the reply must report Scan_Success. Without it the command is only
            // written and true is returned without reading anything; SetBaudRate uses that path
            // before it changes the local baud rate.
            if (checkResult)
            {
                string result = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 1, 5, 100, true);
                ZkSensorRecord SREnd = ZkSensorRecord.Parse(result);
                return SREnd.ScanStateZk == ScanStateZk.Scan_Success;
            }
            else
            {
                this._connection.SendCommand(cmd, true, true, true);
                return true;
            }
        }

        /// <summary>
        /// Waits for the sensor to be ready.
        /// </summary>
        /// <returns>True if sensor is ready, otherwise false.</returns>
        private bool WaitForSensorToBeReady()
        {
            // Polls IsBusy until a call returns without throwing. The busy value is ignored, so
            // any parsed reply counts as ready. There are up to RetryCount rounds, each polling
            // every 50 ms until ReadTimeout milliseconds pass. With 3 retries and a 1000 ms
            // timeout that is about 3 seconds of polling plus the time of the calls before false
            // is returned.
            bool result = false;
            for (int i = 0; i < this._connection.RetryCount; i++)
            {
                // TickCount is sampled again at the start of each round, so every round gets a
                // fresh ReadTimeout budget.
                int tick = Environment.TickCount;
                while (true)
                {
                    try
                    {
                        bool response = this.IsBusy();
                        result = true;
                        break;
                    }
                    catch (Exception)
                    {
                        // ignore, wait and try again
                    }

                    // check for timeout
                    bool timeout = false;
                    // The elapsed milliseconds are compared with ReadTimeout. The second branch
                    // covers TickCount having fallen below the start value after it wraps from
                    // int.MaxValue to negative numbers. When the tick has not moved, the round is
                    // not timed out.
                    int tickNow = Environment.TickCount;
                    if (tickNow > tick) timeout = (tickNow - tick) >= this._connection.ReadTimeout;
                    else if (tickNow < tick) timeout = ((int.MaxValue - tick) + tickNow) >= this._connection.ReadTimeout;
                    if (timeout) break;

                    Thread.Sleep(50);
                }

                if (result) break;
            }

            return result;
        }

        /// <summary>
        /// Gets the user input timeout.
        /// </summary>
        /// <returns>Timeout in milliseconds.</returns>
        private int GetUserInputTimeout()
        {
            // Adds the module's finger wait in seconds, scaled to milliseconds, to the
            // connection's read timeout. 10 s with a 500 ms read timeout gives 10500 ms.
            return (_userInputTimeout * 1000) + this._connection.ReadTimeout;
        }

        /// <summary>
        /// Reads and loads the sensor type.
        /// </summary>
        private void LoadSensorType()
        {
            // Parameter 104 is cast straight to SensorType. C# enums accept any int, so an
            // unlisted value becomes an unnamed enum value and does not raise an error.
            this.SensorType = (SensorType)this.ReadParameter(104);
        }

        /// <summary>
        /// Loads the sensor version.
        /// </summary>
        private void LoadVersion()
        {
            // Opcode 19 goes out as hex "13", the same opcode ReadParameter uses, here with flag
            // 99. On Success the reply text is read by character position instead of through the
            // record's fields.
            int command = 19;
            string cmd = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(99);
            var result = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 1, 5, 100, true);
            ZkSensorRecord SREnd = ZkSensorRecord.Parse(result);
            if (SREnd.ScanStateZk == ScanStateZk.Success)
            {
                // The model text is built from single characters of the raw reply. Character 9
                // adds "30" or "35", character 6 adds "00" to "50", and characters 8 and 7 form
                // major.minor. 'B' at 9, 'C' at 6, '1' at 8 and '2' at 7 give the prefix plus
                // "3520 V1.2". A character with no case adds nothing.
                string model = "SFM";
                switch (result[9])
                {
                    case 'A':
                        model += "30";
                        break;

                    case 'B':
                        model += "35";
                        break;
                }
                switch (result[6])
                {
                    case 'A':
                        model += "00";
                        break;

                    case 'B':
                        model += "10";
                        break;

                    case 'C':
                        model += "20";
                        break;

                    case 'D':
                        model += "30";
                        break;

                    case 'E':
                        model += "40";
                        break;

                    case 'F':
                        model += "50";
                        break;
                }
                // The major.minor text is kept in its own field as well as inside the full model
                // text stored in SensorVersion.
                _firmwareVer = result[8].ToString()+"."+result[7].ToString();
                model += " V"+ _firmwareVer;
                this.SensorVersion = model;
            }
            else
                this.SensorVersion = string.Empty;
        }

        #region Overriden methods

        /// <summary>
        /// Send Cancel Command To Cancel Long Time Command
        /// </summary>
        /// <returns></returns>
        public override SensorRecord CancelCommand()
        {
            // Opcode 0x78 with zero fields. Unlike the other commands in this class, the reply is
            // parsed with SensorRecord.Parse instead of ZkSensorRecord.
            int command = 0x78;
            string cmd = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            var result = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 1, 5, 100, true);
            SensorRecord SREnd = SensorRecord.Parse(result);
            return SREnd;
        }

        /// <summary>
        /// Search For Fingerprint, If Finded It's ID And Size Will Be Sent, 
        /// If Not Found Not Found Will Be Sent.
        /// </summary>
        /// <returns>SensorRecord</returns>
        public override SensorRecord DeleteByScan()
        {
            // Opcode 0x2E with zero ID and size fields. The caller supplies no ID, and the
            // converted reply record is returned as is.
            int command = 0x2E;
            string cmd = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            var result = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 1, 5, 100, true);
            ZkSensorRecord SREnd = ZkSensorRecord.Parse(result);
            return SREnd.ConvertToSensorRecord();
        }

        /// <summary>
        /// Delete All Templates Of A User By User ID
        /// </summary>
        /// <param name="id">User ID</param>
        /// <returns>SensorRecord</returns>
        public override SensorRecord DeleteByID(int id)
        {
            // Uses opcode 0xF3, the same command DeleteUser sends, with the user ID in the first
            // field. IDs above 0xFFFF make FormatID throw before anything is sent.
            int command = 0xF3;
            string cmd = Convert.ToString(command, 16) + FormatID(id) + FormatID(0) + FormatFlag(0);
            var result = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 1, 5, 100, true);
            ZkSensorRecord SREnd = ZkSensorRecord.Parse(result);
            return SREnd.ConvertToSensorRecord();
        }
        /// <summary>
        /// Sends opcode 0x26 with the user ID and flag 0. DeleteTemplate(int, int) uses the same
        /// opcode, written there as decimal 38, but adds the template index and flag "77".
        /// </summary>
        public SensorRecord DeleteAllUserTemplates(int userId)
        {
            string index = FormatID(userId);
            int command = 0x26;
            string cmd = Convert.ToString(command, 16) + FormatID(userId) + FormatID(0) + FormatFlag(0);
            var result = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 1, 5, 100, true);
            ZkSensorRecord SREnd = ZkSensorRecord.Parse(result);
            return SREnd.ConvertToSensorRecord();
        }

        /// <summary>
        /// Deletes all templates of a user only if finger prints are identical
        /// </summary>
        /// <param name="id">User ID</param>
        /// <param name="template">Template must be tested</param>
        /// <returns>SensorRecord</returns>
        public override SensorRecord DeleteTemplate(int id, byte[] template)
        {
            // Deletion takes two round trips. The template is first verified against the user, and
            // only on Success is the record's Size passed on as the index of the template to
            // delete. Any other verification result is returned unchanged and no delete command is
            // sent.
            SensorRecord s = this.VerifybyTemplate(id, template);
            if (s.ScanState.ToScanStateZk() == ScanStateZk.Success)
            {
                s = this.DeleteTemplate(id, s.Size);
                return s;
            }
            return s;
        }

        /// <summary>
        /// Retrieves User Lists
        /// </summary>
        /// <param name="progressBar">System.Windows.Forms.ProgressBar</param>
        /// <returns>User List</returns>
        public override List<SensorUserZk> GetUserIDList(ProgressBar progressBar)
        {
            int exModePacketSize;
            // Runs the general extended transfer with opcode 0xA0, a 512 packet-size field and
            // retry count 1, so a failed transfer throws instead of repeating.
            var users = this.SendCommandAndGetResultExtended(0xA0, 512, 0, progressBar, false, out exModePacketSize, 1);
            // The transfer returns null for a non-Success first reply or a zero Param; both become
            // an empty list.
            if (users == null)
                return new List<SensorUserZk>();

            return SensorUserZk.GetUsers(users);
        }

        /// <summary>
        /// Reads information of all users
        /// </summary>
        /// <param name="result">User Information</param>
        /// <returns>SensorRecord</returns>
        public override SensorRecord ReadAllUsers(out List<SensorUserZk> result)
        {
            // result starts empty, so the out parameter holds a list even when the first reply is
            // not Success.
            result = new List<SensorUserZk>();
            var answer = this._connection.SendCommandAndGetResult("A0" + this.Format(0) + this.Format(0) + this.FormatFlag(0), true, 0, null, 1, 5, 100, true);
            ZkSensorRecord SREnd = ZkSensorRecord.Parse(answer);
            if (SREnd.ScanStateZk == ScanStateZk.Success)
            {
                byte[] extra;
                // After Success a second record is read, whose Param gives the packet count n,
                // followed by one raw block of user data.
                this._connection.GetResult(out extra, true, 5, 100);
                ZkSensorRecord sensorRecord = ZkSensorRecord.Parse(Encoding.Default.GetString(extra));
                byte[] data;
                this._connection.GetResult(out data, false, 5, 100);
                int n = Convert.ToInt32(sensorRecord.Param);
                // Packets 1 to n - 1 are acknowledged with the packet number and flag "83". Their
                // replies only update sensorRecord, and the users are parsed from the block read
                // before the loop.
                for (int i = 1; i < n; i++)
                {
                    string cmd2 = "A0" + this.FormatID(n) + this.FormatID(i) + "83";
                    answer = this._connection.SendCommandAndGetResult(cmd2, true, 0, null, 1, 5, 100, true);
                    if (answer != null)
                        sensorRecord = ZkSensorRecord.Parse(answer);
                }
                result = SensorUserZk.GetUsers(data);
            }
            // This fixed command is written whether or not the first reply was Success, and its
            // reply is not read.
            this._connection.SendCommand("0A010000000000000083");
            return SREnd.ConvertToSensorRecord();
        }

        /// <summary>
        /// Retrieves User IDs
        /// </summary>
        /// <returns>User List</returns>
        public override List<SensorUserZk> GetUserIDList()
        {
            // Passes a null progress bar; the extended transfer checks for null before touching
            // it.
            return this.GetUserIDList((ProgressBar)null);
        }

        /// <summary>
        /// Retrieves A User Tamplate Data
        /// </summary>
        /// <param name="id">User ID</param>
        /// <param name="progressBar">System.Windows.Forms.ProgressBar</param>
        /// <returns>Returns User Template</returns>
        public override List<byte[]> GetUserTemplates(int id, ProgressBar progressBar)
        {
            return null;
        }

        /// <summary>
        /// Retrieves A User Template Data
        /// </summary>
        /// <param name="id">User ID</param>
        /// <returns>Returns Template Of User</returns>
        public override List<byte[]> GetUserTemplates(int id)
        {
            return GetUserTemplates(id, (ProgressBar)null);
        }

        /// <summary>
        /// Gets Number of Registered Fingers in Device
        /// </summary>
        /// <returns>Number of fingers that stored in sensor.</returns>
        public override int GetEnrolledFingerprintTemplatesCount()
        {
            // Parameter 115 is returned raw. ReadSID_ENROLL_FP reads the same parameter, and
            // IsEmpty compares this count with zero.
            return this.ReadParameter(115);
        }

        /// <summary>
        ///  Gets Available Templates Count In the sensor
        /// </summary>
        /// <returns>Number Of Available Templates In The Sensor</returns>
        public override int GetAvailableFingerprintTemplatesCount()
        {
            // Parameter 116 is returned raw; ReadSID_FP_COUNT reads the same one.
            return this.ReadParameter(116);
        }

        /// <summary>
        /// Gets Templates Count Of A User
        /// </summary>
        /// <param name="id">User ID</param>
        /// <returns>Number Of Templates Of User</returns>
        public override int GetUserTemplatesCount(int id)
        {
            // Opcode 25 goes out as hex "19" with the user ID. The reply state picks the result:
            // Not_Found gives 0, Exist_ID gives the record's Size as the count, and any other
            // state gives -1, so a negative value marks failure.
            int command = 25;
            string cmd = Convert.ToString(command, 16) + FormatID(id) + FormatID(0) + FormatFlag(0);
            var result = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 1, 5, 100, true);
            ZkSensorRecord SREnd = ZkSensorRecord.Parse(result);
            if (SREnd.ScanStateZk == ScanStateZk.Not_Found)
                return 0;
            else if (SREnd.ScanStateZk == ScanStateZk.Exist_ID)
                return Convert.ToInt32(SREnd.Size);
            else
                return -1;
        }

        /// <summary>
        /// Retrieves Finger Print Image Data
        /// </summary>
        /// <returns>Finger Print Image Data</returns>
        public override byte[] GetFingerPrintImage()
        {
            return this.GetFingerPrintImage((ProgressBar)null);
        }

        /// <summary>
        /// Gets Image Retrieving Format
        /// </summary>
        /// <returns>Image Format</returns>
        public override ImageFormat GetImageFormat()
        {
            // Parameter 108 holds the image format and is cast without validation. SetImageFormat
            // writes the same ID.
            return (ImageFormat)this.ReadParameter(108);
        }

        /// <summary>
        /// Sets Finger Print Retrieving Image Format
        /// </summary>
        /// <param name="format">Image Format</param>
        /// <returns>Process Status</returns>
        public override bool SetImageFormat(ImageFormat format)
        {
            // The enum's numeric value is written directly. SaveSystemParameters is not called
            // afterwards, unlike the path through SaveParameter that SetBaudRate uses.
            return this.WriteParameter(108, (int)format) == ScanStateZk.Success;
        }

        /// <summary>
        /// Sets sensor baud rate.
        /// </summary>
        /// <param name="baudRate">Setting Baud Rate Command</param>
        /// <returns>True if setted, false otherwise.</returns>
        public override bool SetBaudRate(int baudRate)
        {
            // Rounds the requested rate down to the nearest supported speed and picks its code.
            // 100000 becomes 57600 with code 0x34, and anything below 19200, including 0 or a
            // negative value, becomes 9600 with 0x31. GetBaudRate maps the same codes back.
            int BaudCommand = 0x31;
            if (baudRate >= 115200)
            {
                baudRate = 115200;
                BaudCommand = 0x35;
            }
            else if (baudRate >= 57600)
            {
                baudRate = 57600;
                BaudCommand = 0x34;
            }
            else if (baudRate >= 38400)
            {
                baudRate = 38400;
                BaudCommand = 0x33;
            }
            else if (baudRate >= 19200)
            {
                baudRate = 19200;
                BaudCommand = 0x32;
            }
            else
            {
                baudRate = 9600;
                BaudCommand = 0x31;
            }
            // The code is saved to parameter 113 and persisted, then the module is reset without
            // waiting for a reply. The local port switches to the new rate only after that, so the
            // readiness poll runs at the new speed. True is returned once the save succeeded, even
            // if WaitForSensorToBeReady gives up.
            if (this.SaveParameter(113, BaudCommand))
            {
                this.ResetModule(false);
                this._connection.BaudRate = baudRate;
                this.WaitForSensorToBeReady();
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Reads parameter 113 and maps codes 0x31 to 0x35 back to 9600 through 115200. Any other
        /// value yields 0.
        /// </summary>
        public int GetBaudRate()
        {
            int baudRate;
            switch (this.ReadParameter(113))
            {
                case 0x31:
                    baudRate = 9600;
                    break;
                case 0x32:
                    baudRate = 19200;
                    break;
                case 0x33:
                    baudRate = 38400;
                    break;
                case 0x34:
                    baudRate = 57600;
                    break;
                case 0x35:
                    baudRate = 115200;
                    break;
                default:
                    baudRate = 0;
                    break;
            }
            return baudRate;
        }

        /// <summary>
        /// Tries to connect with all baud rates and return the working one.
        /// </summary>
        /// <returns>If successfull returns baud rate, otherwise 0.</returns>
        public override int FindBaudRate()
        {
            // Tries the rates in the order 57600, 9600, 115200, 38400, 19200. For each, the
            // connection's rate is switched and IsBusy is tried up to RetryCount times. The first
            // rate at which IsBusy returns without throwing is returned, whatever the busy value.
            // On 0 the connection is left at 19200, the last rate tried.
            int[] baudRates = new int[5] { 57600, 9600, 115200, 38400, 19200 };
            int i;
            for (i = 0; i < baudRates.Length; i++)
            {
                this._connection.BaudRate = baudRates[i];
                int result = 0;
                while (true)
                {
                    try
                    {
                        bool response = this.IsBusy();
                        return baudRates[i];
                    }
                    catch
                    {
                        result++;
                        if (result == this._connection.RetryCount)
                        {
                            break;
                        }
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Reboot Module
        /// </summary>
        public override void Restart()
        {
            // Resets with a reply check, polls until the module answers and then pauses 100 ms.
            // Neither result is examined, so Restart returns normally even if the module did not
            // come back.
            this.ResetModule(true);
            this.WaitForSensorToBeReady();
            Thread.Sleep(100);
        }

        /// <summary>
        /// Sets User Input Timeout Value
        /// </summary>
        /// <param name="timeOut">Timeout Value</param>
        /// <returns>Process Status</returns>
        public override bool SetUserInputTimeout(int timeOut)
        {
            // Accepts 1 to 20 seconds; outside that range false is returned and nothing is sent.
            // The value is written to parameter 98 as timeOut + 48, so 10 is written as 58. The
            // cached _userInputTimeout changes only after the module reports Success, and
            // ReadSID_TIMEOUT returns the stored form, not the seconds.
            if ((timeOut >= 1) && (timeOut <= 20))
            {
                if (this.WriteParameter(98, timeOut + 48) == ScanStateZk.Success)
                {
                    this._userInputTimeout = timeOut;
                    return true;
                }
                else
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Rotates Finger Print Image
        /// </summary>
        /// <param name="rotateImage">Rotate Or Not</param>
        /// <returns>Process Status</returns>
        public override bool SetRotateImageState(bool rotateImage)
        {
            return false;
        }

        /// <summary>
        /// Verifies by template.
        /// </summary>
        /// <param name="id">User ID</param>
        /// <param name="template">Template of FP</param>
        /// <returns>Scan State</returns>
        public override SensorRecord VerifybyTemplate(int id, byte[] template)
        {
            string userId = this.FormatID(id);
            // Array.Resize allocates a new array, so the caller's template is left unchanged while
            // the local copy gets the terminator byte 10.
            Array.Resize(ref template, template.Length + 1);
            template[template.Length - 1] = 10;
            // template.Length - 1 is the length before the terminator, so a 1664-byte template is
            // announced as 1664 while 1665 bytes are sent. The header and the data are written
            // separately, and one reply is read after both.
            string cmd = "20" + userId + this.Format(template.Length - 1) + "00";
            this._connection.SendCommand(cmd);
            this._connection.SendData(template, false);
            byte[] data;
            SensorRecord result;
            ZkSensorRecord SR = ZkSensorRecord.Parse(_connection.GetResult(out data, true, 5, 100));
            result = SR.ConvertToSensorRecord();
            return result;
        }

        /// <summary>
        ///  Rotate Image 
        /// </summary>
        /// <param name="degree">Degree Value</param>
        /// <returns>Process Status</returns>
        public override bool SetRotation(int degree)
        {
            return false;
        }

        /// <summary>
        /// Gets Free Scanning State
        /// </summary>
        /// <returns>Free Scanning Status</returns>
        public override bool GetFreeScanState()
        {
            return false;
        }

        /// <summary>
        /// Sets Free Scanning Status
        /// </summary>
        /// <param name="enable">Enable Or Disable</param>
        /// <returns>Process Status</returns>
        public override bool SetFreeScanState(bool enable)
        {
            return false;
        }

        /// <summary>
        /// Returns Enroll Mode
        /// </summary>
        /// <returns>Enroll Mode</returns>
        public override SensorEnrollMode GetEnrollMode()
        {
            // Parameter 101 is cast to SensorEnrollMode with no range check. SetEnrollMode writes
            // the same parameter, and EnrollByScan reads it before each enrolment.
            return (SensorEnrollMode)this.ReadParameter(101);
        }

        /// <summary>
        /// Retrieves Scanned Image
        /// </summary>
        /// <param name="progressBar">System.Windows.Forms.ProgressBar</param>
        /// <returns>Scanned Image</returns>
        public override byte[] ScanImage(ProgressBar progressBar = null)
        {
            // ExCommandPacketSize is handed on, but SendCommandAndGetResultExtendedScanImage sets
            // its packet size to 0x800 before building the command.
            return this.ScanImageEx(ExCommandPacketSize, progressBar);
        }

        /// <summary>
        /// Sets Enroll Mode
        /// </summary>
        /// <param name="enrollMode">Enroll Mode</param>
        /// <returns>Process Status</returns>
        public override bool SetEnrollMode(SensorEnrollMode enrollMode)
        {
            return this.WriteParameter(101, (int)enrollMode) == ScanStateZk.Success;
        }

        /// <summary>
        /// Retrieve Fast Mode
        /// </summary>
        /// <returns>Fast Mode</returns>
        public override FastMode GetFastMode()
        {
            // Parameter 147; like the other enum getters here, the raw int is cast and an unlisted
            // value gives an unnamed enum value.
            return (FastMode)this.ReadParameter(147);
        }

        /// <summary>
        /// Sets Fast Mode Mode
        /// </summary>
        /// <param name="fastMode">Fast Mode</param>
        /// <returns>Process Status</returns>
        public override bool SetFastMode(FastMode fastMode)
        {
            // Like SetImageFormat, the write is not followed by SaveSystemParameters.
            return this.WriteParameter(147, (int)fastMode) == ScanStateZk.Success;
        }

        /// <summary>
        /// Retrieves Enroll Displacement Mode
        /// </summary>
        /// <returns>Displacement Mode Type</returns>
        public override EnrollDisplacementMode GetEnrollDisplacementMode()
        {
            // Parameter 138 is read and cast; SetEnrollDisplacementMode writes the same ID.
            return (EnrollDisplacementMode)this.ReadParameter(138);
        }

        /// <summary>
        /// Sets Enroll Displacement Mode
        /// </summary>
        /// <param name="enrollDisplacementMode">Displacement Mode</param>
        /// <returns>Process Status</returns>
        public override bool SetEnrollDisplacementMode(EnrollDisplacementMode enrollDisplacementMode)
        {
            return this.WriteParameter(138, (int)enrollDisplacementMode) == ScanStateZk.Success;
        }

        /// <summary>
        /// Retrieves Free Scan Delay
        /// </summary>
        /// <returns>Free Scan Delay</returns>
        public override FreeScanDelayMode GetFreeScanDelayMode()
        {
            // Parameter 145 is read and cast; SetFreeScanDelaytMode writes the same ID.
            return (FreeScanDelayMode)this.ReadParameter(145);
        }

        /// <summary>
        /// Sets Free Scan Delay Mode
        /// </summary>
        /// <param name="freeScanDelayMode">Free Scan Delay Mode</param>
        /// <returns>Process Status</returns>
        public override bool SetFreeScanDelaytMode(FreeScanDelayMode freeScanDelayMode)
        {
            return this.WriteParameter(145, (int)freeScanDelayMode) == ScanStateZk.Success;
        }

        /// <summary>
        /// Retrieves Matching Timeout Mode
        /// </summary>
        /// <returns>Matching Timeout Mode</returns>
        public override MatchingTimeoutMode GetMatchingTimeoutMode()
        {
            // Parameter 136 is read and cast; SetMatchingTimeoutMode writes the same ID.
            return (MatchingTimeoutMode)this.ReadParameter(136);
        }

        /// <summary>
        /// Sets Matching Timeout Mode
        /// </summary>
        /// <param name="matchingTimeoutMode">Matching Timeout Mode</param>
        /// <returns>Process Status</returns>
        public override bool SetMatchingTimeoutMode(MatchingTimeoutMode matchingTimeoutMode)
        {
            return this.WriteParameter(136, (int)matchingTimeoutMode) == ScanStateZk.Success;
        }

        /// <summary>
        /// Retrieves Rotate Image Mode 
        /// </summary>
        /// <returns>Rotate Image Mode</returns>
        public override RotateImageMode GetRotateImageMode()
        {
            // Parameter 119 is read and cast to RotateImageMode.
            return (RotateImageMode)this.ReadParameter(119);
        }

        /// <summary>
        /// Sets Rotate Image Mode
        /// </summary>
        /// <param name="rotateImageMode">Rotate Image Mode</param>
        /// <returns>Process Status</returns>
        public override bool SetRotateImage(RotateImageMode rotateImageMode)
        {
            return false;
        }

        /// <summary>
        /// Retrieves Lightening Condition
        /// </summary>
        /// <returns>Lightening Condition</returns>
        public override LighteningCondition GetLighteningCondition()
        {
            // Parameter 144 is read and cast; SetLighteningCondition writes the same ID.
            return (LighteningCondition)this.ReadParameter(144);
        }

        /// <summary>
        /// Sets Lightening Condition
        /// </summary>
        /// <param name="lightMode">Lightening Condition</param>
        /// <returns>Process Status</returns>
        public override bool SetLighteningCondition(LighteningCondition lightMode)
        {
            return this.WriteParameter(144, (int)lightMode) == ScanStateZk.Success;
        }

        /// <summary>
        /// Checks that is sensor empty or not
        /// </summary>
        /// <returns>Is Empty Or Not</returns>
        public override bool IsEmpty()
        {
            // Only a count of exactly zero is reported as empty; this costs one parameter read on
            // the module.
            return this.GetEnrolledFingerprintTemplatesCount() == 0;
        }

        /// <summary>
        /// Prepare Sensor
        /// </summary>
        public override void Prepare()
        {
            // Makes three round trips in order: version text, sensor type from parameter 104, then
            // a 10-second input timeout. Each one sends commands through the connection, so
            // Connect has to have succeeded first. The result of the timeout write is ignored.
            this.LoadVersion();
            this.LoadSensorType();
            this.SetUserInputTimeout(DefaultUserInputTimeout);
        }

        /// <summary>
        /// Apply Sensor Settings
        /// </summary>
        public override void ApplySettings()
        {
        }

        #region User

        /// <summary>
        /// Get user template
        /// </summary>
        /// <param name="id">Id</param>
        /// <param name="templateIndex">Template Index</param>
        /// <returns>Template</returns>
        public override byte[] GetUserTemplate(int id, int templateIndex)
        {
            return this.GetUserTemplate(id, templateIndex, (ProgressBar)null);
        }

        /// <summary>
        /// Get user template
        /// </summary>
        /// <param name="id">Id</param>
        /// <param name="templateIndex">Template Index</param>
        /// <param name="progressBar">System.Windows.Forms.ProgressBar</param>
        /// <returns>Template</returns>
        public override byte[] GetUserTemplate(int id, int templateIndex, ProgressBar progressBar)
        {
            return this.GetUserTemplate(id, templateIndex, ExCommandPacketSize, progressBar);
        }

        /// <summary>
        /// Get user template
        /// </summary>
        /// <param name="id">Id</param>
        /// <param name="templateIndex">Template Index</param>
        /// <param name="maxPacketSize">Maximum Packet Size</param>
        /// <param name="progressBar">System.Windows.Forms.ProgressBar</param>
        /// <returns>Template</returns>
        public override byte[] GetUserTemplate(int id, int templateIndex, int maxPacketSize, ProgressBar progressBar)
        {
                // The template request continues through GetTemplates and GetTemplateEx to
                // SendCommandAndGetResultExtendedGetTemplate, which downloads the packets.
                return this.GetTemplates(id, templateIndex)[0];
        }

        /// <summary>
        /// Get user template
        /// </summary>
        /// <param name="id">Id</param>
        /// <param name="templateIndex">Template Index</param>
        /// <param name="maxPacketSize">Maximum Packet Size</param>
        /// <returns>Template</returns>
        public override byte[] GetUserTemplate(int id, int templateIndex, int maxPacketSize)
        {
            return this.GetUserTemplate(id, templateIndex, maxPacketSize, (ProgressBar)null);
        }

        #endregion

        /// <summary>
        /// Disable Sensor to use by command
        /// </summary>
        public override SensorRecord DisableSensor()
        {
            // Opcode 0xFA with zero fields, the counterpart of EnableSensor's 0xFB; the converted
            // reply is returned.
            int command = 0xfa;
            string cmd = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            var result = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 1, 5, 100, true);
            return ZkSensorRecord.Parse(result).ConvertToSensorRecord();
        }

        /// <summary>
        /// Enable Sensor to use by command
        /// </summary>
        public override SensorRecord EnableSensor()
        {
            // Opcode 0xFB with zero fields; the reply is converted just as for DisableSensor.
            int command = 0xfb;
            string cmd = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            var result = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 1, 5, 100, true);
            return ZkSensorRecord.Parse(result).ConvertToSensorRecord();
        }

        /// <summary>
        /// Reads the value of the parameter.
        /// </summary>
        /// <param name="id">Parameter ID.</param>
        /// <returns>Value of the parameter.</returns>
        protected override int ReadParameter(int id)
        {
            // Opcode 0x13 carries the parameter ID in the flag position through FormatFlag. Like
            // IsBusy and EnrollByScan, it passes 1 and a one-byte array holding the opcode to
            // SendCommandAndGetResult. The reply state is not checked, so the record's Param is
            // returned whatever the state.
            byte command = 0x13;
            string cmd = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(id);
            var result = this._connection.SendCommandAndGetResult(cmd, true, 1, new byte[] { command }, 1, 5, 100, true);
            ZkSensorRecord SREnd = ZkSensorRecord.Parse(result);
            return (int)SREnd.Param;
        }

        /// <summary>
        /// Reads Save Log State
        /// </summary>
        /// <returns>Save Log State</returns>
        public int ReadSID_SAVE_LOG()
        {
            // Parameter 54 is returned raw, without a state check, like the other ReadSID_ helpers
            // below.
            return this.ReadParameter(54);
        }

        /// <summary>
        /// Reads Automatic Fingerprint Scanner Success
        /// </summary>
        /// <returns>Automatic Fingerprint Scanner Success</returns>
        public int ReadSID_AUTO_ACK()
        {
            // Parameter 130 is returned raw.
            return this.ReadParameter(130);
        }

        /// <summary>
        /// Reads Time Out Count
        /// </summary>
        /// <returns>Time Out Count</returns>
        public int ReadSID_TIMEOUT()
        {
            // Parameter 98 is the one SetUserInputTimeout writes as seconds plus 48, so a
            // 10-second timeout reads back as 58.
            return this.ReadParameter(98);
        }

        /// <summary>
        /// Reads Firmware Version
        /// </summary>
        /// <returns>Firmware Version</returns>
        public int ReadSID_FW_VER()
        {
            // Parameter 110 is returned as an int; LoadVersion builds the version text from the
            // characters of a different reply.
            return this.ReadParameter(110);
        }

        /// <summary>
        /// Reads Boud Rate
        /// </summary>
        /// <returns>Boud Rate</returns>
        public int ReadSID_BAUDRATE()
        {
            // Same parameter as GetBaudRate, but the raw code such as 0x34 is returned instead of
            // 57600.
            return this.ReadParameter(113);
        }

        /// <summary>
        /// Reads FingerPrint Enroll Parameter
        /// </summary>
        /// <returns>FingerPrint Enroll Parameter</returns>
        public int ReadSID_ENROLL_FP()
        {
            // Same parameter as GetEnrolledFingerprintTemplatesCount.
            return this.ReadParameter(115);
        }

        /// <summary>
        /// Reads FingerPrint Count
        /// </summary>
        /// <returns>FingerPrint Count</returns>
        public int ReadSID_FP_COUNT()
        {
            // Same parameter as GetAvailableFingerprintTemplatesCount.
            return this.ReadParameter(116);
        }

        /// <summary>
        /// Reads User Count
        /// </summary>
        /// <returns>User Count</returns>
        public int ReadUserCount()
        {
            // Parameter 121 is returned raw.
            return this.ReadParameter(121);
        }

        /// <summary>
        /// Reads Log Count
        /// </summary>
        /// <returns>Log Count</returns>
        public int ReadSID_LOG_NUM()
        {
            // ReadSID_LOG_NUM uses parameter 124 while ReadSID_LOG_COUNT below uses 123, though
            // both summaries describe a log count.
            return this.ReadParameter(124);
        }

        /// <summary>
        /// Reads Log Count
        /// </summary>
        /// <returns>Log Count</returns>
        public int ReadSID_LOG_COUNT()
        {
            return this.ReadParameter(123);
        }

        /// <summary>
        /// Reads Module Build Number
        /// </summary>
        /// <returns>Module Build Number</returns>
        public int ReadSID_BUILD_NUM()
        {
            // Parameter 137 is returned raw.
            return this.ReadParameter(137);
        }

        /// <summary>
        /// Reads Module  ID
        /// </summary>
        /// <returns>Module ID</returns>
        public int ReadSID_MODULE_ID()
        {
            // Parameter 109 is returned raw.
            return this.ReadParameter(109);
        }

        /// <summary>
        /// Reads the template format.
        /// </summary>
        /// <returns>Template format value.</returns>
        public ZkTemplateFormat ReadTemplateFormat()
        {
            // Maps the raw codes 0x30, 0x32 and 0x33 of parameter 81. Code 0x31 and any other
            // value become Unkown.
            int templateFormatValue = this.ReadParameter(81);
            switch (templateFormatValue)
            {
                case 0x30:
                    return ZkTemplateFormat.ZK;

                case 0x32:
                    return ZkTemplateFormat.Ansi378;

                case 0x33:
                    return ZkTemplateFormat.ISO19794_2;

                default:
                    return ZkTemplateFormat.Unkown;
            }
        }

        /// <summary>
        /// Writes the template format.
        /// </summary>
        /// <param name="format">Template format.</param>
        /// <returns>True if operation was successfull, false otherwise.</returns>
        public ScanStateZk WriteTemplateFormat(ZkTemplateFormat format)
        {
            // The inverse of ReadTemplateFormat. Unkown or an out-of-range enum returns Data_Error
            // without contacting the module, and success is not followed by SaveSystemParameters.
            int templateFormatValue;
            switch (format)
            {
                case ZkTemplateFormat.ZK:
                    templateFormatValue = 0x30;
                    break;
                case ZkTemplateFormat.Ansi378:
                    templateFormatValue = 0x32;
                    break;
                case ZkTemplateFormat.ISO19794_2:
                    templateFormatValue = 0x33;
                    break;
                case ZkTemplateFormat.Unkown:
                default:
                    return ScanStateZk.Data_Error;
            }
            return this.WriteParameter(81, templateFormatValue);
        }

        /// <summary>
        /// Saves the system parameters.
        /// </summary>
        public override ScanState SaveSystemParameters()
        {
            // Opcode 0x12 with zero fields. The module's own state is mapped to the shared
            // ScanState through ScanStateZkExtensions.
            int command = 0x12;
            string cmd = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            var result = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 1, 5, 100, true);
            return ScanStateZkExtensions.ToScanState(ZkSensorRecord.Parse(result).ScanStateZk);
        }

        /// <summary>
        /// Sets a system parameter.
        /// </summary>
        /// <param name="id">Parameter ID.</param>
        /// <param name="value">Parameter value.</param>
        /// <returns>True if parameter setted, otherwise false.</returns>
        private ScanStateZk WriteParameter(int id, int value, string flag = "00")
        {
            int command = 0x11;
            // The command is "11", the 16-bit ID pair, the first four characters of Format(value),
            // eight zero characters and the flag. For ID 113 the ID field is "7100", and IDs above
            // 0xFFFF throw in FormatID.
            string cmd = Convert.ToString(command, 16) + FormatID(id).Substring(0, 4) + Format(value).Substring(0, 4) + FormatID(0) + flag;
            return ZkSensorRecord.Parse(this._connection.SendCommandAndGetResult(cmd, true, 0, null, 1, 5, 100, true)).ScanStateZk;
        }

        /// <summary>
        /// Asks sensor is busy or not.
        /// </summary>
        /// <returns>True if busy, otherwise false.</returns>
        public override bool IsBusy()
        {
            byte command = 0x14; //20
            string cmd = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + "00";
            // The first attempt passes the opcode byte and a count argument of 40, where most
            // commands here pass 5.
            var result = this._connection.SendCommandAndGetResult(cmd, true, 1, new byte[] { command }, 1, 40, 100, true);
            ZkSensorRecord SREnd = ZkSensorRecord.Parse(result);
            // A state other than Success triggers one more send with the default arguments, and
            // that reply is used either way. Exceptions from the connection are not caught here,
            // which lets WaitForSensorToBeReady and FindBaudRate treat a throw as no answer.
            if (SREnd.ScanStateZk != ScanStateZk.Success)
            {
                result = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 1, 5, 100, true);
                SREnd = ZkSensorRecord.Parse(result);
            }
            // Busy means Param equals 0x34; any other Param reads as not busy.
            return SREnd.Param == 0x34;
        }

        /// <summary>
        /// Enrolls a user by scanning the finger.
        /// </summary>
        /// <param name="id">User ID</param>
        /// <param name="enrollOption">Enroll Options</param>
        /// <returns>SensorRecord</returns>
        public override SensorRecord EnrollByScan(int id, EnrollOptions enrollOption)
        {
            EnrollOptionsZk option = enrollOption.ToEnrollOptionsZk();
            SensorEnrollMode m = this.GetEnrollMode();
            string flag;
            // Each enrolment option maps to a two-character flag. Options without a case send
            // "00".
            switch (option)
            {
                case EnrollOptionsZk.Add_New:
                    flag = "71";
                    break;
                case EnrollOptionsZk.Auto_ID:
                    flag = "79";
                    break;
                case EnrollOptionsZk.CHECK_FINGER:
                    flag = "84";
                    break;
                case EnrollOptionsZk.Check_ID:
                    flag = "70";
                    break;
                case EnrollOptionsZk.CHECK_FINGER_AUTO_ID:
                    flag = "85";
                    break;
                case EnrollOptionsZk.ADD_DURESS:
                    flag = "92";
                    break;
                case EnrollOptionsZk.Continue:
                    flag = "74";
                    break;
                default:
                    flag = "00";
                    break;

            }
            int command = 21;
            // IDs of 65532 and above are masked to their low 16 bits, and the third field carries
            // the low byte of id >> 16. For 70000 (0x11170) that gives "15" + "7011" + "01", then
            // ten zeros and the flag; for 100 the high byte is "00".
            string cmd = Convert.ToString(command, 16) + FormatID(id < 65532 ? id : id & 0xFFFF).Substring(0, 4) + FormatID(id >> 16).Substring(0, 2) + "0000000000" + flag;
            // The first reply is awaited with the opcode byte and a count argument of 40, as in
            // IsBusy.
            ZkSensorRecord zk = ZkSensorRecord.Parse(this._connection.SendCommandAndGetResult(cmd, true, 1, new byte[] { (byte)command }, 1, 40, 100, true));
            // After a Success or Scan_Success reply, up to two more records are read, and the last
            // one read becomes the result. A failing state at any step stops the reads and is
            // returned.
            if (zk.ScanStateZk == ScanStateZk.Success || zk.ScanStateZk == ScanStateZk.Scan_Success)
            {
                byte[] extra;
                zk = ZkSensorRecord.Parse(this._connection.GetResult(out extra, true, 40, 100));
                if (zk.ScanStateZk == ScanStateZk.Success || zk.ScanStateZk == ScanStateZk.Scan_Success)
                {
                    zk = ZkSensorRecord.Parse(this._connection.GetResult(out extra, true, 40, 100));
                }
            }
            SensorRecord sr = zk.ConvertToSensorRecord();
            return sr;
        }

        /// <summary>
        /// Enrolls by FingerPrint Image
        /// </summary>
        /// <param name="id">User ID</param>
        /// <param name="enrollOption">Enroll Options</param>
        /// <param name="imageData">Finger Print Image Data</param>
        /// <returns>SensorRecord</returns>
        public override SensorRecord EnrollByImage(int id, EnrollOptions enrollOption, byte[] imageData)
        {
            string flag = "00";
            int command = 128;
            byte[] extra;
            // The opening command carries the ID's 16-bit pair, a zero field, FormatSize(8) =
            // "08000000" and flag "00".
            string cmd = Convert.ToString(command, 16) + FormatID(id).Substring(0, 4) + "0000" + FormatSize(8) + flag;
            this._connection.SendCommand(cmd, true, true, true);
            byte[] sendData = BitConverter.GetBytes(imageData.Length);
            // BitConverter yields little-endian bytes on common little-endian hardware, and
            // reversing them sends the image length big-endian. 73757 (0x0001201D) goes out as 00
            // 01 20 1D, followed by its four-byte checksum.
            Array.Reverse(sendData);
            sendData = this.CalculateCheckSumAndAttachToArray(sendData);
            this._connection.SendData(sendData, false);
            string result = this._connection.GetResult(out extra, true, 5, 100);
            SensorRecord sr = ZkSensorRecord.Parse(result).ConvertToSensorRecord();
            // The upload stops here and returns that record unless the size block was accepted
            // with Success or Scan_Success.
            if (sr.ScanState != ScanState.Success && sr.ScanState != ScanState.Scan_Success)
                return sr;

            // Packets are 512 bytes, so 73757 bytes need 144 full packets plus one with 29 bytes,
            // 145 in all.
            int totalSends = imageData.Length / ExCommandPacketSize;
            if (imageData.Length % ExCommandPacketSize != 0)
                totalSends++;
            int sentBytes = 0;
            for (int i = 1; i <= totalSends; i++)
            {
                // Each packet header carries the total count and the 1-based packet number as
                // 16-bit pairs, plus FormatSize(516). More than 0xFFFF packets would make FormatID
                // throw.
                cmd = Convert.ToString(command, 16) + FormatID(totalSends).Substring(0, 4) + FormatID(i).Substring(0, 4) + FormatSize(ExCommandPacketSize + 4) + "00";
                this._connection.SendCommand(cmd, true, true, true);
                // The 516-byte buffer is zero-filled, so a short final packet is padded with zeros
                // before the checksum helper appends four more bytes.
                byte[] data = new byte[ExCommandPacketSize + 4];
                if ((sentBytes + ExCommandPacketSize) <= imageData.Length)
                {
                    Array.Copy(imageData, sentBytes, data, 0, ExCommandPacketSize);
                    data = this.CalculateCheckSumAndAttachToArray(data);
                    this._connection.SendData(data, true);
                    sentBytes += ExCommandPacketSize;
                }
                else
                {
                    Array.Copy(imageData, sentBytes, data, 0, imageData.Length - sentBytes);
                    data = this.CalculateCheckSumAndAttachToArray(data);
                    this._connection.SendData(data, true);
                    sentBytes = imageData.Length;
                    // After the last, partial packet its reply is read and the loop ends.
                    result = this._connection.GetResult(out extra, true, 40, 100);
                    sr = ZkSensorRecord.Parse(result).ConvertToSensorRecord();
                    break;
                }

                // This reads the reply to a full packet. A state other than Success or
                // Scan_Success stops the upload and is returned. When the image length is an exact
                // multiple of 512, the last packet also takes this path and its reply is the
                // result.
                result = this._connection.GetResult(out extra, true, 40, 100);
                sr = ZkSensorRecord.Parse(result).ConvertToSensorRecord();
                if (sr.ScanState != ScanState.Success && sr.ScanState != ScanState.Scan_Success)
                {
                    break;
                }
            }
            return sr;
        }

        /// <summary>
        /// Enrolls by FingerPrint Bitmap
        /// </summary>
        /// <param name="id">User ID</param>
        /// <param name="enrollOption">Enroll Options</param>
        /// <param name="bitmap">FingerPrint Bitmap</param>
        /// <param name="imageFormat">FingerPrint Image Format</param>
        /// <returns>SensorRecord</returns>
        public override SensorRecord EnrollByImage(int id, EnrollOptions enrollOption, Bitmap bitmap, ImageFormat imageFormat)
        {
            // The bitmap is converted, header and terminator included, by ConvertToImageData, and
            // the byte overload uploads the result.
            byte[] imageData = this.ConvertToImageData(bitmap, imageFormat);
            return this.EnrollByImage(id, enrollOption, imageData);
        }

        /// <summary>
        /// Enrolls by template.
        /// </summary>
        /// <param name="id">User ID</param>
        /// <param name="template">User template.</param>
        /// <param name="enrollOption">Enroll option.</param>
        public override SensorRecord EnrollByTemplate(int id, byte[] template, EnrollOptions enrollOption)
        {
            EnrollOptionsZk option = enrollOption.ToEnrollOptionsZk();
            string flag;
            // Only CHECK_FINGER changes the flag, to "84"; any other option sends "00".
            switch (option)
            {
                case EnrollOptionsZk.CHECK_FINGER:
                    flag = "84";
                    break;
                default:
                    flag = "00";
                    break;

            }
            byte[] sendData = template;
            // The checksum goes onto a new array, so the caller's template is not modified; a
            // 1664-byte template becomes 1668 bytes.
            sendData = this.CalculateCheckSumAndAttachToArray(sendData);
            int command = 23;
            // The size field is FormatID(1668) = "84060000". Data longer than 0xFFFF bytes makes
            // FormatID throw before anything is sent.
            string cmd = Convert.ToString(command, 16) + FormatID(id).Substring(0, 4) + "0000" + FormatID(sendData.Length) + flag;
            this._connection.SendCommand(cmd, true, true, true);
            this._connection.SendData(sendData, false);
            byte[] extra;
            // One reply is read after the data, with a count argument of 20.
            string ret = this._connection.GetResult(out extra, true, 20, 100);
            return ZkSensorRecord.Parse(ret).ConvertToSensorRecord();
        }

        /// <summary>
        /// Enrolls by user template.
        /// </summary>
        /// <param name="id">User ID</param>
        /// <param name="fingerIndex">Finger Index</param>
        /// <param name="template">User template.</param>
        /// <param name="enrollOption">Enroll option.</param>
        public SensorRecord EnrollByTemplate(int id, int fingerIndex, byte[] template, EnrollOptions enrollOption)
        {
            EnrollOptionsZk option = enrollOption.ToEnrollOptionsZk();
            string flag;
            switch (option)
            {
                case EnrollOptionsZk.CHECK_FINGER:
                    flag = "84";
                    break;

                default:
                    flag = "00";
                    break;

            }
            byte[] sendData = template;
            sendData = this.CalculateCheckSumAndAttachToArray(sendData);
            int command = 23;
            string cmd = Convert.ToString(command, 16) + FormatID(id).Substring(0, 4);
            // The second field holds fingerIndex + 1 in one byte, followed by "00": index 0 is
            // sent as "0100" and index 9 as "0a00". Only the first two characters are kept, so
            // just the low byte survives.
            cmd += FormatID(fingerIndex + 1).Substring(0, 2) + "00" + FormatID(sendData.Length) + flag;
            this._connection.SendCommand(cmd, true, true, true);
            this._connection.SendData(sendData, false);
            byte[] extra;
            string ret = this._connection.GetResult(out extra, true, 20, 100);
            return ZkSensorRecord.Parse(ret).ConvertToSensorRecord();
        }

        /// <summary>
        /// Retrieves the ID of the user and Index of Template
        /// </summary>
        /// <returns>SensorRecord</returns>
        public override SensorRecord Identify()
        {
            int command = 33;
            // Opcode 33 goes out as hex "21" with zero fields and flag "00". One reply record is
            // read and converted.
            string cmd = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + "00";
            var result = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 1, 5, 100, true);
            return ZkSensorRecord.Parse(result).ConvertToSensorRecord();
        }

        /// <summary>
        /// Check For Identifying User By Finger Print
        /// </summary>
        /// <param name="id">User ID</param>
        /// <returns>SensorRecord</returns>
        public override SensorRecord Verify(int id)
        {
            byte command = 24;
            // Opcode 24 goes out as hex "18" with the user ID and flag "61". The count argument of
            // 40 matches IsBusy and EnrollByScan.
            string cmd = Convert.ToString(command, 16) + FormatID(id) + FormatID(0) + "61";
            ZkSensorRecord SREnd = ZkSensorRecord.Parse(this._connection.SendCommandAndGetResult(cmd, true, 0, null, 1, 40, 100, true));
            return SREnd.ConvertToSensorRecord();
        }

        /// <summary>
        /// Deletes All Templates Of All Users
        /// </summary>
        /// <returns>SensorRecord</returns>
        public override SensorRecord DeleteAllTemplates()
        {
            int command = 0x27;
            string cmd = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            // Unlike most commands here, the second argument is false and the count argument is
            // 30.
            var result = this._connection.SendCommandAndGetResult(cmd, false, 0, null, 1, 30, 100, true);
            ZkSensorRecord SREnd = ZkSensorRecord.Parse(result);
            return SREnd.ConvertToSensorRecord();
        }

        /// <summary>
        /// Deletes A User Template By User ID And Index Of Template
        /// </summary>
        /// <param name="id">User ID</param>
        /// <param name="index">Index Of User Template</param>
        /// <returns>SensorRecord</returns>
        public override SensorRecord DeleteTemplate(int id, int index)
        {
            byte command = 38;
            // The ID and index are each cut to their 16-bit pair, and the command carries flag
            // "77" with a count argument of 20.
            string cmd = Convert.ToString(command, 16) + FormatID(id).Substring(0, 4) + FormatID(index).Substring(0, 4) + FormatID(0) + "77";
            var result = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 1, 20, 100, true);
            return ZkSensorRecord.Parse(result).ConvertToSensorRecord();
        }

        /// <summary>
        /// Gets Template Data By User ID And FingerIndex In Extended Command
        /// </summary>
        /// <param name="userId">User ID</param>
        /// <param name="fingerIndex">FingerIndex</param>
        /// <returns>SensorRecord</returns>
        public SensorRecord GetTemplateEx(long userId, int fingerIndex, out byte[] data)
        {
            // Requests template data with opcode 0x89, the user ID and finger index as 16-bit
            // pairs and flag 1. After Success a second record gives the packet count in
            // ParamFirstHalf. For each packet, chunks are read until the connection returns an
            // empty string and are appended to data, then the packet is acknowledged with "83".
            // The returned record is the first reply.
            byte command = 0x89;
            data = new byte[0];
            // Convert.ToInt32 throws OverflowException for IDs outside the int range before
            // anything is sent.
            string cmd = Convert.ToString(command, 16) + FormatID(Convert.ToInt32(userId)).Substring(0, 4) + Format(fingerIndex).Substring(0, 4) + FormatID(0) + FormatFlag(1);
            string result = this._connection.SendCommandAndGetResult(cmd, true, 1, new byte[] { command }, 1, 20, 500, true);
            ZkSensorRecord SR = ZkSensorRecord.Parse(result);
            if (SR.ScanStateZk == ScanStateZk.Success)
            {
                byte[] extra;
                result = this._connection.GetResult(out extra, true, 5, 100);
                ZkSensorRecord zkRecord = ZkSensorRecord.Parse(result);
                long packetNo = zkRecord.ParamFirstHalf;

                for (int i = 1; i <= packetNo; i++)
                {
                    string rrr = this._connection.GetResult(out extra, false, 20, 100);
                    while (!String.IsNullOrEmpty(rrr))
                    {
                        // Resizing and then copying into the tail appends the chunk; with two
                        // 512-byte chunks data grows 0 → 512 → 1024.
                        Array.Resize(ref data, data.Length + extra.Length);
                        Array.Copy(extra, 0, data, data.Length - extra.Length, extra.Length);
                        rrr = this._connection.GetResult(out extra, false, 5, 100);
                    }
                    // The acknowledgement is skipped while nothing at all has been collected; the
                    // check is on the running total, not on the current packet.
                    if (data.Length != 0)
                    {
                        cmd = Convert.ToString(command, 16) + FormatID(Convert.ToInt32(packetNo)).Substring(0, 4) + Format(i).Substring(0, 4) + FormatID(0) + "83";
                        result = this._connection.SendCommandAndGetResult(cmd, true, 1, new byte[] { command }, 1, 10, 500, true);
                    }
                }
            }

            return SR.ConvertToSensorRecord();
        }

        /// <summary>
        /// Gets All User Templates From Device
        /// </summary>
        /// <param name="userId">User ID</param>
        /// <param name="temlateList">Template List</param>
        /// <param name="sendDelay">Time Delay</param>
        /// <returns>SensorRecord</returns>
        public SensorRecord GetUserAllTemplates(long userId, out Dictionary<int, byte[]> temlateList, int sendDelay = 10)
        {
            // Tries template slots 0 through 10 in turn and stores whatever arrives in temlateList
            // under the slot number. SR holds the state of the last slot tried, so the returned
            // record reflects slot 10, not an overall outcome.
            temlateList = new Dictionary<int, byte[]>();
            ZkSensorRecord SR = new ZkSensorRecord();
            for (int index = 0; index < 11; index++)
            {
                string cmd = "89" + FormatID(Convert.ToInt32(userId)).Substring(0, 4) + Format(index).Substring(0, 4) + FormatID(0) + FormatFlag(1);
                // sendDelay goes in as the delay argument of SendCommandAndGetResult, with a
                // default of 10.
                string result = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 5, 5, sendDelay, true);
                SR = ZkSensorRecord.Parse(result);
                // Intermediate states are passed over by reading more records until Success or
                // Not_Found arrives. If a read comes back empty, SR keeps the last state and the
                // slot is left out.
                while (SR.ScanStateZk != ScanStateZk.Success && SR.ScanStateZk != ScanStateZk.Not_Found)
                {
                    byte[] extra2;
                    result = this._connection.GetResult(out extra2, true, 5, 100);
                    if (String.IsNullOrEmpty(result))
                    {
                        break;
                    }

                    SR = ZkSensorRecord.Parse(result);
                }

                if (SR.ScanStateZk == ScanStateZk.Success)
                {
                    byte[] extra;
                    result = this._connection.GetResult(out extra, true, 5, 100);
                    ZkSensorRecord zkRecord = ZkSensorRecord.Parse(result);
                    // The second record announces the transfer. A null record or a zero Size means
                    // the slot has no data, and the loop moves on to the next slot.
                    if (zkRecord == null || zkRecord.Size == 0)
                        continue;

                    byte[] data = new byte[SR.Param];
                    result = this._connection.GetResult(out extra, false, 5, 100);
                    while (!String.IsNullOrEmpty(result))
                    {
                        // Chunks of 13 bytes or fewer are not stored.
                        if (extra.Length > 13)
                        {
                            // The first stored chunk is kept as it is. Later chunks grow the
                            // buffer only while it is shorter than SR.Param, are copied to its
                            // tail, and the result is cut to SR.Param. With Param 1668 and chunks
                            // of 1024 and 700 bytes, the buffer grows to 1724, the second chunk
                            // fills bytes 1024–1723 and the trim keeps 1668.
                            if (temlateList.ContainsKey(index))
                            {
                                byte[] currentByte = temlateList[index];
                                if (currentByte.Length < SR.Param)
                                {
                                    Array.Resize(ref currentByte, currentByte.Length + extra.Length);
                                }
                                Array.Copy(extra, 0, currentByte, currentByte.Length - extra.Length, extra.Length);
                                if (currentByte.Length > SR.Param)
                                    Array.Resize(ref currentByte, (int)SR.Param);
                                temlateList[index] = currentByte;
                            }
                            else
                                temlateList.Add(index, extra);
                        }

                        // DefaultUserInputTimeout, 10, is used here as a 10 ms pause between chunk
                        // reads, not as seconds.
                        System.Threading.Thread.Sleep(DefaultUserInputTimeout);
                        result = this._connection.GetResult(out extra, false, 5, 100);
                    }

                    // After a slot's data the fixed acknowledgement is written without reading a
                    // reply, followed by another 10 ms pause.
                    this._connection.SendCommand("89010000000000000083");
                    Thread.Sleep(DefaultUserInputTimeout);
                }
            }
            return SR.ConvertToSensorRecord();
        }


        /// <summary>
        /// Uses the same slot exchange as the ID overload, but requests only the slots listed in
        /// user.SubIds. Each slot's bytes are written into a buffer of exactly SR.Param bytes.
        /// </summary>
        public SensorRecord GetUserAllTemplates(SensorUserZk user, out Dictionary<int, byte[]> temlateList)
        {
            temlateList = new Dictionary<int, byte[]>();
            ZkSensorRecord SR = new ZkSensorRecord();
            foreach (int subId in user.SubIds)
            {
                string cmd = "89" + FormatID(Convert.ToInt32(user.UserId)).Substring(0, 4) + Format(subId).Substring(0, 4) + FormatID(0) + FormatFlag(1);
                // A delay argument of 50 is fixed here, where the other overload takes it from the
                // caller.
                string result = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 5, 5, 50, true);
                SR = ZkSensorRecord.Parse(result);
                while (SR.ScanStateZk != ScanStateZk.Success && SR.ScanStateZk != ScanStateZk.Not_Found)
                {
                    byte[] extra2;
                    result = this._connection.GetResult(out extra2, true, 5, 100);
                    if (String.IsNullOrEmpty(result))
                    {
                        break;
                    }

                    SR = ZkSensorRecord.Parse(result);
                }


                if (SR.ScanStateZk == ScanStateZk.Success)
                {
                    byte[] extra;
                    result = this._connection.GetResult(out extra, true, 5, 100);
                    ZkSensorRecord zkRecord = ZkSensorRecord.Parse(result);
                    if (zkRecord == null || zkRecord.Size == 0)
                    {
                        continue;
                    }

                    // With Param 1668 and chunks of 1024 and 700 bytes, the second copy takes 644
                    // bytes and written reaches 1668. Any later chunk then copies 0 bytes.
                    byte[] data = new byte[SR.Param];
                    int written = 0;
                    result = this._connection.GetResult(out extra, false, 5, 100);
                    while (!String.IsNullOrEmpty(result))
                    {
                        if (extra.Length > 13)
                        {
                            // Each payload chunk is appended to a Param-byte buffer stored under
                            // its sub-ID. Bytes past Param are dropped.
                            int count = Math.Min(extra.Length, data.Length - written);
                            Array.Copy(extra, 0, data, written, count);
                            written += count;
                            temlateList[subId] = data;
                        }

                        result = this._connection.GetResult(out extra, false, 5, 100);
                        // Unlike the ID overload, the next chunk is read before the 10 ms pause.
                        Thread.Sleep(DefaultUserInputTimeout);
                    }
                    this._connection.SendCommand("89010000000000000083");
                    Thread.Sleep(DefaultUserInputTimeout);
                }
            }
            return SR.ConvertToSensorRecord();
        }

        /// <summary>
        /// Writes All User Templates
        /// </summary>
        /// <param name="userId">User ID</param>
        /// <param name="temlateList">Template List</param>
        /// <returns>SensorRecord</returns>
        public SensorRecord SetUserAllTemplates(long userId, out Dictionary<int, byte[]> temlateList)
        {
            // Reads rather than writes. Slots 1 to 10 are requested with the same 0x89 exchange
            // and filled into Param-sized buffers, so slot 0 is not requested, and the delay
            // argument is DefaultUserInputTimeout, 10.
            temlateList = new Dictionary<int, byte[]>();
            ZkSensorRecord SR = new ZkSensorRecord();
            for (int index = 1; index < 11; index++)
            {
                string cmd = "89" + FormatID(Convert.ToInt32(userId)).Substring(0, 4) + Format(index).Substring(0, 4) + FormatID(0) + FormatFlag(1);
                string result = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 5, 5, DefaultUserInputTimeout, true);
                SR = ZkSensorRecord.Parse(result);
                while (SR.ScanStateZk != ScanStateZk.Success && SR.ScanStateZk != ScanStateZk.Not_Found)
                {
                    byte[] extra2;
                    result = this._connection.GetResult(out extra2, true, 5, 100);
                    if (String.IsNullOrEmpty(result))
                    {
                        break;
                    }

                    SR = ZkSensorRecord.Parse(result);
                }


                if (SR.ScanStateZk == ScanStateZk.Success)
                {
                    byte[] extra;
                    result = this._connection.GetResult(out extra, true, 5, 100);
                    ZkSensorRecord zkRecord = ZkSensorRecord.Parse(result);
                    if (zkRecord == null || zkRecord.Size == 0)
                        continue;

                    byte[] data = new byte[SR.Param];
                    int written = 0;
                    result = this._connection.GetResult(out extra, false, 5, 100);
                    while (!String.IsNullOrEmpty(result))
                    {

                        if (extra.Length > 13)
                        {
                            // Math.Min drops bytes beyond SR.Param. Once written equals the buffer
                            // length, count is 0 and later chunks copy nothing.
                            int count = Math.Min(extra.Length, data.Length - written);
                            Array.Copy(extra, 0, data, written, count);
                            written += count;
                            temlateList[index] = data;
                        }


                        result = this._connection.GetResult(out extra, false, 5, 100);

                        System.Threading.Thread.Sleep(DefaultUserInputTimeout);
                    }

                    this._connection.SendCommand("89010000000000000083");
                    Thread.Sleep(DefaultUserInputTimeout);
                }
            }
            return SR.ConvertToSensorRecord();
        }

        /// <summary>
        /// Scan Template to use when In Extended Mode 
        /// </summary>
        /// <returns>SensorRecord</returns>
        public SensorRecord ScanTemplate()
        {
            int command = 0xfc;
            // Opcode 0xFC with zero fields. Only the reply record is returned; no template bytes
            // are read here.
            string cmd = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            var result = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 1, 5, 100, true);
            ZkSensorRecord sR = ZkSensorRecord.Parse(result);
            return sR.ConvertToSensorRecord();
        }

        /// <summary>
        /// Adds User
        /// </summary>
        /// <param name="sensorUserZk">User Information</param>
        /// <returns>SensorRecord</returns>
        public SensorRecord AddUser(SensorUserZk sensorUserZk)
        {
            int command = 0xF1;
            // The second field is FormatID(32) = "20000000". The user record's bytes are then sent
            // through SendDataWithCheckSum, and one reply is read.
            string cmd = Convert.ToString(command, 16) + FormatID(0) + FormatID(32) + FormatFlag(0);
            this._connection.SendCommand(cmd, true, true, true);
            this._connection.SendDataWithCheckSum(sensorUserZk.GetBytes(), false);
            byte[] extra;
            var result = this._connection.GetResult(out extra, true, 5, 100);
            return ZkSensorRecord.Parse(result).ConvertToSensorRecord();
        }

        /// <summary>
        /// Reads User Info
        /// </summary>
        /// <param name="userId">User ID</param>
        /// <param name="data">Extra Information</param>
        /// <returns>SensorRecord</returns>
        public ZkSensorRecord ReadUser(int userId, out byte[] data)
        {
            data = new byte[0];
            int command = 0xF2;
            // Opcode 0xF2 with the user ID. On Success, chunks are appended to data until the
            // connection returns an empty string. For any other state data stays empty, and the
            // record is returned without conversion.
            string cmd = Convert.ToString(command, 16) + FormatID(userId) + FormatID(0) + FormatFlag(0);
            var responseStr = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 1, 5, 100, true);
            ZkSensorRecord SREnd = ZkSensorRecord.Parse(responseStr);
            if (SREnd.ScanStateZk == ScanStateZk.Success)
            {
                byte[] extra;
                string rrr = this._connection.GetResult(out extra);
                while (!String.IsNullOrEmpty(rrr))
                {
                    Array.Resize(ref data, data.Length + extra.Length);
                    Array.Copy(extra, 0, data, data.Length - extra.Length, extra.Length);
                    rrr = this._connection.GetResult(out extra);
                }
            }
            return SREnd;
        }

        /// <summary>
        /// Deletes a User
        /// </summary>
        /// <param name="userId">UserID</param>
        /// <returns>SensorRecord</returns>
        public SensorRecord DeleteUser(long userId)
        {
            int command = 0xF3;
            // Same opcode 0xF3 as DeleteByID. The long ID is narrowed with Convert.ToInt32, which
            // throws outside the int range, and FormatID then rejects values above 0xFFFF.
            string cmd = Convert.ToString(command, 16) + FormatID(Convert.ToInt32(userId)) + FormatID(0) + FormatFlag(0);
            var result = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 1, 5, 100, true);
            ZkSensorRecord SREnd = ZkSensorRecord.Parse(result);
            return SREnd.ConvertToSensorRecord();
        }

        /// <summary>
        /// Deleta All Users Along With Users Information
        /// </summary>
        /// <returns>SensorRecord</returns>
        public override SensorRecord DeleteAllUsers()
        {
            int command = 0xF5;
            string cmd = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            // A count argument of 50 is passed here instead of the usual 5.
            var result = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 1, 50, 100, true);
            ZkSensorRecord SREnd = ZkSensorRecord.Parse(result);
            return SREnd.ConvertToSensorRecord();
        }

        /// <summary>
        /// Gets the sensor date time.
        /// </summary>
        /// <returns>Sensor DateTime</returns>
        public override DateTime GetDateTime()
        {
            byte[] extra;
            int flag = 0;
            // Opcode 0x4B. On Success the next raw block is stored in ExtraData and CalcDateTime
            // derives DateTime from it. Any other state returns DateTime.MinValue, so that value
            // marks failure.
            int command = 0x4b;
            string cmd = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            var result = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 1, 5, 100, true);
            ZkSensorRecord zkres = ZkSensorRecord.Parse(result);
            SensorRecord sr = zkres.ConvertToSensorRecord();
            if (sr.ScanState == ScanState.Success)
            {
                byte[] data;
                this._connection.GetResult(out data);
                zkres.ExtraData = data;
                zkres.CalcDateTime();
                return zkres.DateTime;
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Sets sensor date time.
        /// </summary>
        /// <param name="dateTime">DateTime value.</param>
        /// <returns>True if successfully setted, otherwise false.</returns>
        public override bool SetDateTime(DateTime dateTime)
        {
            int command = 0x4A;
            // Date and time each become an int through BitConverter on a four-byte array. The time
            // array {second, minute, hour, 0} read little-endian is second + minute·256 +
            // hour·65536. The date uses day, month and year minus 2000, and a year outside
            // 2000–2255 wraps in the byte cast.
            byte[] tmpDate = { (byte)dateTime.Day, (byte)dateTime.Month, (byte)(dateTime.Year - 2000), 0 };
            byte[] tmpTime = { (byte)dateTime.Second, (byte)dateTime.Minute, (byte)dateTime.Hour, 0 };
            // For 10:20:30 the time int is 0x0A141E. Its hex form "a141e" has five digits, so
            // FormatSize leaves it unswapped as "a141e000", and three eight-zero fields follow.
            string cmd = FormatSize(BitConverter.ToInt32(tmpTime, 0)) + FormatID(0) + FormatID(0) + FormatID(0);
            // A leading zero is added when the hour leaves the time one hex digit short. The time
            // part is then cut to 16 characters.
            if (Convert.ToString(BitConverter.ToInt32(tmpTime, 0), 16).Length == 5)
                cmd = "0" + cmd;
            // The date command is the opcode, the date field, FormatID(8) = "08000000" and flag 0.
            // It is joined with the first 16 characters of the time text, "0a141e0000000000" in
            // the example above.
            string cmd1 = Convert.ToString(command, 16) + FormatSize(BitConverter.ToInt32(tmpDate, 0)) + FormatID(8) + FormatFlag(0);
            var result = this._connection.SendCommandAndGetResult(cmd1 + cmd.Substring(0, 16), true, 0, null, 2, 5, 100, true);
            // An empty reply counts as failure before any parsing is tried.
            if (String.IsNullOrEmpty(result))
                return false;
            ZkSensorRecord zkres = ZkSensorRecord.Parse(result);
            SensorRecord sr = zkres.ConvertToSensorRecord();
            if (sr.ScanState == ScanState.Success)
                return true;
            return false;
        }

        /// <summary>
        /// Gets Template By User ID And FingerIndex
        /// </summary>
        /// <param name="userId">User ID</param>
        /// <param name="fingerIndex">FingerIndex</param>
        /// <returns>Template</returns>
        public override byte[] GetTemplateEx(int userId, int fingerIndex)
        {
            int exModePacketSize;
            // Uses the template transfer with flag 1, no progress bar, no size calculation and
            // retry count 1. The buffer is therefore sized from the announced Size minus 4, and a
            // first failure throws.
            var result = this.SendCommandAndGetResultExtendedGetTemplate(0x89, userId, fingerIndex, 512, 1, null, false, out exModePacketSize, 1);
            return result;
        }

        /// <summary>
        /// Reads Templates From Database 
        /// </summary>
        /// <param name="result">Templates</param>
        /// <returns>SensorRecord</returns>
        public SensorRecord ReadTemplateDataBase(out byte[] result)
        {
            result = new byte[0];
            // Opcode "A2" with zero fields. Parse2 returns the raw reply bytes, in which the first
            // 13 bytes are a status record and the next 13 a transfer record.
            var responseStr = this._connection.SendCommandAndGetResult("A2" + this.Format(0) + this.Format(0) + this.FormatFlag(0));
            byte[] datab = ZkSensorRecord.Parse2(responseStr);
            byte[] data1 = new byte[13];
            byte[] data2 = new byte[13];
            Array.Copy(datab, 0, data1, 0, 13);
            ZkSensorRecord SR_RLOG_DATA1 = ZkSensorRecord.Parse(Encoding.Default.GetString(data1));
            if (SR_RLOG_DATA1.ScanStateZk == ScanStateZk.Success)
            {

                Array.Copy(datab, 13, data2, 0, 13);
                ZkSensorRecord SR_RLOG_DATA2 = ZkSensorRecord.Parse(Encoding.Default.GetString(data2));
                // ParamFirstHalf of the second record is the packet count, and the bytes after
                // offset 26 are the start of the data.
                long packetNo = SR_RLOG_DATA2.ParamFirstHalf;
                long totalSize = SR_RLOG_DATA2.ParamSecondHalf;
                long size = SR_RLOG_DATA2.Size;

                byte[] temp = new byte[datab.Length - 26];
                if (datab.Length > 26)
                    Array.Copy(datab, 26, temp, 0, datab.Length - 26);
                result = temp;

                // The first packet came with the reply, so only packets 2 to packetNo are read,
                // each drained until a read returns an empty string.
                for (int i = 1; i < packetNo; i++)
                {
                    byte[] extra;
                    string rrr = this._connection.GetResult(out extra, false, 5, 100);
                    while (!String.IsNullOrEmpty(rrr))
                    {
                        Array.Resize(ref temp, temp.Length + extra.Length);
                        Array.Copy(extra, 0, temp, temp.Length - extra.Length, extra.Length);
                        rrr = this._connection.GetResult(out extra, false, 5, 100);
                    }
                }
                // Array.Resize replaces temp with a new array, so result is assigned again to
                // refer to the grown buffer with the appended chunks.
                result = temp;
            }
            return SR_RLOG_DATA1.ConvertToSensorRecord();
        }

        /// <summary>
        /// Deletes Sensor Database
        /// </summary>
        /// <returns>True If Succeeded Else False</returns>
        public bool DeleteDatabase()
        {
            // Opcode 0xF8, the same command DeleteDb sends. This variant reduces the reply to true
            // for Success only.
            int command = 0xF8;
            string cmd = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            var result = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 1, 5, 100, true);
            ZkSensorRecord SREnd = ZkSensorRecord.Parse(result);
            SensorRecord sr = SREnd.ConvertToSensorRecord();
            if (sr.ScanState == ScanState.Success)
                return true;
            return false;
        }

        /// <summary>
        /// Writes Template Database To Sensor
        /// </summary>
        /// <param name="dataBaseFile"></param>
        /// <returns></returns>
        public bool WriteTemplateDb(byte[] dataBaseFile)
        {
            return false;
        }

        /// <summary>
        /// Uploads User DataBase File To Sensor      
        /// </summary>
        /// <returns>True If Succeeded Else False</returns>
        public bool UploadUserStorageFile()
        {
            // Opcode 66 goes out as hex "42" with zero fields. Only the reply state is used; this
            // method sends no file bytes.
            int command = 66;
            string cmd = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            var result = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 1, 5, 100, true);
            ZkSensorRecord SREnd = ZkSensorRecord.Parse(result);
            SensorRecord sr = SREnd.ConvertToSensorRecord();
            if (sr.ScanState == ScanState.Success)
                return true;
            return false;
        }

        /// <summary>
        /// Downloads Template Database Files
        /// </summary>
        /// <returns>Template Database File</returns>
        public ZkSensorRecord DownloadTemplateStorageFile()
        {
            // Opcode 171 goes out as hex "ab". After Success a second record and one raw block are
            // read and the block is stored in that record's ExtraData. An acknowledgement carrying
            // the record's Param and flag 131 is sent and one more read follows. The second record
            // is returned, and null means the first reply was not Success.
            int command = 171;
            int flag;
            string cmd = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            var result = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 1, 5, 100, true);
            ZkSensorRecord SREnd = ZkSensorRecord.Parse(result);
            SensorRecord sr = SREnd.ConvertToSensorRecord();
            if (sr.ScanState == ScanState.Success)
            {


                byte[] extra;
                string rrr = this._connection.GetResult(out extra);
                SREnd = ZkSensorRecord.Parse(rrr);
                rrr = this._connection.GetResult(out extra);
                SREnd.ExtraData = extra;

                // (int)SREnd.Param passes through FormatID, so a Param above 0xFFFF makes it
                // throw.
                cmd = Convert.ToString(command, 16) + FormatID((int)SREnd.Param) + FormatID(0) + FormatFlag(131);
                result = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 1, 5, 100, true);
                ZkSensorRecord SREnd11 = ZkSensorRecord.Parse(result);
                rrr = this._connection.GetResult(out extra);

                return SREnd;
            }
            return null;
        }

        /// <summary>
        /// Downloads User StorageFile
        /// </summary>
        /// <returns>True If Succeeded Else False</returns>
        public bool DownloadUserStorageFile()
        {
            // Opcode 67 goes out as hex "43". Success is judged from the first reply alone, and no
            // data is read.
            int command = 67;
            string cmd = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            var result = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 1, 5, 100, true);
            ZkSensorRecord SREnd = ZkSensorRecord.Parse(result);
            SensorRecord sr = SREnd.ConvertToSensorRecord();
            if (sr.ScanState == ScanState.Success)
                return true;
            return false;
        }

        /// <summary>
        /// Delete Template Database by command.
        /// </summary>
        /// <returns>SensorRecord</returns>
        public SensorRecord DeleteDb()
        {
            // Same opcode as DeleteDatabase, but the converted record is returned instead of a
            // bool.
            int command = 0xF8;
            string cmd = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            var result = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 1, 5, 100, true);
            return ZkSensorRecord.Parse(result).ConvertToSensorRecord();
        }

        #region Private Commands

        /// <summary>
        /// Retrieves The Scanned Image
        /// </summary>
        /// <param name="maxPacketSize">Maximum Packet Size</param>
        /// <param name="progressBar">System.Windows.Forms.ProgressBar</param>
        /// <returns>Scanned Image</returns>
        private byte[] ScanImageEx(int maxPacketSize, ProgressBar progressBar)
        {
            int exModePacketSize;
            // Opcode 0x83 through the image transfer with retry count 1. A zero Param in the first
            // reply yields null.
            var result = this.SendCommandAndGetResultExtendedScanImage(0x83, maxPacketSize, 0, progressBar, false, out exModePacketSize, 1);
            return result;
        }

        /// <summary>
        /// Disconnects from the sensor.
        /// </summary>
        public override void Disconnect()
        {
            try
            {
                // Opcode 0xCC is sent before closing. Any exception from sending or parsing is
                // swallowed, and the finally block closes the connection whatever happened.
                int command = 0xCC;
                string cmd = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
                var result = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 1, 5, 100, true);
                ZkSensorRecord SREnd = ZkSensorRecord.Parse(result);
                SensorRecord sr = SREnd.ConvertToSensorRecord();
            }
            catch (Exception)
            {
            }
            finally
            {
                this._connection.Disconnect();
            }
        }

        /// <summary>
        /// Sends the command and gets the result in Extra Mode.
        /// </summary>
        /// <param name="command">Command.</param>
        /// <param name="maxPacketSize">Max Packet Size.</param>
        /// <param name="flag">Another Flag.</param>
        /// <param name="CalculateDataSizeInExMode">Should Data Size Be Calculated On Protocol Or Not.</param>
        /// <returns>Result bytes.</returns>
        private byte[] SendCommandAndGetResultExtended(byte command, int maxPacketSize, int flag, ProgressBar progressBar, bool CalculateDataSizeInExMode, out int ExModePacketSize, int retryCount = 0)
        {
            // Runs a packet download. The first reply's Param sizes the buffer and a second record
            // gives the packet count. For each packet a record is read, then a read whose result
            // is discarded, then the payload. The payload's last four bytes are a checksum
            // compared with the byte sum of the rest: a match is acknowledged with "83", while a
            // mismatch, an empty payload or a cancel gives "82". A retryCount of 0 means
            // RetryCount.
            if (retryCount == 0)
                retryCount = this.RetryCount;

            // FormatID(512) gives "00020000", so the packet size travels as a 16-bit pair.
            string cmd = Convert.ToString(command, 16) + FormatID(maxPacketSize) + FormatID(0) + FormatFlag(0);
            int retryNumber = 0;
            bool isFirstTime = true;
            // The cancel flag is cleared at the start, so a cancel left over from an earlier
            // transfer does not stop this one. It is checked again after every packet.
            this._operationCanceled = false;
            ExModePacketSize = 0;
            while (true)
            {
                try
                {
                    // The first reply uses a count argument of 50 and a delay of 250.
                    var result = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 1, 50, 250, true);
                    ZkSensorRecord SREnd = ZkSensorRecord.Parse(result);
                    if (SREnd.ScanStateZk == ScanStateZk.Success)
                    {
                        if (SREnd.Param == 0)
                            return null;

                        if (progressBar != null)
                        {
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        }

                        // data is sized from the first reply's Param, so the payloads together
                        // must not exceed it or Array.Copy throws.
                        byte[] data = new byte[SREnd.Param];
                        int totalReadBytes = 0;
                        int dataCount = 0;

                        try
                        {
                            byte[] extra;
                            byte[] extraSub = new byte[0];

                            result = this._connection.GetResult(out extra, true, 50, 100);
                            SREnd = ZkSensorRecord.Parse(result);
                            int totalPackage = Convert.ToInt32(SREnd.Param);
                            if (isFirstTime && progressBar != null)
                            {
                                progressBar.Maximum = totalPackage;
                                isFirstTime = false;
                            }

                            string answer = "83";
                            uint checksum2 = 1;
                            uint checksum = 2;
                            while (true)
                            {
                                result = this._connection.GetResult(out extra, true, 20, 100);
                                if (SREnd != null && extra.Length > 0)
                                    SREnd = ZkSensorRecord.Parse(result);
                                // A 50 ms pause comes before the second read, whose result is not
                                // kept.
                                System.Threading.Thread.Sleep(50);
                                this._connection.GetResult(out extra, true, 10, 100);
                                result = this._connection.GetResult(out extra, false, 50, 100);
                                if (extra.Length > 0)
                                {
                                    // extraSub receives the payload without its four trailing
                                    // checksum bytes.
                                    Array.Resize(ref extraSub, extraSub.Length + extra.Length - 4);
                                    Array.Copy(extra, 0, extraSub, extraSub.Length - (extra.Length - 4), extra.Length - 4);
                                    checksum2 = 1;
                                    checksum = 2;
                                    byte[] checksomeBytes = new byte[4];
                                    Array.Copy(extra, extra.Length - 4, checksomeBytes, 0, 4);
                                    if (checksomeBytes.Length == 4)
                                    {
                                        // The checksum bytes are combined low byte first. Payload
                                        // 01 02 03 with trailer 06 00 00 00 matches because 1 + 2
                                        // + 3 = 6.
                                        checksum2 = (uint)(checksomeBytes[0] | checksomeBytes[1] << 8 | checksomeBytes[2] << 16 | checksomeBytes[3] << 24);
                                        checksum = 0;
                                        for (int i = 0; i < extraSub.Length; i++)
                                            checksum += extraSub[i];
                                    }

                                    // dataCount counts the packets received and drives the
                                    // progress bar, whose Maximum was set to the packet count.
                                    dataCount++;
                                    if (progressBar != null)
                                        progressBar.Value = dataCount;
                                    if (checksum2 != checksum || this._operationCanceled)
                                        answer = "82";
                                    else
                                        answer = "83";
                                }
                                else
                                    answer = "82";

                                if (this._operationCanceled)
                                    throw new OperationCanceledException();

                                // All of extraSub, already without its checksum, is copied, and
                                // totalReadBytes advances by the same length.
                                Array.Copy(extraSub, 0, data, totalReadBytes, extraSub.Length);
                                totalReadBytes += extraSub.Length;
                                extraSub = new byte[0];
                                // After the last packet a closing command with zero fields and
                                // flag "61" is written and the loop ends. Before that, an "82"
                                // answer aborts with InvalidRecordException; otherwise the packet
                                // number is acknowledged with "83".
                                if (dataCount == totalPackage)
                                {
                                    cmd = Convert.ToString(command, 16) + FormatID(0).Substring(0, 4) + FormatID(0).Substring(0, 4) + FormatID(0) + "61";
                                    this._connection.SendCommand(cmd, true, true, true);
                                    break;
                                }
                                else
                                {
                                    if (answer == "82")
                                        throw new InvalidRecordException(string.Empty);
                                    // The acknowledgement fields are the total packet count and
                                    // the 1-based number of the packet just received, both as
                                    // 16-bit pairs.
                                    cmd = Convert.ToString(command, 16) + FormatID(totalPackage).Substring(0, 4) + FormatID(dataCount).Substring(0, 4) + FormatID(0) + answer;
                                    this._connection.SendCommand(cmd, true, true, true);
                                }
                            }
                        }
                        catch (InvalidRecordException)
                        {
                            throw;
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception)
                        {
                            retryNumber++;
                            if (retryNumber >= retryCount)
                                throw new InvalidDataInRecordException(string.Empty);
                        }

                        return data;
                    }

                    return null;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    // An InvalidRecordException rethrown from the inner block also lands here. A
                    // bad packet therefore restarts the whole exchange from the first command
                    // after the input buffer is cleared, until retryNumber reaches retryCount;
                    // then InvalidDataInRecordException is thrown.
                    retryNumber++;
                    if (retryNumber < retryCount)
                        this._connection.ClearInputBuffer();
                    else
                        throw new InvalidDataInRecordException(string.Empty);
                }
            }
        }

        /// <summary>
        /// Sends the command and gets the result in Extra Mode.
        /// </summary>
        /// <param name="command">Command.</param>
        /// <param name="maxPacketSize">Max Packet Size.</param>
        /// <param name="flag">Another Flag.</param>
        /// <param name="CalculateDataSizeInExMode">Should Data Size Be Calculated On Protocol Or Not.</param>
        /// <returns>Result bytes.</returns>
        private byte[] SendCommandAndGetResultExtendedGetTemplate(byte command, int userId, int fingerIndex, int maxPacketSize, int flag, ProgressBar progressBar, bool CalculateDataSizeInExMode, out int ExModePacketSize, int retryCount = 0)
        {
            maxPacketSize = 0x800;
            if (retryCount == 0)
                retryCount = this.RetryCount;

            // The request carries the user ID and finger index as 16-bit pairs and flag 1, like
            // GetTemplateEx(long, int, out byte[]).
            string cmd = Convert.ToString(command, 16) + FormatID(userId).Substring(0, 4) + FormatID(fingerIndex).Substring(0, 4) + FormatID(0) + FormatFlag(1);
            int retryNumber = 0;
            bool isFirstTime = true;
            this._operationCanceled = false;
            ExModePacketSize = 0;
            byte[] data = new byte[0];
            while (true)
            {
                try
                {
                    var result = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 1, 50, 100, true);
                    ZkSensorRecord SREnd = ZkSensorRecord.Parse(result);
                    if (SREnd.ScanStateZk == ScanStateZk.Success)
                    {


                        if (progressBar != null)
                        {
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        }

                        int dataCount = 0;
                        int cureentPackage = 0;

                        try
                        {
                            byte[] extra;
                            byte[] extraSub = new byte[0];

                            result = this._connection.GetResult(out extra, true, 50, 100);
                            SREnd = ZkSensorRecord.Parse(result);
                            if (isFirstTime && progressBar != null)
                            {
                                progressBar.Maximum = Convert.ToInt32(SREnd.Param);
                                isFirstTime = false;
                            }



                            // With CalculateDataSizeInExMode, Size packs a packet size in its low
                            // 16 bits and a packet count above them: 0x00040200 gives 4 packets of
                            // 512 bytes, 2048 bytes in all. Otherwise the buffer is Size minus 4,
                            // so a Size of 1668 gives 1664, the TemplateSize.
                            if (CalculateDataSizeInExMode)
                            {
                                ExModePacketSize = (int)SREnd.Size & 0xFFFF;
                                data = new byte[(SREnd.Size >> 16) * ExModePacketSize];
                            }
                            else
                            {
                                data = new byte[SREnd.Size - 4];
                            }

                            int packetNo = Convert.ToInt32(SREnd.Param);
                            int datasize = Convert.ToInt32(SREnd.Size);
                            string answer = "83";
                            uint checksum2 = 1;
                            uint checksum = 2;
                            // The loop runs packetNo times. Each pass reads one payload, copies it
                            // without its last four bytes at the running offset, then acknowledges
                            // that packet number and reads the module's reply before the next
                            // payload.
                            while (true)
                            {
                                cureentPackage++;
                                if (cureentPackage > packetNo)
                                {
                                    break;
                                }
                                result = this._connection.GetResult(out extra, false, 50, 100);
                                if (extra.Length > 0)
                                {
                                    Array.Resize(ref extraSub, extra.Length);
                                    Array.Copy(extra, 0, extraSub, 0, extra.Length);
                                }

                                if (answer == "82")
                                    throw new InvalidRecordException(string.Empty);

                                // dataCount advances by the payload length without the four
                                // trailing bytes, so the next packet starts right after the
                                // previous payload.
                                Array.Copy(extraSub, 0, data, dataCount, extraSub.Length - 4);

                                dataCount += extraSub.Length - 4;
                                extraSub = new byte[0];
                                if (progressBar != null)
                                    progressBar.Value = cureentPackage;

                                cmd = Convert.ToString(command, 16) + FormatID(packetNo).Substring(0, 4) + FormatID(cureentPackage).Substring(0, 4) + FormatID(0) + answer;
                                result = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 1, 10, 100, true);
                            }


                        }
                        catch (InvalidRecordException)
                        {
                            throw;
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception)
                        {
                            retryNumber++;
                            if (retryNumber >= retryCount)
                                throw new InvalidDataInRecordException(string.Empty);
                        }

                        return data;
                    }
                    else
                        throw new InvalidDataInRecordException("");

                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    // A first reply that is not Success throws inside the try and is counted here
                    // as a failed attempt, the same as a connection error.
                    retryNumber++;
                    if (retryNumber < retryCount)
                        this._connection.ClearInputBuffer();
                    else
                        throw new InvalidDataInRecordException(string.Empty);

                    continue;
                }
            }

        }

        /// <summary>
        /// Sends the command and gets the result in Extra Mode.
        /// </summary>
        /// <param name="command">Command.</param>
        /// <param name="maxPacketSize">Max Packet Size.</param>
        /// <param name="flag">Another Flag.</param>
        /// <param name="CalculateDataSizeInExMode">Should Data Size Be Calculated On Protocol Or Not.</param>
        /// <returns>Result bytes.</returns>
        private byte[] SendCommandAndGetResultExtendedScanImage(byte command, int maxPacketSize, int flag, ProgressBar progressBar, bool CalculateDataSizeInExMode, out int ExModePacketSize, int retryCount = 0)
        {
            maxPacketSize = 0x800;
            if (retryCount == 0)
                retryCount = this.RetryCount;

            // maxPacketSize has just been set to 0x800, so the size field is FormatID(0x800) =
            // "00080000".
            string cmd = Convert.ToString(command, 16) + FormatID(maxPacketSize) + FormatID(0) + FormatFlag(0);
            int retryNumber = 0;
            bool isFirstTime = true;
            this._operationCanceled = false;
            ExModePacketSize = 0;
            while (true)
            {
                try
                {
                    var result = this._connection.SendCommandAndGetResult(cmd, true, 0, null, 1, 50, 100, true);
                    ZkSensorRecord SREnd = ZkSensorRecord.Parse(result);
                    if (SREnd.ScanStateZk == ScanStateZk.Success)
                    {

                        if (SREnd.Param == 0)
                            return null;

                        if (progressBar != null)
                        {
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        }

                        // data starts empty and grows with every payload, so unlike
                        // SendCommandAndGetResultExtended the total is not bounded by the first
                        // reply's Param.
                        byte[] data = new byte[0];
                        int totalReadBytes = 0;
                        int dataCount = 0;
                        try
                        {
                            byte[] extra;
                            byte[] extraSub = new byte[0];

                            result = this._connection.GetResult(out extra, true, 50, 100);
                            SREnd = ZkSensorRecord.Parse(result);
                            int totalPackage = Convert.ToInt32(SREnd.Param);
                            if (isFirstTime && progressBar != null)
                            {
                                progressBar.Maximum = totalPackage;
                                isFirstTime = false;
                            }
                            while (true)
                            {
                                // Each packet is read as in SendCommandAndGetResultExtended: a
                                // record, a read whose result is discarded, then the payload. Here
                                // there is no 50 ms pause, and the first two reads use a count
                                // argument of 5.
                                result = this._connection.GetResult(out extra, true, 5, 100);
                                if (SREnd != null && extra.Length > 0)
                                    SREnd = ZkSensorRecord.Parse(result);
                                this._connection.GetResult(out extra, true, 5, 100);
                                result = this._connection.GetResult(out extra, false, 50, 100);
                                string answer;
                                if (extra.Length > 0)
                                {
                                    Array.Resize(ref extraSub, extraSub.Length + extra.Length - 4);

                                    Array.Copy(extra, 0, extraSub, extraSub.Length - (extra.Length - 4), extra.Length - 4);
                                    uint checksum2 = 1;
                                    uint checksum = 2;
                                    byte[] checksomeBytes = new byte[4];
                                    Array.Copy(extra, extra.Length - 4, checksomeBytes, 0, 4);
                                    if (checksomeBytes.Length == 4)
                                    {
                                        checksum2 = (uint)(checksomeBytes[0] | checksomeBytes[1] << 8 | checksomeBytes[2] << 16 | checksomeBytes[3] << 24);
                                        checksum = 0;
                                        for (int i = 0; i < extraSub.Length; i++)
                                            checksum += extraSub[i];
                                    }

                                    dataCount++;
                                    if (progressBar != null)
                                        progressBar.Value = dataCount;
                                    if (checksum2 != checksum || this._operationCanceled)
                                        answer = "82";
                                    else
                                        answer = "83";
                                }
                                else
                                    answer = "82";

                                if (this._operationCanceled)
                                    throw new OperationCanceledException();

                                // The array grows by the payload length before the copy at
                                // totalReadBytes. Both advance by extraSub.Length, so the copy
                                // lands exactly in the new tail.
                                Array.Resize(ref data, data.Length + extraSub.Length);

                                Array.Copy(extraSub, 0, data, totalReadBytes, extraSub.Length);
                                totalReadBytes += extraSub.Length;
                                extraSub = new byte[0];
                                if (dataCount == totalPackage)
                                {
                                    cmd = Convert.ToString(command, 16) + FormatID(0).Substring(0, 4) + FormatID(0).Substring(0, 4) + FormatID(0) + "61";
                                    this._connection.SendCommand(cmd, true, true, true);
                                    break;
                                }
                                else
                                {
                                    if (answer == "82")
                                        throw new InvalidRecordException(string.Empty);
                                    cmd = Convert.ToString(command, 16) + FormatID(totalPackage).Substring(0, 4) + FormatID(dataCount).Substring(0, 4) + FormatID(0) + answer;
                                    this._connection.SendCommand(cmd, true, true, true);
                                }
                            }
                        }
                        catch (InvalidRecordException)
                        {
                            throw;
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception)
                        {
                            retryNumber++;
                            if (retryNumber >= retryCount)
                                throw new InvalidDataInRecordException(string.Empty);
                        }

                        return data;
                    }
                    return null;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    // Follows the same restart-on-failure rule as the general extended transfer.
                    // ScanImageEx passes a retry count of 1, so the first failure throws
                    // InvalidDataInRecordException.
                    retryNumber++;
                    if (retryNumber < retryCount)
                        this._connection.ClearInputBuffer();
                    else
                        throw new InvalidDataInRecordException(string.Empty);

                    continue;
                }
            }

        }

        /// <summary>
        /// Clears the RS232 buffer.
        /// </summary>
        public void ClearBuffer()
        {
            // Passes false to ClearInputBuffer, while the retry paths above call it without an
            // argument.
            this._connection.ClearInputBuffer(false);
        }
        #endregion Private Commands

        /// <summary>
        /// Calculates a check sum of the user template.
        /// </summary>
        /// <param name="inputArray">Array</param>
        /// <returns>Array with checksum</returns>
        private byte[] CalculateCheckSumAndAttachToArray(byte[] inputArray)
        {
            // Sums the bytes into an int and appends its four bytes from BitConverter, low byte
            // first on little-endian machines: {1, 2, 3} becomes {1, 2, 3, 6, 0, 0, 0}.
            // Array.Resize allocates a new array, so the caller's array is unchanged and the
            // returned one has to be used. Each byte adds at most 255, so the sum stays within int
            // for arrays below about 8 million bytes.
            int checkSum = 0;
            for (int i = 0; i < inputArray.Length; i++)
                checkSum += inputArray[i];

            byte[] checkSumBytes = BitConverter.GetBytes(checkSum);
            Array.Resize(ref inputArray, inputArray.Length + 4);
            Array.Copy(checkSumBytes, 0, inputArray, inputArray.Length - 4, 4);
            return inputArray;
        }

        #endregion Overriden methods

        #endregion public methods
    }
}
