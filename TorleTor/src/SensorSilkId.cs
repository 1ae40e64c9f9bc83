/*
 * Drives a fingerprint module over a Connection. A typical operation builds a hex command string
 * from a command code, two ID fields packed by FormatID or FormatSize, and a flag. It sends the
 * string, parses the 13-byte reply with ZkSensorRecord and converts the result to a SensorRecord.
 * Module settings go through ReadParameter and WriteParameter, and a baud change has to be
 * written, saved to flash and followed by a restart before the local port rate is switched. Bulk
 * downloads of user lists, templates and images run paged exchanges in which each page ends in a
 * 4-byte additive sum and is answered with an acknowledgement code, while uploads of images,
 * templates and firmware append the same kind of sum through CalculateCheckSumAndAttachToArray.
 * The connection's read timeouts and packet size are shared state that several methods change, and
 * the firmware version cached by Prepare selects the field order of one bulk request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.IO.Ports;
using System.ComponentModel;
using TorleTor.Enum;

#pragma warning disable 618

namespace TorleTor
{
    /// <summary>
    ///  Provides the interface to a ZKSoftware fingerprint reader.
    /// </summary>
    public class SensorSilkId : Sensor
    {
        /// <summary>
        /// Length of one reply record in bytes. It is passed as the expected reply size, and
        /// multi-record replies are split at multiples of it: the records sit at offsets 0 and 13,
        /// and the payload starts at 26.
        /// </summary>
        private const int SensorPacketSize = 13;
        /// <summary>
        /// Used for several unrelated things: the trailing byte appended to template and image
        /// payloads, the per-chunk read argument and give-up count in template paging, the growth
        /// step of the enrollment poll delay, and the short millisecond sleeps and extra reply
        /// reads in the firmware upload.
        /// </summary>
        private const int DefaultUserInputTimeout = 10;
        /// <summary>
        /// Segment size for image uploads in EnrollByImage. The extended readers receive it as
        /// maxPacketSize but replace it with their own fixed sizes of 512 or 2048.
        /// </summary>
        private const int ExCommandPacketSize = 128;
        public const int TemplateSize = 1664;

        private bool _useExtendedMode;
        /// <summary>
        /// Firmware version text built by LoadVersion. It is empty when unread or unreadable, which
        /// makes SendCommandAndGetResultExtended call Prepare again, and the value "V947" swaps
        /// that command's two size fields.
        /// </summary>
        private string _firmwareVer;
        /// <summary>
        /// User input timeout in seconds. SetUserInputTimeout keeps it in step with the module
        /// after a successful write, and GetUserInputTimeout turns it into milliseconds.
        /// </summary>
        private int _userInputTimeout = 30;

        /// <summary>
        /// Initialize a new instance of <see cref="SensorSilkId"/> class.
        /// </summary>
        /// <param name="connection">A connection to communicate between.</param>
        /// <param name="protocolType">Sets whether new packet protocol is used or not.</param>
        public SensorSilkId(SerialConnection connection, ProtocolType protocolType)
        {
            // The given serial connection is used as is, so its baud rate and timeouts stay as the
            // caller set them.
            _connection = connection;
            // Owner links the connection back to this sensor before any command is sent.
            _connection.Owner = this;

            SetProtocol(protocolType, 1);
        }

        /// <summary>
        /// Initialize a new instance of <see cref="SensorSilkId"/> class.
        /// </summary>
        /// <param name="connection">A connection to communicate between.</param>
        /// <param name="protocolType">Sets whether new packet protocol is used or not.</param>
        public SensorSilkId(Connection connection, ProtocolType protocolType)
        {
            // The factory builds a fresh connection from the passed description, and the timeouts
            // below are then copied explicitly from the argument.
            _connection = ConnectionFactory.CreateConnection(connection);
            // Serial links start at BaudRate.Baud57600, which is also the first rate FindBaudRate
            // tries.
            if (_connection is SerialConnection) _connection.BaudRate = (int)BaudRate.Baud57600;
            _connection.Owner = this;
            _connection.ReadTimeout = connection.ReadTimeout;
            // Incomplete-read timeouts of 100 or less are replaced by 1, so 50 becomes 1 while 250
            // is kept.
            _connection.ReadInCompleteTimeOut = connection.ReadInCompleteTimeOut > 100 ? connection.ReadInCompleteTimeOut : 1;
            SetProtocol(protocolType, 1);
        }

        /// <summary>
        /// Connects to sensor.
        /// </summary>
        public override void Connect()
        {
            // A failure to open the link propagates to the caller; only the Prepare step after it
            // is shielded.
            _connection.Connect();
            // Version and sensor-type reads are best effort, so a module that does not answer them
            // still counts as connected. Later bulk reads call Prepare again while the version is
            // still empty.
            try
            {
                Prepare();
            }
            catch
            {
            }
        }

        public List<long> GetUserIDs()
        {
            return null;
        }

        /// <summary>
        /// Wraps the one template read by GetTemplateEx(int, int) in a single-element list. That
        /// element is null when the module reports Not_Found for the finger, and other read
        /// failures throw from the paged reader.
        /// </summary>
        private List<byte[]> GetTemplates(int id, int fingerIndex)
        {
            // For a user with given ID, returns corresponding template

            byte[] index1Template = GetTemplateEx(id, fingerIndex);
            return new List<byte[]>() { index1Template };
        }

        private byte[] GetImage(ProgressBar progressBar)
        {
            return null;
        }

        /// <summary>
        /// Gets the image.
        /// </summary>
        /// <returns>Image of scanned fingerprint.</returns>
        public byte[] GetImage()
        {
            return GetImage((ProgressBar)null);
        }

        /// <summary>
        /// Reads the string two hex digits at a time into bytes and keeps the string's order, so
        /// "0a0b" gives 0x0A, 0x0B. An odd trailing digit is ignored because the array has Length /
        /// 2 slots and the loop stops before a lone last character.
        /// </summary>
        private byte[] ConvertLittleEndianToDecimalByteArray(string value)
        {
            var byteArray = new byte[(value.Length) / 2];
            var arrayIndex = 0;
            for (var i = 0; i < value.Length - 1; i += 2)
            {
                byteArray[arrayIndex] = Convert.ToByte(value.Substring(i, 2), 16);
                arrayIndex++;
            }

            return byteArray;
        }

        /// <summary>
        /// Convert to image data 
        /// </summary>
        /// <param name="bitmap"></param>
        /// <param name="imageFormat"></param>
        /// <returns></returns>
        private byte[] ConvertToImageData(Bitmap bitmap, ImageFormat imageFormat)
        {
            // Builds the payload sent by EnrollByImage in three parts. A 28-byte header holds
            // seven 4-byte fields: width, height, zero, zero, format code, pixel count and zero.
            // The packed pixels follow from offset 28, then a final byte of 10. Buffer sizes
            // follow from that layout: Gray needs 28 + pixelCount + 1 = pixelCount + 29 bytes, and
            // Gray4Bit needs half the pixel bytes because it packs two pixels per byte.
            int pixelCount = bitmap.Width * bitmap.Height;
            int headerLength = 4 * 7;
            byte[] imageData;
            switch (imageFormat)
            {
                case ImageFormat.Binary:
                    // Binary packs eight pixels per byte. Its buffer is one byte larger than 28 +
                    // pixelCount / 8 + 1, so the byte just after the pixel data stays zero.
                    imageData = new byte[pixelCount / 8 + 30];
                    break;
                case ImageFormat.Gray:
                    imageData = new byte[pixelCount + 29];
                    break;
                case ImageFormat.Gray4Bit:
                    imageData = new byte[pixelCount / 2 + 29];
                    break;
                // Other formats get a Gray-sized buffer, but no pixel loop below handles them.
                // Their pixel bytes stay zero and only the header and trailing byte are set.
                default:
                    imageData = new byte[pixelCount + 29];
                    break;
            }
            var fieldBytes = new byte[4];
            // Each header field comes from the inherited Format helper as hex text, is converted
            // to bytes, and is copied as exactly 4 bytes into its slot. Format must therefore
            // yield at least eight hex digits, or the 4-byte copy throws.
            var field = Format(bitmap.Width);
            fieldBytes = ConvertLittleEndianToDecimalByteArray(field);
            Array.Copy(fieldBytes, 0, imageData, 0, 4);
            field = Format(bitmap.Height);
            fieldBytes = ConvertLittleEndianToDecimalByteArray(field);
            Array.Copy(fieldBytes, 0, imageData, 4, 4);
            field = Format(0);
            fieldBytes = ConvertLittleEndianToDecimalByteArray(field);
            Array.Copy(fieldBytes, 0, imageData, 8, 4);
            field = Format(0);
            fieldBytes = ConvertLittleEndianToDecimalByteArray(field);
            Array.Copy(fieldBytes, 0, imageData, 12, 4);
            // The format field carries the enum value less 48.
            field = Format((int)imageFormat - 48);
            fieldBytes = ConvertLittleEndianToDecimalByteArray(field);
            Array.Copy(fieldBytes, 0, imageData, 16, 4);
            field = Format(pixelCount);
            fieldBytes = ConvertLittleEndianToDecimalByteArray(field);
            Array.Copy(fieldBytes, 0, imageData, 20, 4);
            field = Format(0);
            fieldBytes = ConvertLittleEndianToDecimalByteArray(field);
            Array.Copy(fieldBytes, 0, imageData, 24, 4);
            // Pixel data starts right after the seven 4-byte header fields.
            var index = headerLength;

            switch (imageFormat)
            {
                case ImageFormat.Binary:
                    // Rows are written top to bottom, and pixels left to right within each row, in
                    // all three packings.
                    for (int j = 0; j < bitmap.Height; j++)
                    {
                        // Each step takes eight neighbouring pixels, so the width is expected to
                        // be a multiple of 8. Otherwise GetPixel is asked for a column past the
                        // right edge and throws ArgumentOutOfRangeException.
                        for (int i = 0; i < bitmap.Width; i += 8)
                        {
                            var pixel = (byte)0;
                            for (int k = 0; k < 8; k++)
                            {
                                // Shifting first puts the leftmost pixel in the highest bit. Only
                                // exact opaque black sets a bit, and every other colour gives 0.
                                // For example, black, white, then six blacks packs to 1011 1111 =
                                // 0xBF.
                                pixel <<= 1;
                                if (bitmap.GetPixel(i + k, j).ToArgb() == Color.Black.ToArgb())
                                    pixel |= 1;
                            }
                            imageData[index] = pixel;
                            index++;
                        }
                    }
                    break;
                case ImageFormat.Gray:
                    for (int j = 0; j < bitmap.Height; j++)
                    {
                        for (int i = 0; i < bitmap.Width; i++)
                        {
                            // The blue channel stands in for the gray level, which matches true
                            // gray bitmaps where R, G and B are equal.
                            imageData[index] = bitmap.GetPixel(i, j).B;
                            index++;
                        }
                    }
                    break;
                case ImageFormat.Gray4Bit:
                    for (int j = 0; j < bitmap.Height; j++)
                    {
                        int i = 0;
                        // Two pixels share one byte, so Width / 2 pairs are written per row and an
                        // odd width leaves the last column out.
                        for (int k = 0; k < bitmap.Width / 2; k++)
                        {
                            // The left pixel's top four bits go into the high nibble and the right
                            // pixel's into the low nibble. For blue values 0xA7 and 0x3C the byte
                            // is 0xA0 | 0x03 = 0xA3.
                            var pixel = (byte)(bitmap.GetPixel(i, j).B & 0xF0);
                            pixel |= (byte)((bitmap.GetPixel(i + 1, j).B & 0xF0) >> 4);
                            imageData[index] = pixel;
                            i += 2;
                            index++;
                        }
                    }
                    break;
            }

            // The last byte is set to 10, the same trailing value VerifybyTemplate appends to a
            // template before sending it.
            imageData[imageData.Length - 1] = DefaultUserInputTimeout;
            return imageData;
        }

        #region Format methods 

        /// <summary>
        /// Writes "0", the decimal digits, then "00", so 5 gives "0500" and 12 gives "01200".
        /// </summary>
        private string FormatIndex(int input)
        {
            var strFormattedTemplateID = string.Empty;
            strFormattedTemplateID = "0";
            strFormattedTemplateID += input.ToString();
            strFormattedTemplateID += "00";
            return strFormattedTemplateID;
        }

        /// <summary>
        /// Formats the unique id into standard string which sensor accepts.
        /// </summary>
        /// <param name="input">The unique id.</param>
        /// <returns>Formatted id.</returns>
        protected override string FormatID(int input)
        {
            // Produces eight hex characters: the low 16 bits in little-endian byte order, followed
            // by zero padding. For example, 4 gives "04000000", 0x1A3 gives "a3010000" and 0x1234
            // gives "34120000". Values above 0xFFFF throw ArgumentException. Negative values pass
            // the check and come back as their eight-digit two's-complement hex, so -1 gives
            // "ffffffff".
            var strFormattedTemplateID = string.Empty;
            strFormattedTemplateID = input.ToString();
            string hexNo = Convert.ToString(input, 16);
            long maxno = int.Parse("FFFF", System.Globalization.NumberStyles.HexNumber);
            long hexnumber = int.Parse(hexNo, System.Globalization.NumberStyles.HexNumber);
            if (hexnumber > maxno)
                throw new ArgumentException("Template Id Is Greater Than FFFF");
            //"D4" -- A hex num
            //"00" needs to be added after each char - ex 4 goes to "04 00"

            if (hexNo.Length == 1)
            {
                // One digit is left-padded to a full byte and followed by a zero high byte, so "4"
                // becomes "0400".
                hexNo = "0" + hexNo + "00";
            }
            else if (hexNo.Length == 2)
            {
                hexNo = hexNo + "00";
            }
            else if (hexNo.Length == 3)
            {
                string temp = hexNo;
                // With three digits, the last two form the low byte and the first one, padded,
                // forms the high byte, so "1a3" becomes "a3" + "01".
                hexNo = temp.Substring(1, 2) + "0" + temp.Substring(0, 1);
            }
            else if (hexNo.Length == 4)
            {
                string temp = hexNo;
                // With four digits the two bytes swap places, so "1234" becomes "3412".
                hexNo = temp.Substring(2, 2) + temp.Substring(0, 2);
            }

            // The result is right-padded with zeros to eight characters. Callers can then take
            // Substring(0, 4) for the two-byte little-endian form or Substring(0, 2) for the low
            // byte alone.
            if (hexNo.Length < 8)
            {
                for (int i = hexNo.Length, j = 0; j < 8 - i; j++)
                {
                    hexNo = hexNo + "0";
                }
            }
            // MakeLittleEndian is inherited. Its result lands in a local, and the value returned
            // is the hexNo built above.
            strFormattedTemplateID = MakeLittleEndian(hexNo);
            return hexNo;
        }

        /// <summary>
        /// Formats the unique id into standard string which sensor accepts.
        /// </summary>
        /// <param name="input">The unique id.</param>
        /// <returns>Formatted id.</returns>
        protected string FormatSize(int input)
        {
            // Works like FormatID for one to four hex digits, but also accepts larger values. For
            // example, 0x12345 gives "12345", which has an odd length and so becomes "012345",
            // then is padded to "01234500". Eight-digit values come back unchanged.
            var strFormattedSize = string.Empty;
            strFormattedSize = input.ToString();
            //"D4" -- A hex num
            //"00" needs to be added after each char - ex 4 goes to "04 00"
            string hexNo = Convert.ToString(input, 16);
            long maxno = long.Parse("FFFFFFFF", System.Globalization.NumberStyles.HexNumber);
            long hexnumber = int.Parse(hexNo, System.Globalization.NumberStyles.HexNumber);
            if (hexnumber > maxno)
                throw new ArgumentException("Template Id Is Greater Than FFFF");

            // Unlike FormatID, 5 to 8 hex digits are not byte-swapped: they are filled to whole
            // bytes and padded on the right.
            if (hexNo.Length == 1)
            {
                hexNo = "0" + hexNo + "00";
            }
            else if (hexNo.Length == 2)
            {
                hexNo = hexNo + "00";
            }
            else if (hexNo.Length == 3)
            {
                string temp = hexNo;
                hexNo = temp.Substring(1, 2) + "0" + temp.Substring(0, 1);
            }
            else if (hexNo.Length == 4)
            {
                string temp = hexNo;
                hexNo = temp.Substring(2, 2) + temp.Substring(0, 2);
            }
            else if (hexNo.Length % 2 == 1)
            {
                // Odd lengths of five or seven digits gain a leading zero so the text covers whole
                // bytes before padding.
                hexNo = "0" + hexNo;
            }

            if (hexNo.Length < 8)
            {
                for (int i = hexNo.Length, j = 0; j < 8 - i; j++)
                {
                    hexNo = hexNo + "0";
                }
            }
            strFormattedSize = MakeLittleEndian(hexNo);
            return hexNo;
        }

        #endregion Format methods 


        /// <summary>
        /// Writes one module parameter and, only when the write reports Success, saves all
        /// parameters to flash. The save result is not checked, so true means only that the write
        /// succeeded.
        /// </summary>
        private bool SaveParameter(int id, int value)
        {
            if (WriteParameter(id, value) == ScanStateZk.Success)
            {
                SaveSystemParameters();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the restart command with zero ID fields and flag 0. When checkResult is false it
        /// sends the command and returns true at once without reading anything; SetBaudRate uses
        /// this form and switches the local port rate right after.
        /// </summary>
        private bool ResetModule(bool checkResult)
        {
            // Resets module or restarts sensor
            int command = (int)CommandType.Restart;
            string cmdString = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);

            if (checkResult)
            {
                string receivedText = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);
                ZkSensorRecord record = ZkSensorRecord.Parse(receivedText);
                // Success here is Scan_Success, not the Success state that the other commands
                // check.
                return record.ScanStateZk == ScanStateZk.Scan_Success;
            }

            _connection.SendCommand(cmdString);
            return true;
        }

        /// <summary>
        /// Polls IsBusy until a call returns without throwing. The true or false answer is not
        /// looked at, so success only means the module replied. Each of up to RetryCount rounds
        /// keeps polling every 50 ms until ReadTimeout milliseconds have passed, then starts a new
        /// round with a fresh start time.
        /// </summary>
        private bool WaitForSensorToBeReady()
        {
            bool success = false;
            for (int i = 0; i < _connection.RetryCount; i++)
            {
                var start = Environment.TickCount;
                while (true)
                {
                    try
                    {
                        IsBusy();
                        success = true;
                    }
                    catch (Exception)
                    {
                        // Elapsed time comes from Environment.TickCount. When the counter has
                        // wrapped below the start value, elapsed time is taken as int.MaxValue -
                        // start + current. When both readings are equal, no time is counted.
                        bool TimedOut = false;
                        int current = Environment.TickCount;
                        if (current > start)
                            TimedOut = (current - start) >= _connection.ReadTimeout;
                        else if (current < start)
                            TimedOut = (int.MaxValue - start + current) >= _connection.ReadTimeout;

                        if (TimedOut)
                            break;

                        Thread.Sleep(50);
                        continue;
                    }

                    break;
                }

                if (success)
                    break;
            }

            return success;
        }

        /// <summary>
        /// Converts the stored seconds to milliseconds and adds the connection's read timeout, so
        /// 30 s with a 2000 ms read timeout gives 32000.
        /// </summary>
        private int GetUserInputTimeout()
        {
            return _userInputTimeout * 1000 + _connection.ReadTimeout;
        }

        /// <summary>
        /// Parameter 104 is cast straight to SensorType, and C# enum casts do not check the value,
        /// so unknown codes become undefined enum values rather than errors.
        /// </summary>
        private void LoadSensorType()
        {
            SensorType = (SensorType)ReadParameter(104);
        }

        /// <summary>
        /// Both version fields are cleared first, so if ReadParameter throws they stay empty and a
        /// later bulk read runs Prepare again.
        /// </summary>
        private void LoadVersion()
        {
            _firmwareVer = "";
            SensorVersion = "";
            var param = (int)ModuleParameter.FirmwareVersion;
            var firmwareVer = ReadParameter(param);

            if (firmwareVer > 0)
            {
                // The int's four bytes are read as characters, most significant first. On a
                // little-endian host, 0x41424344 gives the bytes 44 43 42 41, and indices 3, 2, 1,
                // 0 give "ABCD". Zero or negative values leave both fields empty.
                var bFirmWarVer = BitConverter.GetBytes(firmwareVer);
                _firmwareVer = ((char)bFirmWarVer[3]).ToString() + ((char)bFirmWarVer[2]).ToString() + ((char)bFirmWarVer[1]).ToString() + ((char)bFirmWarVer[0]).ToString();
                SensorVersion = _firmwareVer;
            }
        }

        /// <summary>
        /// Cancels every running command.
        /// </summary>
        /// <returns>Returns whether the operation was successful or not.</returns>
        public override SensorRecord CancelCommand()
        {
            // Unlike the other commands, the reply is parsed with SensorRecord.Parse directly
            // instead of going through ZkSensorRecord.
            var command = (int)CommandType.CancelCommand;
            var cmdString = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);

            var receivedText = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);
            return SensorRecord.Parse(receivedText);
        }

        /// <summary>
        /// Deletes fingerprint saved in ABM memory by getting fingerprint.
        /// </summary>
        /// <returns>Returns whether the operation was successful or not.</returns>
        public override SensorRecord DeleteByScan()
        {
            // Delete fingerprint from sensor (To delete fingerprint, user needs to put
            // his finger on sensor.

            var command = (int)CommandType.DeleteByScan;
            // The ID fields are all zero because the module deletes whichever finger is placed on
            // it, so the 13-byte reply can come only after the user acts.
            var cmdString = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);

            var receivedText = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);
            var record = ZkSensorRecord.Parse(receivedText);
            return record.ConvertToSensorRecord();
        }

        /// <summary>
        /// Deletes fingerprint saved in ABM memory by id.
        /// </summary>
        /// <param name="id">The unique id.</param>
        /// <returns>Returns whether the operation was successful or not.</returns>
        public override SensorRecord DeleteByID(int id)
        {
            // Delete fingerprint from sensor ABM memory.
            var command = (int)CommandType.DeleteByID;
            var cmdString = Convert.ToString(command, 16) + FormatID(id) + FormatID(0) + FormatFlag(0);

            // The command is sent without reading, so the reply can be polled with the growing
            // pauses below.
            _connection.SendCommand(cmdString);

            // Empty replies are retried three more times, after 100, 1000 and 2500 ms, which adds
            // 3.6 s of sleeping on top of each read's own timeout. Whatever the last read returned
            // is parsed.
            var receivedText = _connection.GetResult();

            if (string.IsNullOrEmpty(receivedText))
            {
                Thread.Sleep(100);

                receivedText = _connection.GetResult();

                if (string.IsNullOrEmpty(receivedText))
                {
                    Thread.Sleep(1000);
                    receivedText = _connection.GetResult();

                    if (string.IsNullOrEmpty(receivedText))
                    {
                        Thread.Sleep(2500);
                        receivedText = _connection.GetResult();
                    }
                }
            }

            var record = ZkSensorRecord.Parse(receivedText);
            return record.ConvertToSensorRecord();
        }

        /// <summary>
        /// Deletes all templates of an user by id.
        /// </summary>
        /// <param name="userId">The user id.</param>
        /// <returns>Returns whether the operation was successful or not.</returns>
        public SensorRecord DeleteAllUserTemplates(int userId)
        {
            // Delete all the fingerprints corresponing to Id from the device
            var command = (int)CommandType.DelAllUserTemplates;
            var cmdString = Convert.ToString(command, 16) + FormatID(userId) + FormatID(0) + FormatFlag(0);

            var receivedText = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);
            var record = ZkSensorRecord.Parse(receivedText);
            return record.ConvertToSensorRecord();
        }

        /// <summary>
        /// Deletes all fingerprint equals to template with unique ids equal to id, from sensor ABM memory.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="template">The template.</param>
        /// <returns>Returns whether the operation was successful or not.</returns>
        public override SensorRecord DeleteTemplate(int id, byte[] template)
        {
            // The template is first matched against the module. On Success, the reply's Size field
            // is used as the template index passed to DeleteTemplate(int, int). Any other state
            // returns the verify record unchanged and deletes nothing.
            var record = VerifybyTemplate(id, template);
            if (ScanStateExtensions.ToScanStateZk(record.ScanState) == ScanStateZk.Success)
            {
                record = DeleteTemplate(id, record.Size);
                return record;
            }

            return record;
        }

        /// <summary>
        /// Gets the list of user ids.
        /// </summary>
        /// <param name="progressBar">To show progress.</param>
        /// <returns>List of user ids.</returns>
        public override List<SensorUser> GetUserIDList(ProgressBar progressBar)
        {
            // The paged reader returns the raw user-list bytes. The 128 passed here becomes 512
            // inside the reader, and with a retry count of 1 the first failure throws
            // InvalidDataInRecordException.
            var result = SendCommandAndGetResultExtended((int)CommandType.GetUserList,
                ExCommandPacketSize, 0, progressBar, false, out int length, 1);

            // If result is null then return empty list.
            if (result == null) return new List<SensorUser>();

            return SensorUserZk.GetUsersAsSensorUser(result);
        }

        public override SensorRecord ReadAllUsers(out List<SensorUserZk> result)
        {
            // The out list starts empty, so callers get an empty list whenever no user data is
            // parsed, including when null is returned.
            result = new List<SensorUserZk>();

            // The first reply only confirms the command; the page count arrives in a second record
            // read below.
            var receivedText = _connection.SendCommandAndGetResult("A0" + Format(0) + Format(0) + FormatFlag(0));
            var r = ZkSensorRecord.Parse(receivedText);

            if (r.ScanStateZk == ScanStateZk.Success)
            {
                _connection.GetResult(out byte[] resData);
                // The raw bytes are turned into text with code page 1252 so the record parser,
                // which takes text, can read them.
                var record = ZkSensorRecord.Parse(Encoding.GetEncoding(1252).GetString(resData));
                // The user data block is read once, before any page acknowledgement is sent.
                _connection.GetResult(out byte[] data);
                int number = Convert.ToInt32(record.Param);
                // A page count of zero means no users, so null is returned and the out list stays
                // empty.
                if (number == 0)
                {
                    return null;
                }
                // Each page number from 1 to the count is acknowledged with flag "83", carrying
                // the count and the page index. The replies are parsed but do not feed the result.
                for (int i = 1; i <= number; i++)
                {
                    var strSend = "A0" + FormatID(number) + FormatID(i) + "83";
                    receivedText = _connection.SendCommandAndGetResult(strSend);
                    if (receivedText != null) record = ZkSensorRecord.Parse(receivedText);
                }

                // Users come only from the single block read before the acknowledgements.
                result = SensorUserZk.GetUsers(data);
            }

            // The returned state is the first reply's, whatever the later reads brought.
            return r.ConvertToSensorRecord();
        }

        /// <summary>
        /// Gets the list of user ids.
        /// </summary>
        /// <returns>List of user ids.</returns>
        public override List<SensorUser> GetUserIDList()
        {
            return GetUserIDList((ProgressBar)null);
        }

        /// <summary>
        /// Gets user ids, asynchronously.
        /// </summary>
        /// <param name="users">List of user ids.</param>
        /// <returns>Returns whether the operation was successful or not.</returns>
        public override bool GetUserIdListAsync(out List<SensorUser> users)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets all user templates.
        /// </summary>
        /// <param name="id">The user id.</param>
        /// <param name="progressBar">To show progress.</param>
        /// <returns> All templates of an user.</returns>
        public override List<byte[]> GetUserTemplates(int id, ProgressBar progressBar)
        {
            return null;
        }

        /// <summary>
        /// Gets all user templates
        /// </summary>
        /// <param name="id">The user id.</param>
        /// <returns>All templates of an user.</returns>
        public override List<byte[]> GetUserTemplates(int id)
        {
            return GetUserTemplates(id, (ProgressBar)null);
        }

        /// <summary>
        /// Gets enrolled fingerprint template count.
        /// </summary>
        /// <returns>Number of all fingerprint templates which are stored in sensor ABM memory.</returns>
        public override int GetEnrolledFingerprintTemplatesCount()
        {
            return ReadParameter((int)ModuleParameter.EnrolledFPNum);
        }

        /// <summary>
        /// Gets number of available fingerprint templates.
        /// </summary>
        /// <returns>Number of available templates to store in module flash memory.</returns>
        public override int GetAvailableFingerprintTemplatesCount()
        {
            // Takes two round trips: the capacity parameter, minus the enrolled count read right
            // after it.
            return ReadParameter((int)ModuleParameter.FingerPrintMaxNumber) - GetEnrolledFingerprintTemplatesCount();
        }

        /// <summary>
        /// Gets the count of user templates.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <returns>Number of templates for an specified user.</returns>
        public override int GetUserTemplatesCount(int id)
        {
            var user = ReadUser(id, out var dat);
            // ReadUser returns null for an unknown user, which has no templates.
            return user?.SubIds.Count ?? 0;
        }

        /// <summary>
        /// Gets index of fingerprint for checking for a fingerprint.
        /// </summary>
        /// <param name="userId">The id.</param>
        /// <param name="template">The template.</param>
        /// <returns>Returns index of fingerprint for checking for a fingerprint or -1.</returns>
        public override int GetFingerPrintIndex(int userId, byte[] template)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Checks the user's fingerprint, if he/she hasn't scan the finger, the program will show wait message and will use the user template.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="template">The template.</param>
        /// <param name="enrollOption">The enroll option.</param>
        /// <returns>Returns whether the operation was successful or not.</returns>
        public override SensorRecord EnrollByTemplateEx(int id, byte[] template, EnrollOptions enrollOption)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets image of scanned fingerprint.
        /// </summary>
        /// <param name="progressBar">To show progress.</param>
        /// <returns>Image of scanned fingerprint.</returns>
        public override byte[] GetFingerPrintImage(ProgressBar progressBar)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets image of scanned fingerprint.
        /// </summary>
        /// <returns>Image of scanned fingerprint.</returns>
        public override byte[] GetFingerPrintImage()
        {
            return GetFingerPrintImage((ProgressBar)null);
        }

        /// <summary>
        /// Gets format of scanned fingerprint image.
        /// </summary>
        /// <returns>Format of scanned fingerprint image.</returns>
        public override ImageFormat GetImageFormat()
        {
            // The raw parameter is cast to ImageFormat, and out-of-range codes are not checked.
            return (ImageFormat)ReadParameter((int)ModuleParameter.ImageFormat);
        }

        /// <summary>
        /// Sets format of scanned fingerprint image.
        /// </summary>
        /// <param name="format">The image format.</param>
        /// <returns>Returns whether the operation was successful or not.</returns>
        public override bool SetImageFormat(ImageFormat format)
        {
            return WriteParameter((int)ModuleParameter.ImageFormat, (int)format) == ScanStateZk.Success;
        }

        /// <summary>
        /// Sets sensor baudrate.
        /// </summary>
        /// <param name="baudRate">The baudRate.</param>
        /// <returns>Returns whether the operation was successful or not.</returns>
        public override bool SetBaudRate(int baudRate)
        {
            // Requests are rounded down to the nearest of the five BaudRate values. A request
            // between Baud57600 and Baud115200 becomes Baud57600, one at or above Baud115200 is
            // capped there, and anything below Baud19200, including zero or negatives, becomes
            // Baud9600.
            var value = (int)BaudRateParameter.Baud9600;

            if (baudRate >= (int)BaudRate.Baud115200)
            {
                baudRate = (int)BaudRate.Baud115200;
                value = (int)BaudRateParameter.Baud115200;
            }
            else if (baudRate >= (int)BaudRate.Baud57600)
            {
                baudRate = (int)BaudRate.Baud57600;
                value = (int)BaudRateParameter.Baud57600;
            }
            else if (baudRate >= (int)BaudRate.Baud38400)
            {
                baudRate = (int)BaudRate.Baud38400;
                value = (int)BaudRateParameter.Baud38400;
            }
            else if (baudRate >= (int)BaudRate.Baud19200)
            {
                baudRate = (int)BaudRate.Baud19200;
                value = (int)BaudRateParameter.Baud19200;
            }
            else
            {
                value = (int)BaudRateParameter.Baud9600;
                baudRate = (int)BaudRate.Baud9600;
            }

            // The order matters. The rate code is written and saved to flash at the old speed. The
            // restart is then sent without waiting for a reply. Only after that does the local
            // port move to the new rate, before readiness is polled.
            if (SaveParameter((int)ModuleParameter.Baudrate, value))
            {
                ResetModule(false);

                _connection.BaudRate = baudRate;

                // The readiness result is ignored, so true means the parameter write succeeded
                // even if the module never answers at the new rate.
                WaitForSensorToBeReady();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets sensor baudrate.
        /// </summary>
        /// <returns>Sensor baudrate.</returns>
        public int GetBaudRate()
        {
            // Maps the module's rate code back to a BaudRate value; codes outside the five known
            // ones give 0.
            int baudrate = 0;
            switch (ReadParameter((int)ModuleParameter.Baudrate))
            {
                case (int)BaudRateParameter.Baud9600:
                    baudrate = (int)BaudRate.Baud9600;
                    break;
                case (int)BaudRateParameter.Baud19200:
                    baudrate = (int)BaudRate.Baud19200;
                    break;
                case (int)BaudRateParameter.Baud38400:
                    baudrate = (int)BaudRate.Baud38400;
                    break;
                case (int)BaudRateParameter.Baud57600:
                    baudrate = (int)BaudRate.Baud57600;
                    break;
                case (int)BaudRateParameter.Baud115200:
                    baudrate = (int)BaudRate.Baud115200;
                    break;
                default:
                    baudrate = 0;
                    break;
            }
            return baudrate;
        }

        /// <summary>
        /// Resets the configurations setting.
        /// </summary>
        /// <returns>Returns whether the operation was successful or not.</returns>
        public override SensorRecord ResetConfigs()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Finds baud rate.
        /// </summary>
        /// <returns>Sensor baud rate.</returns>
        public override int FindBaudRate()
        {
            // Candidates are tried in this order, starting with Baud57600, which is also the
            // constructor's default.
            int[] baudRates = new int[] {
                (int)BaudRate.Baud57600,
                (int)BaudRate.Baud9600,
                (int)BaudRate.Baud115200,
                (int)BaudRate.Baud38400,
                (int)BaudRate.Baud19200
            };

            int baudRate = 0;
            for (int index = 0; index < baudRates.Length; index++)
            {
                baudRate = baudRates[index];
                // The connection is left at whichever rate answered. If none answers, it stays at
                // Baud19200, the last one tried, and 0 is returned.
                _connection.BaudRate = baudRate;

                // Tries to connect several times
                int count = 0;
                while (true)
                {
                    // Any IsBusy call that returns without throwing counts as found; up to
                    // RetryCount failed tries are allowed for each rate.
                    try
                    {
                        IsBusy();
                        return baudRates[index];
                    }
                    catch
                    {
                        count++;
                        if (count == _connection.RetryCount)
                            break;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Restarts sensor.
        /// </summary>
        public override void Restart()
        {
            // The restart waits for its reply, then readiness is polled and a further 100 ms is
            // given before the next command.
            ResetModule(true);
            WaitForSensorToBeReady();
            Thread.Sleep(100);
        }

        /// <summary>
        /// Sets use input time out.
        /// </summary>
        /// <param name="timeOut">Used for cross matching and specifies timeout for waiting user to press finger on sensor.</param>
        /// <returns>Returns whether the operation was successful or not.</returns>
        public override bool SetUserInputTimeout(int timeOut)
        {
            // Values outside 1 to 20 are rejected without contacting the module.
            if (timeOut >= 1 && timeOut <= 20)
            {
                // The value is sent as the character code of its digit: adding '0' adds 48, so 5
                // is written as 53. The local copy changes only after the module accepts the
                // write.
                if (WriteParameter((int)ModuleParameter.UserInputTimeOut, timeOut + '0') == ScanStateZk.Success)
                {
                    _userInputTimeout = timeOut;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sets ability of sensor to rotate the image.
        /// </summary>
        /// <param name="rotateImage">Ability of sensor to rotate the image.</param>
        /// <returns>Returns whether the operation was successful or not.</returns>
        public override bool SetRotateImageState(bool rotateImage)
        {
            return false;
        }

        #region Verify methods

        /// <summary>
        /// Verifies based on given template.
        /// </summary>
        /// <param name="id">The id</param>
        /// <param name="template">The template.</param>
        /// <returns>Must return more than 50 notifies that scanned finger match the given template, 
        /// otherwise match rate equals to zero and means Fail to match the finger template.</returns>
        /// <seealso cref="Verify()"/>
        /// <seealso cref="Verify(int)"/>
        public override SensorRecord VerifybyTemplate(int id, byte[] template)
        {
            // FormatID throws for IDs above 0xFFFF, before anything is sent.
            string formatedId = FormatID(id);

            // Array.Resize gives the parameter a new, longer array, so the caller's template is
            // not modified. The extra last byte is set to 10.
            Array.Resize(ref template, template.Length + 1);
            template[template.Length - 1] = DefaultUserInputTimeout;

            // The announced length excludes the trailing byte, so a 1664-byte template goes out as
            // 1665 bytes while the header carries 1664. The header and the data are sent
            // separately, then the reply is read.
            string cmdString = "20" + formatedId + Format(template.Length - 1) + "00";
            _connection.SendCommand(cmdString);
            _connection.SendData(template);

            // Gets Result
            var receivedText = _connection.GetResult(out byte[] result);
            var record = ZkSensorRecord.Parse(receivedText);
            return record.ConvertToSensorRecord();
        }

        #endregion Verify methods

        #region Sensor Configurations

        /// <summary>
        /// Sets configurations to rotate captured image in specified direction.
        /// </summary>
        /// <param name="degree">Used to rotate captured image.</param>
        /// <returns>Returns whether the operation was successful or not.</returns>
        public override bool SetRotation(int degree)
        {
            return false;
        }


        /// <summary>
        /// Gets value that determines whether sensor free scan state is enable or not.
        /// </summary>
        /// <returns>Returns whether sensor free scan state is enable or not.</returns>
        public override bool GetFreeScanState()
        {
            // Sensor doesn't have this property.
            return false;
        }

        /// <summary>
        /// Sets value that determines whether sensor free scan state is enable or not.
        /// </summary>
        /// <param name="enable">Determines whether sensor free scan state is enable or not.</param>
        /// <returns>Returns whether the operation was successful or not.</returns>
        public override bool SetFreeScanState(bool enable)
        {
            // Sensor doesn't have this property.
            return false;
        }

        /// <summary>
        /// Gets enroll mode.
        /// </summary>
        /// <returns>Sensor enroll mode.</returns>
        public override SensorEnrollMode GetEnrollMode()
        {
            return (SensorEnrollMode)ReadParameter((int)ModuleParameter.EnrollMode);
        }

        /// <summary>
        /// Scans fingerprint image.
        /// </summary>
        /// <param name="progressBar">To show progress.</param>
        /// <returns>Fingerprint image.</returns>
        public override byte[] ScanImage(ProgressBar progressBar = null)
        {
            // Forwards to the image reader, which replaces the 128 passed here with 2048-byte
            // pages.
            return ScanImageEx(ExCommandPacketSize, progressBar);
        }

        /// <summary>
        /// Sets enroll mode.
        /// </summary>
        /// <param name="enrollMode">The enroll mode</param>
        /// <returns>Returns whether the operation was successful or not.</returns>
        public override bool SetEnrollMode(SensorEnrollMode enrollMode)
        {
            return WriteParameter((int)ModuleParameter.EnrollMode, (int)enrollMode) == ScanStateZk.Success;
        }

        /// <summary>
        /// Gets fast mode.
        /// </summary>
        /// <returns>State of sensor fast mode.</returns>
        public override FastMode GetFastMode()
        {
            return (FastMode)ReadParameter((int)ModuleParameter.FastMode);
        }

        /// <summary>
        /// Sets fast mode.
        /// </summary>
        /// <param name="fastMode">The fast mode.</param>
        /// <returns>Returns whether the operation was successful or not.</returns>
        public override bool SetFastMode(FastMode fastMode)
        {
            return WriteParameter((int)ModuleParameter.FastMode, (int)fastMode) == ScanStateZk.Success;
        }

        /// <summary>
        /// Gets state of module in fingerprint enrollment process.
        /// </summary>
        /// <returns>Returns state of module in fingerprint enrollment process.</returns>
        public override EnrollDisplacementMode GetEnrollDisplacementMode()
        {
            return (EnrollDisplacementMode)ReadParameter((int)ModuleParameter.EnrollDisplacement);
        }

        /// <summary>
        /// Sets state of module in fingerprint enrollment process.
        /// </summary>
        /// <param name="enrollDisplacementMode">State of module in fingerprint enrollment process.</param>
        /// <returns>Returns whether the operation was successful or not.</returns>
        public override bool SetEnrollDisplacementMode(EnrollDisplacementMode enrollDisplacementMode)
        {
            return WriteParameter((int)ModuleParameter.EnrollDisplacement, (int)enrollDisplacementMode) == ScanStateZk.Success;
        }

        /// <summary>
        /// Gets state of delay for free scan mode.
        /// </summary>
        /// <returns>Returns state of delay for free scan mode.</returns>
        public override FreeScanDelayMode GetFreeScanDelayMode()
        {
            return (FreeScanDelayMode)ReadParameter((int)ModuleParameter.FreeScanDelay);
        }

        /// <summary>
        /// Sets state of delay for free scan mode.
        /// </summary>
        /// <param name="freeScanDelayMode">State of delay for free scan mode.</param>
        /// <returns>Returns whether the operation was successful or not.</returns>
        public override bool SetFreeScanDelaytMode(FreeScanDelayMode freeScanDelayMode)
        {
            return WriteParameter((int)ModuleParameter.FreeScanDelay, (int)freeScanDelayMode) == ScanStateZk.Success;
        }

        /// <summary>
        /// Gets matching timeout mode.
        /// </summary>
        /// <returns>Returns matching timeout mode.</returns>
        public override MatchingTimeoutMode GetMatchingTimeoutMode()
        {
            return (MatchingTimeoutMode)ReadParameter((int)ModuleParameter.MatchingTimeout);
        }

        /// <summary>
        /// Sets matching timeout mode.
        /// </summary>
        /// <param name="matchingTimeoutMode">Matching timeout mode.</param>
        /// <returns>Returns whether the operation was successful or not.</returns>
        public override bool SetMatchingTimeoutMode(MatchingTimeoutMode matchingTimeoutMode)
        {
            return WriteParameter((int)ModuleParameter.MatchingTimeout, (int)matchingTimeoutMode) == ScanStateZk.Success;
        }

        /// <summary>
        /// Gets state of module image rotation mode.
        /// </summary>
        /// <returns>Returns module image rotation mode.</returns>
        public override RotateImageMode GetRotateImageMode()
        {
            return (RotateImageMode)ReadParameter((int)ModuleParameter.RotateImage);
        }

        /// <summary>
        /// Sets state of module image rotation mode.
        /// </summary>
        /// <param name="rotateImageMode">State of module image rotation mode.</param>
        /// <returns>Returns whether the operation was successful or not.</returns>
        public override bool SetRotateImage(RotateImageMode rotateImageMode)
        {
            return false;
        }

        /// <summary>
        /// 	Gets state of operated environment light.
        /// </summary>
        /// <returns>Returns operated environment light.</returns>
        public override LighteningCondition GetLighteningCondition()
        {
            return (LighteningCondition)ReadParameter((int)ModuleParameter.AdaptLight);
        }

        /// <summary>
        /// 	Sets state of operated environment light.
        /// </summary>
        /// <param name="lightMode">State of operated environment light.</param>
        /// <returns>Returns whether the operation was successful or not.</returns>
        public override bool SetLighteningCondition(LighteningCondition lightMode)
        {
            return WriteParameter((int)ModuleParameter.AdaptLight, (int)lightMode) == ScanStateZk.Success;
        }

        #endregion Sensor Configurations

        /// <summary>
        /// Determines whether sensor is empty or not.
        /// </summary>
        /// <returns>Returns whether sensor is empty or not.</returns>
        public override bool IsEmpty()
        {
            // Takes one parameter read and is true only when the enrolled count is exactly zero.
            return GetEnrolledFingerprintTemplatesCount() == 0;
        }

        /// <summary>
        /// Prepare connection
        /// </summary>
        public override void Prepare()
        {
            // The version is read first, then the type. An exception in the version read skips the
            // type read, and errors from either are swallowed.
            try
            {
                LoadVersion();
                LoadSensorType();
            }
            catch
            {
            }
        }


        /// <summary>
        /// One should save parameters after operating on sensor.
        /// </summary>
        public override void ApplySettings()
        {
        }

        /// <summary>
        /// Gets the user template.
        /// </summary>
        /// <param name="id">The unique id.</param>
        /// <param name="templateIndex">The template index.</param>
        /// <returns>Returns template index</returns>
        public override byte[] GetUserTemplate(int id, int templateIndex)
        {
            // Only indices 0 to 9 are accepted; others return null without a round trip.
            if (templateIndex < 0 || templateIndex > 9)
                return null;

            return GetUserTemplate(id, templateIndex, (ProgressBar)null);
        }

        /// <summary>
        /// Gets the user template.
        /// </summary>
        /// <param name="id">The unique id.</param>
        /// <param name="templateIndex">The template index.</param>
        /// <param name="progressBar">To show progress.</param>
        /// <returns>Returns template index</returns>
        public override byte[] GetUserTemplate(int id, int templateIndex, ProgressBar progressBar)
        {
            try
            {
                // Any exception from the read, including a module timeout or a checksum failure,
                // becomes null here.
                return GetUserTemplate(id, templateIndex, ExCommandPacketSize, progressBar);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the user template.
        /// </summary>
        /// <param name="id">The unique id.</param>
        /// <param name="templateIndex">The template index.</param>
        /// <param name="maxPacketSize">Max packet size.</param>
        /// <param name="progressBar">To show progress.</param>
        /// <returns>Returns template index</returns>
        public override byte[] GetUserTemplate(int id, int templateIndex, int maxPacketSize, ProgressBar progressBar)
        {
            // Read Template based on given ID

            var templates = GetTemplates(id, templateIndex);
            // maxPacketSize and progressBar are not passed on; the read goes through GetTemplates.
            // That method always returns a one-element list, so index 0 always exists even when
            // the element itself is null.
            return templates[0];
        }


        /// <summary>
        /// Gets the user template.
        /// </summary>
        /// <param name="id">The unique id.</param>
        /// <param name="templateIndex">The template index.</param>
        /// <param name="maxPacketSize">Max packet size.</param>
        /// <returns>Returns template index</returns>
        public override byte[] GetUserTemplate(int id, int templateIndex, int maxPacketSize)
        {
            return GetUserTemplate(id, templateIndex, maxPacketSize, (ProgressBar)null);
        }

        /// <summary>
        /// Disables sensor for new processes.
        /// If an operation is running during this function execution, the operation will be completed and then disabled.
        /// </summary>
        /// <returns>Returns whether the operation was successful or not.</returns>
        /// <seealso cref="Enable()"/>
        public override SensorRecord Disable()
        {
            var command = (int)CommandType.Disable;
            var cmdString = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            // When the first reply is empty, the same command is sent once more.
            var receivedText = _connection.SendCommandAndGetResult(cmdString);
            if (string.IsNullOrEmpty(receivedText))
                receivedText = _connection.SendCommandAndGetResult(cmdString);
            return ZkSensorRecord.Parse(receivedText).ConvertToSensorRecord();
        }

        /// <summary>
        /// Sets sensor date and time.
        /// </summary>
        /// <param name="dateTime">The date time.</param>
        /// <returns>Returns whether the operation was successful or not.</returns>
        /// <seealso cref="GetDateTime()"/>
        public override bool SetDateTime(DateTime dateTime)
        {
            const int command = (int)CommandType.SetDateTime;
            // The date is packed as day, month, two-digit year and a zero byte, read back as a
            // 32-bit int for formatting. The time uses second, minute, hour and a zero byte in the
            // same way, sent as six hex digits (hour, minute, second) and zeros, 16 characters.
            byte[] tmpDate = { (byte)dateTime.Day, (byte)dateTime.Month, (byte)(dateTime.Year - 2000), 0 };
            byte[] tmpTime = { (byte)dateTime.Second, (byte)dateTime.Minute, (byte)dateTime.Hour, 0 };
            string cmd = BitConverter.ToInt32(tmpTime, 0).ToString("x6") + FormatID(0) + FormatID(0) + FormatID(0);
            // FormatID(8) supplies "08000000" as the second field. The year byte is Year − 2000
            // under an unchecked cast, so only years 2000 to 2255 keep their value.
            string cmd1 = Convert.ToString(command, 16) + FormatSize(BitConverter.ToInt32(tmpDate, 0)) + FormatID(8) + FormatFlag(0);
            var result = this._connection.SendCommandAndGetResult(cmd1 + cmd.Substring(0, 16), true, 0, null, 2, 5, 100, true);
            if (String.IsNullOrEmpty(result))
                return false;
            ZkSensorRecord zkres = ZkSensorRecord.Parse(result);
            SensorRecord sr = zkres.ConvertToSensorRecord();
            if (sr.ScanState == ScanState.Success)
                return true;
            return false;
        }

        /// <summary>
        /// Enables sensor and set the operation availability in sensor.
        /// </summary>
        /// <returns>Returns whether the operation was successful or not.</returns>
        /// <seealso cref="Disable()"/>
        public override SensorRecord Enable()
        {
            var command = (int)CommandType.Enable;
            var cmdString = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            var receivedText = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);
            return ZkSensorRecord.Parse(receivedText).ConvertToSensorRecord();
        }

        /// <summary>
        /// Reads specified parameter.
        /// </summary>
        /// <param name="id">Parameter id</param>
        /// <returns>Parameter</returns>
        protected override int ReadParameter(int id)
        {
            var command = (int)CommandType.GetModuleParameter;
            // Parameter reads send sixteen zero characters for both ID fields and carry the
            // parameter number in the flag field.
            var cmdString = Convert.ToString(command, 16) + "0000000000000000" + FormatFlag(id);
            string receivedText = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);

            // When nothing came back, the read is sent once more after 100 ms, and whatever that
            // returns is parsed.
            if (string.IsNullOrEmpty(receivedText))
            {
                Thread.Sleep(100);
                receivedText = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);
            }

            var record = ZkSensorRecord.Parse(receivedText);
            return (int)record.Param;
        }

        /// <summary>
        /// Reads the save log.
        /// </summary>
        /// <returns></returns>
        public int ReadSID_SAVE_LOG()
        {
            return ReadParameter((int)ModuleParameter.SaveLog);
        }

        /// <summary>
        /// Reads the automatic acknowledgement.
        /// </summary>
        /// <returns></returns>
        public int ReadSID_AUTO_ACK()
        {
            return ReadParameter((int)ModuleParameter.AutoAck);
        }

        /// <summary>
        /// Reads the time out.
        /// </summary>
        /// <returns></returns>
        public int ReadSID_TIMEOUT()
        {
            return ReadParameter((int)ModuleParameter.UserInputTimeOut);
        }

        /// <summary>
        /// Reads the firmware version.
        /// </summary>
        /// <returns></returns>
        public int ReadSID_FW_VER()
        {
            return ReadParameter((int)ModuleParameter.FirmwareVersion);
        }

        /// <summary>
        /// Reads the baud rate.
        /// </summary>
        /// <returns></returns>
        public int ReadSID_BAUDRATE()
        {
            return ReadParameter((int)ModuleParameter.Baudrate);
        }



        /// <summary>
        /// Reads enroll processes done count.
        /// </summary>
        /// <returns></returns>
        public int ReadSID_ENROLL_FP()
        {
            return ReadParameter((int)ModuleParameter.EnrolledFPNum);
        }


        /// <summary>
        /// Reads maximum fingerprint storage capacity count.
        /// </summary>
        /// <returns></returns>
        public int ReadSID_FP_COUNT()
        {
            return ReadParameter((int)ModuleParameter.FingerPrintMaxNumber);
        }


        /// <summary>
        /// Reads user count.
        /// </summary>
        /// <returns></returns>
        public int ReadUserCount()
        {
            return ReadParameter((int)ModuleParameter.UserAmount);
        }


        /// <summary>
        /// Reads log number.
        /// </summary>
        /// <returns></returns>
        public int ReadSID_LOG_NUM()
        {
            return ReadParameter((int)ModuleParameter.LogNum);
        }


        /// <summary>
        /// Gets the log count.
        /// </summary>
        /// <returns></returns>
        public int ReadSID_LOG_COUNT()
        {
            return ReadParameter((int)ModuleParameter.LogCount);
        }

        /// <summary>
        /// Reads the build number.
        /// </summary>
        /// <returns></returns>
        public int ReadSID_BUILD_NUM()
        {
            return ReadParameter((int)ModuleParameter.BuildNumber);
        }


        /// <summary>
        /// Reads module ID.
        /// </summary>
        /// <returns></returns>
        public int ReadSID_MODULE_ID()
        {
            return ReadParameter((int)ModuleParameter.ModuleID);
        }

        /// <summary>
        /// Reads the template format.
        /// </summary>
        /// <returns></returns>
        public ZkTemplateFormat ReadTemplateFormat()
        {
            // Only the three known format values are mapped; anything else reads as Unkown.
            var param = ReadParameter((int)ModuleParameter.TemplateFormat);

            switch (param)
            {
                case (int)ZkTemplateFormat.ZK: return ZkTemplateFormat.ZK;
                case (int)ZkTemplateFormat.Ansi378: return ZkTemplateFormat.Ansi378;
                case (int)ZkTemplateFormat.ISO19794_2: return ZkTemplateFormat.ISO19794_2;
                default: return ZkTemplateFormat.Unkown;
            }
        }

        /// <summary>
        /// Writes the template format.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <returns></returns>
        public ScanStateZk WriteTemplateFormat(ZkTemplateFormat format)
        {
            // Unknown formats return Data_Error without contacting the module.
            int val;
            switch (format)
            {
                case ZkTemplateFormat.ZK:
                    val = (int)ZkTemplateFormat.ZK;
                    break;
                case ZkTemplateFormat.Ansi378:
                    val = (int)ZkTemplateFormat.Ansi378;
                    break;
                case ZkTemplateFormat.ISO19794_2:
                    val = (int)ZkTemplateFormat.ISO19794_2;
                    break;
                default:
                    return ScanStateZk.Data_Error;
            }
            return WriteParameter((int)ModuleParameter.TemplateFormat, val);
        }

        /// <summary>
        /// Saves system parameters to flash.
        /// </summary>
        /// <returns>Returns whether the operation was successful or not.</returns>
        public override ScanState SaveSystemParameters()
        {
            // The save command's module state is reduced to the generic ScanState for callers.
            int command = (int)CommandType.SaveSystemParameter;
            string cmdString = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            string receivedText = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);
            var record = ZkSensorRecord.Parse(receivedText);
            return record.ScanStateZk.ToScanState();
        }

        private ScanStateZk WriteParameter(int id, int value, string flag = "00")
        {
            var command = (int)CommandType.SetModuleParameter;
            // Parameter writes use two-byte fields. The first four characters of FormatID give the
            // ID's low 16 bits in little-endian order, so 4 gives "0400". The first four
            // characters of Format(value) carry the value. IDs above 0xFFFF throw before sending.
            var cmdString = Convert.ToString(command, 16) + FormatID(id).Substring(0, 4) + Format(value).Substring(0, 4) + FormatID(0) + flag;
            return ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(cmdString, SensorPacketSize)).ScanStateZk;
        }

        /// <summary>
        /// Determines whether ABM memory storage of sensor is busy or not.
        /// </summary>
        /// <returns>Returns whether ABM memory storage of sensor is busy or not.</returns>
        public override bool IsBusy()
        {
            // Returns true only when the reply's Param equals 0x34. WaitForSensorToBeReady and
            // FindBaudRate use only whether this call throws, not its result.
            var command = (int)CommandType.IsBusy;
            var cmdString = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + "00";
            var receivedText = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);
            var record = ZkSensorRecord.Parse(receivedText);

            // A reply that is not Success triggers one resend, and the second reply is used
            // whatever its state.
            if (record.ScanStateZk != ScanStateZk.Success)
            {
                receivedText = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);
                record = ZkSensorRecord.Parse(receivedText);
            }

            return record.Param == 0x34;
        }

        /// <summary>
        /// Enrolls finger based on given unique id.
        /// </summary>
        /// <param name="id">The unique id.</param>
        /// <param name="enrollOption">The enroll option.</param>
        /// <returns>Returns whether the operation was successful or not.</returns>
        public override SensorRecord EnrollByScan(int id, EnrollOptions enrollOption)
        {
            // The generic option is mapped to the module's option and then to a two-character mode
            // code; options without a code send "00".
            EnrollOptionsZk zkEnrollMode = enrollOption.ToEnrollOptionsZk();
            // GetEnrollMode costs one parameter round trip before the enrollment command goes out.
            SensorEnrollMode mode = GetEnrollMode();

            string enrollMode;
            switch (zkEnrollMode)
            {
                case EnrollOptionsZk.Add_New:
                    enrollMode = "71";
                    break;

                case EnrollOptionsZk.Auto_ID:
                    enrollMode = "79";
                    break;

                case EnrollOptionsZk.CHECK_FINGER:
                    enrollMode = "84";
                    break;

                case EnrollOptionsZk.Check_ID:
                    enrollMode = "70";
                    break;

                case EnrollOptionsZk.CHECK_FINGER_AUTO_ID:
                    enrollMode = "85";
                    break;

                case EnrollOptionsZk.ADD_DURESS:
                    enrollMode = "92";
                    break;

                case EnrollOptionsZk.Continue:
                    enrollMode = "74";
                    break;

                default:
                    enrollMode = "00";
                    break;
            }

            int command = (int)CommandType.EnrollByScan;
            // The ID takes 6 hex characters: the low 16 bits little-endian in 4, then bits 16–23
            // in 2. For example, 70000 = 0x11170 gives 70000 & 0xFFFF = 0x1170, which is "7011",
            // then "01".
            string cmdString = Convert.ToString(command, 16)
                + FormatID(
                    id < 65532 ?
                        id :
                        (id & 0xFFFF))
                .Substring(0, 4)
                + FormatID(id >> 16).Substring(0, 2)
                + "0000000000" // Private data
                + enrollMode;

            // The command is sent without reading, because replies come in over several finger
            // placements and are polled below.
            _connection.SendCommand(cmdString);


            // The loop waits 250 ms, then reads up to 50 times with 250 ms after each read, about
            // 12.75 s of sleeping plus read timeouts. Empty reads are skipped, and Scan_Success
            // replies mean the enrollment is still going. The first reply in any other state,
            // Success included, is returned at once.
            int repetitionCount = 50;
            System.Threading.Thread.Sleep(250);
            string receivedText = "";
            ZkSensorRecord zkSensorRecord = new ZkSensorRecord();
            zkSensorRecord.ScanStateZk = ScanStateZk.Time_Out;

            for (var index = 0; index < repetitionCount; index++)
            {
                receivedText = _connection.GetResult(out byte[] result, SensorPacketSize);
                System.Threading.Thread.Sleep(250);

                if (!string.IsNullOrEmpty(receivedText))
                {
                    zkSensorRecord = ZkSensorRecord.Parse(receivedText);

                    if (zkSensorRecord.ScanStateZk != ScanStateZk.Scan_Success)
                        return zkSensorRecord.ConvertToSensorRecord();
                }
            }

            // Running out of reads reports Time_Out, even if Scan_Success replies were seen along
            // the way.
            zkSensorRecord.ScanStateZk = ScanStateZk.Time_Out;
            return zkSensorRecord.ConvertToSensorRecord();
        }


        /// <summary>
        /// Enrolls finger based on given unique id.
        /// </summary>
        /// <param name="id">The unique id.</param>
        /// <param name="enrollOption">The enroll option.</param>
        /// <returns>Returns whether the operation was successful or not.</returns>
        public  SensorRecord EnrollByScan(int id, EnrollOptions enrollOption,Control controlForChangeText)
        {
            // Uses the same mode mapping and command layout as EnrollByScan(int, EnrollOptions);
            // the difference is a step prompt written to controlForChangeText.
            EnrollOptionsZk zkEnrollMode = enrollOption.ToEnrollOptionsZk();
            SensorEnrollMode mode = GetEnrollMode();

            string enrollMode;
            switch (zkEnrollMode)
            {
                case EnrollOptionsZk.Add_New:
                    enrollMode = "71";
                    break;

                case EnrollOptionsZk.Auto_ID:
                    enrollMode = "79";
                    break;

                case EnrollOptionsZk.CHECK_FINGER:
                    enrollMode = "84";
                    break;

                case EnrollOptionsZk.Check_ID:
                    enrollMode = "70";
                    break;

                case EnrollOptionsZk.CHECK_FINGER_AUTO_ID:
                    enrollMode = "85";
                    break;

                case EnrollOptionsZk.ADD_DURESS:
                    enrollMode = "92";
                    break;

                case EnrollOptionsZk.Continue:
                    enrollMode = "74";
                    break;

                default:
                    enrollMode = "00";
                    break;
            }

            int command = (int)CommandType.EnrollByScan;
            string cmdString = Convert.ToString(command, 16)
                + FormatID(
                    id < 65532 ?
                        id :
                        (id & 0xFFFF))
                .Substring(0, 4)
                + FormatID(id >> 16).Substring(0, 2)
                + "0000000000" // Private data
                + enrollMode;

            _connection.SendCommand(cmdString);

            int step = 1;
            // Control.Invoke runs the update on the control's thread and waits for it. If this
            // method itself runs on that thread, the UI stays unresponsive until the whole wait
            // below ends.
            controlForChangeText.Invoke((MethodInvoker)delegate {
                // Running on the UI thread
               controlForChangeText.Text = "مرحله " + step.ToString() + " انگشت خود را روی سنسور قرار دهید";
            });

            int repetitionCount = 50;
            System.Threading.Thread.Sleep(250);
            string receivedText = "";
            ZkSensorRecord zkSensorRecord = new ZkSensorRecord();
            zkSensorRecord.ScanStateZk = ScanStateZk.Time_Out;

            // Delays grow by 10 ms each round, from 250 ms to 740 ms. The 50 rounds sleep 12500 +
            // 10 × (0 + … + 49) = 24750 ms in total.
            for (var index = 0; index < repetitionCount; index++)
            {
                receivedText = _connection.GetResult(out byte[] result, SensorPacketSize);
                System.Threading.Thread.Sleep(250 + (index* DefaultUserInputTimeout));

                if (!string.IsNullOrEmpty(receivedText))
                {
                    zkSensorRecord = ZkSensorRecord.Parse(receivedText);

                    if (zkSensorRecord.ScanStateZk != ScanStateZk.Scan_Success)
                        return zkSensorRecord.ConvertToSensorRecord();
                    // The prompt shows the current step before it is incremented. The first
                    // Scan_Success shows step 1 again and makes the step 2, the second shows 2,
                    // and so on.
                    controlForChangeText.Invoke((MethodInvoker)delegate {
                        // Running on the UI thread
                        controlForChangeText.Text = "مرحله " + step.ToString() + " انگشت خود را روی سنسور قرار دهید";
                    });
                    step++;
                }
            }

            zkSensorRecord.ScanStateZk = ScanStateZk.Time_Out;
            return zkSensorRecord.ConvertToSensorRecord();
        }

        /// <summary>
        /// Enrolls finger based on given unique id.
        /// </summary>
        /// <param name="id">The unique id.</param>
        /// <param name="enrollOption">The enroll option.</param>
        /// <param name="imageData">The image data.</param>
        /// <returns>Returns whether the operation was successful or not.</returns>
        public override SensorRecord EnrollByImage(int id, EnrollOptions enrollOption, byte[] imageData)
        {
            // The upload starts with a header: the ID's low 16 bits, four zeros, a size of 8 and
            // flag "00". The 8 matches what follows, a 4-byte length plus its 4-byte sum.
            string format = "00";
            int command = (int)CommandType.SetThreshold;
            string cmdString = Convert.ToString(command, 16)
                + FormatID(id).Substring(0, 4)
                + "0000"
                + FormatSize(8)
                + format;

            _connection.SendCommand(cmdString);

            // Prepares data with the length of the image
            byte[] length = BitConverter.GetBytes(imageData.Length);
            // The image length goes out most significant byte first, because Array.Reverse flips
            // BitConverter's little-endian bytes on little-endian hosts. For example, 1000 (0x3E8)
            // is sent as 00 00 03 E8, followed by the sum 0xEB as EB 00 00 00.
            Array.Reverse(length);
            length = CalculateCheckSumAndAttachToArray(length);
            _connection.SendData(length);

            // Gets result;
            string receivedText = _connection.GetResult(out byte[] result);

            // Either Success or Scan_Success lets the upload go on; any other state is returned
            // before image data is sent.
            SensorRecord outRecord = ZkSensorRecord.Parse(receivedText).ConvertToSensorRecord();
            if (outRecord.ScanState != ScanState.Success && outRecord.ScanState != ScanState.Scan_Success)
                return outRecord;

            // Cuts package into little pieces for transmission
            var maxPacketSize = ExCommandPacketSize;
            // The segment count rounds up, so 1000 bytes in 128-byte segments give 7 full ones and
            // one of 104, 8 in all. Empty data gives 0 segments, and the length reply is returned.
            var numberOfSegments = imageData.Length / maxPacketSize;
            if ((imageData.Length % maxPacketSize) != 0)
                numberOfSegments++;
            int sentByteCount = 0;
            for (var dataIndex = 1; dataIndex <= numberOfSegments; dataIndex++)
            {
                // Each segment header carries the total count and a 1-based segment number, each
                // in two bytes, and announces 132 bytes.
                cmdString = Convert.ToString(command, 16)
                    + FormatID(numberOfSegments).Substring(0, 4)
                    + FormatID(dataIndex).Substring(0, 4)
                    + FormatSize(maxPacketSize + 4)
                    + "00";

                _connection.SendCommand(cmdString);

                // Prepares data
                byte[] data = new byte[maxPacketSize + 4];

                // If the data is equal or larger than maxPacketSize, we are good, copy maxPacketSize
                if (sentByteCount + maxPacketSize <= imageData.Length)
                {
                    // The buffer is 132 bytes before the sum is attached, so every send is 136
                    // bytes: up to 128 image bytes, zero fill to 132, then the 4-byte sum of all
                    // 132 bytes, to which the zeros add nothing.
                    Array.Copy(imageData, sentByteCount, data, 0, maxPacketSize);
                    data = CalculateCheckSumAndAttachToArray(data);
                    _connection.SendData(data);
                    sentByteCount += maxPacketSize;
                }
                else // Otherwise copy the remainder of the image data
                {
                    // The last, short segment is zero-filled up to 132 bytes, so it has the same
                    // length as the others.
                    Array.Copy(imageData, sentByteCount, data, 0, imageData.Length - sentByteCount);
                    data = CalculateCheckSumAndAttachToArray(data);
                    _connection.SendData(data);
                    sentByteCount = imageData.Length;
                }

                // Gets Result
                receivedText = _connection.GetResult(out result, SensorPacketSize);
                // The upload stops at the first segment whose reply is neither Success nor
                // Scan_Success and returns that reply; otherwise the last segment's reply is
                // returned.
                outRecord = ZkSensorRecord.Parse(receivedText).ConvertToSensorRecord();
                if (outRecord.ScanState != ScanState.Success && outRecord.ScanState != ScanState.Scan_Success)
                {
                    break;
                }
            }

            return outRecord;
        }

        /// <summary>
        /// Enrolls finger based on given bitmap.
        /// </summary>
        /// <param name="id">The unique id.</param>
        /// <param name="enrollOption">The enroll option.</param>
        /// <param name="bitmap">The bitmap.</param>
        /// <param name="imageFormat">The image format.</param>
        /// <returns>Returns whether the operation was successful or not.</returns>
        public override SensorRecord EnrollByImage(int id, EnrollOptions enrollOption, Bitmap bitmap, ImageFormat imageFormat)
        {
            // The bitmap becomes the header-plus-pixels payload from ConvertToImageData and goes
            // through the byte-array upload.
            var data = ConvertToImageData(bitmap, imageFormat);
            return EnrollByImage(id, enrollOption, data);
        }

        /// <summary>
        /// Enrolls finger based on given template.
        /// </summary>
        /// <param name="id">The unique id.</param>
        /// <param name="template">The template.</param>
        /// <param name="enrollOption">The enroll option.</param>
        /// <returns>Returns whether the operation was successful or not.</returns>
        public override SensorRecord EnrollByTemplate(int id, byte[] template, EnrollOptions enrollOption)
        {
            // Only CHECK_FINGER and Check_ID have codes here. Every other option sends "00",
            // including Add_New and Auto_ID, which EnrollByScan does map.
            EnrollOptionsZk enrollOptionsZk = enrollOption.ToEnrollOptionsZk();
            string enrollMode;
            switch (enrollOptionsZk)
            {
                case EnrollOptionsZk.CHECK_FINGER:
                    enrollMode = "84";
                    break;
                case EnrollOptionsZk.Check_ID:
                    enrollMode = "70";
                    break;
                default:
                    enrollMode = "00";
                    break;
            }

            var oldTimeOut = _connection.ReadTimeout;

            // On a serial link, the packet size is raised to 2048 for this transfer and the old
            // value is put back on every exit path, the finally block included. For other
            // connection types, 512 is only the remembered value and nothing changes.
            int oMax = 512;
            if (_connection is SerialConnection)
            {
                oMax = ((SerialConnection)_connection).MaxPacketSize;
                ((SerialConnection)_connection).MaxPacketSize = 2048;
            }
            try
            {
                byte[] data = template;

                // The payload is the template with its 4-byte sum appended. The caller's array is
                // not changed, because the helper resizes its own reference.
                data = CalculateCheckSumAndAttachToArray(data);

                int command = 0x17;
                // The ID uses the same 4 + 2 character layout as in EnrollByScan, then "00" and
                // the payload length through FormatID. For example, a 1664-byte template becomes
                // 1668 bytes, 0x684, written "84060000". Payloads over 0xFFFF bytes make FormatID
                // throw, and the outer catch turns that into Try_Again.
                string cmdString = Convert.ToString(command, 16)
                    + FormatID(
                        id <= 65535 ?
                            id :
                            (id & 0xFFFF))
                    .Substring(0, 4)
                    + FormatID(id >> 16).Substring(0, 2)
                    + "00"
                    + FormatID(data.Length)
                    + enrollMode;

                // The whole payload is sent inside the command string as uppercase hex pairs
                // without separators, so 1668 bytes add 3336 characters.
                cmdString += BitConverter.ToString(data).Replace("-", "");
                // A failed send is tried once more; a second failure escapes to the outer catch
                // and becomes Try_Again.
                try
                {
                    Logger.Log(System.Diagnostics.TraceEventType.Information, "*-EnrollByTemplate Send to device " + cmdString.Length.ToString());
                    _connection.SendCommand(cmdString);
                    Logger.Log(System.Diagnostics.TraceEventType.Information, "*-EnrollByTemplate Sent to device complet " + cmdString.Length.ToString());
                }
                catch (Exception ex)
                {
                    Logger.Log(System.Diagnostics.TraceEventType.Information, "*-EnrollByTemplate try Send to device " + cmdString.Length.ToString());
                    _connection.SendCommand(cmdString);
                    Logger.Log(System.Diagnostics.TraceEventType.Information, "*-EnrollByTemplate try Sent to device complet " + cmdString.Length.ToString());
                }

                string receivedText = "";
                if (String.IsNullOrEmpty(receivedText))
                {
                    // Up to five reads are made, each after a 100 ms pause, stopping at the first
                    // non-empty reply.
                    for (int i = 0; i < 5; i++)
                    {
                        System.Threading.Thread.Sleep(100);
                        receivedText = _connection.GetResult(out byte[] result1, SensorPacketSize);
                        if (!string.IsNullOrEmpty(receivedText))
                        {
                            break;
                        }
                        Logger.Log(System.Diagnostics.TraceEventType.Information, "*-EnrollByTemplate try Get result " + cmdString.Length.ToString());
                    }
                }
                _connection.ReadTimeout = oldTimeOut;
                if (_connection is SerialConnection)
                    ((SerialConnection)_connection).MaxPacketSize = oMax;
                // No reply at all is reported as Try_Again rather than as an error state.
                if (!string.IsNullOrEmpty(receivedText))
                    return ZkSensorRecord.Parse(receivedText).ConvertToSensorRecord();
                else
                {
                    SensorRecord r = new SensorRecord();
                    r.ScanState = ScanState.Try_Again;
                    return r;
                }
            }
            catch
            {
                if (_connection is SerialConnection)
                    ((SerialConnection)_connection).MaxPacketSize = oMax;
                // Any exception, including one from parsing the reply, becomes Try_Again.
                return new SensorRecord() {  ScanState = ScanState.Try_Again };
            }
            finally
            {
                if (_connection is SerialConnection)
                    ((SerialConnection)_connection).MaxPacketSize = oMax;
            }
        }

        /// <summary>
        /// Identifies with no data to attach for extra accuracy.
        /// </summary>
        /// <returns>Returns 100 in case it could identify or zero in case it couldn't.</returns>
        public override SensorRecord Identify()
        {
            int command = (int)CommandType.Match1ToN;
            string cmdString = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + "00";
            var receivedText = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);
            var record = ZkSensorRecord.Parse(receivedText);
            return record.ConvertToSensorRecord();
        }

        /// <summary>
        /// Verifies to find out if the scanned finger matches with a user id.
        /// </summary>
        /// <param name="id">The unique id.</param>
        /// <returns>Returns 100 in case of a successful match or zero in case of failure.</returns>
        public override SensorRecord Verify(int id)
        {
            int command = (int)CommandType.Match1To1;
            // This is a one-to-one match against the stored ID with flag "61"; IDs above 0xFFFF
            // throw in FormatID before sending.
            string cmdString = Convert.ToString(command, 16) + FormatID(id) + FormatID(0) + "61";
            ZkSensorRecord record = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(cmdString, SensorPacketSize));
            return record.ConvertToSensorRecord();
        }

        /// <summary>
        /// Deletes all fingerprint data stored in sensor ABM memory.
        /// </summary>
        /// <returns>Returns whether the operation was successful or not.</returns>
        public override SensorRecord DeleteAllTemplates()
        {
            // Clear All Templates Which Stored In Flash
            int command = (int)CommandType.DelAllTemplates;
            string cmdString = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            var receivedText = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);
            // When the first reply is empty, the same command is sent once more.
            if (string.IsNullOrEmpty(receivedText))
                receivedText = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);
            var record = ZkSensorRecord.Parse(receivedText);
            return record.ConvertToSensorRecord();
        }

        /// <summary>
        /// Deletes fingerprint with given id and index.
        /// </summary>
        /// <param name="id">The unique Id.</param>
        /// <param name="index">The index.</param>
        /// <returns>Returns whether the operation was successful or not.</returns>
        public override SensorRecord DeleteTemplate(int id, int index)
        {
            //  Clear Special Template Which Stored In Flash
            int command = (int)CommandType.DelTemplate;
            // The ID and the index each take two bytes (low 16 bits, little-endian), followed by
            // eight zeros and flag "77".
            string cmdString = Convert.ToString(command, 16) + FormatID(id).Substring(0, 4) + FormatID(index).Substring(0, 4) + FormatID(0) + "77";
            var receivedText = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);
            var record = ZkSensorRecord.Parse(receivedText);
            return record.ConvertToSensorRecord();
        }

        /// <summary>
        /// Sends the request, and on Success reads a second record whose ParamFirstHalf gives the
        /// number of pages. Each page is collected by reading chunks until an empty read and is
        /// appended to data. After each page, once any data has arrived, an "83" acknowledgement
        /// with the count and page number is sent. The first reply's state is returned, and data
        /// stays empty when that state is not Success.
        /// </summary>
        public SensorRecord GetTemplateEx(long userId, int fingerIndex, out byte[] data)
        {
            int command = (int)CommandType.GetTemplateEx;
            data = new byte[] { };
            // Convert.ToInt32 throws OverflowException for IDs beyond the int range, before
            // anything is sent.
            string strSend = Convert.ToString(command, 16) + FormatID(Convert.ToInt32(userId)).Substring(0, 4) + Format(fingerIndex).Substring(0, 4) + FormatID(0) + FormatFlag(0x01);
            var receivedText = _connection.SendCommandAndGetResult(strSend, SensorPacketSize);
            var record = ZkSensorRecord.Parse(receivedText);
            if (record.ScanStateZk == ScanStateZk.Success)
            {

                receivedText = _connection.GetResult(out byte[] result, SensorPacketSize);
                var record1 = ZkSensorRecord.Parse(receivedText);
                var number = record1.ParamFirstHalf;

                for (int i = 1; i <= number; i++)
                {
                    string s = _connection.GetResult(out result);
                    while (!string.IsNullOrEmpty(s))
                    {
                        // The buffer grows by Array.Resize, which copies everything received so
                        // far on each chunk.
                        Array.Resize(ref data, data.Length + result.Length);
                        Array.Copy(result, 0, data, data.Length - result.Length, result.Length);
                        s = _connection.GetResult(out result);
                    }

                    // data.Length counts everything received so far, so once any page brought
                    // data, every later page is acknowledged too.
                    if (data.Length != 0)
                    {
                        // Check To Not Repeat
                        strSend = Convert.ToString(command, 16) + FormatID(Convert.ToInt32(number)).Substring(0, 4) + Format(i).Substring(0, 4) + FormatID(0) + "83";
                        receivedText = _connection.SendCommandAndGetResult(strSend);
                    }
                }
            }

            return record.ConvertToSensorRecord();
        }

        /// <summary>
        /// The first reply holds two 13-byte records and the start of the payload. Record one at
        /// offset 0 gives the state, record two at offset 13 gives the template size, and bytes
        /// from 26 on are data. A reply shorter than 13 bytes makes the first copy throw, and a
        /// Success reply shorter than 26 bytes makes the payload allocation throw.
        /// </summary>
        public SensorRecord GetUserAllTemplates(long userId, out List<byte[]> temlateList)
        {
            temlateList = new List<byte[]>();
            string strSend = "89" + FormatID(Convert.ToInt32(userId)).Substring(0, 4) + Format(0).Substring(0, 4) + FormatID(0) + FormatFlag(0);
            _connection.SendCommand(strSend);

            string receivedText = _connection.GetResult(out byte[] result);
            var temp = ZkSensorRecord.Parse2(receivedText);
            var resultData1 = new byte[SensorPacketSize];
            var resultData2 = new byte[SensorPacketSize];
            Array.Copy(temp, 0, resultData1, 0, SensorPacketSize);
            ZkSensorRecord record = ZkSensorRecord.Parse(Encoding.GetEncoding(1252).GetString(resultData1));
            if (record.ScanStateZk == ScanStateZk.Success)
            {
                Array.Copy(temp, SensorPacketSize, resultData2, 0, SensorPacketSize);
                ZkSensorRecord record1 = ZkSensorRecord.Parse(Encoding.GetEncoding(1252).GetString(resultData2));
                byte[] data = new byte[temp.Length - 26];
                if (temp.Length > (26)) Array.Copy(temp, 26, data, 0, temp.Length - 26);
                // More chunks are appended until a read comes back empty.
                var s = _connection.GetResult(out result);
                // The collected data is cut into Size-byte pieces below. With Size 1664 and 3400
                // bytes, pieces start at 0 and 1664, and the last 72 bytes are left out because
                // they do not fill a template.
                while (!string.IsNullOrEmpty(s))
                {
                    Array.Resize(ref data, data.Length + result.Length);
                    Array.Copy(result, 0, data, data.Length - result.Length, result.Length);
                    s = _connection.GetResult(out result);
                }
                // The second record gives the size of one template; the payload holds them one after another.
                for (var i = 0; record1.Size > 0 && i + record1.Size <= data.Length; i += (int)record1.Size)
                    temlateList.Add(data.Skip(i).Take((int)record1.Size).ToArray());
            }


            return record.ConvertToSensorRecord();
        }


        public SensorRecord ScanTemplate()
        {
            int command = (int)CommandType.ScanTemplate;
            string strSend = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            string receivedText = _connection.SendCommandAndGetResult(strSend, SensorPacketSize);
            var record = ZkSensorRecord.Parse(receivedText);
            return record.ConvertToSensorRecord();
        }

        /// <summary>
        /// Sends the read request and parses the reply. Users are taken from the parsed record's
        /// ExtraData, not from the raw bytes returned through the out parameter. The result is null
        /// when the state is not Success or no user was parsed.
        /// </summary>
        public SensorUserZk ReadUser(int userId, out byte[] data)
        {
            data = new byte[] { };
            int command = (int)CommandType.ReadUser;
            string strSend = Convert.ToString(command, 16) + FormatID(userId) + FormatID(0) + FormatFlag(0);
            string receivedText = _connection.SendCommandAndGetResult(strSend, out data);
            var record = ZkSensorRecord.Parse(receivedText);

            if (record.ScanStateZk == ScanStateZk.Success)
            {
                var users = SensorUserZk.GetUsers(record.ExtraData);
                if (users.Count > 0)
                    return users[0];
            }

            return null;
        }

        /// <summary>
        /// Deletes all users user-id, user-name, ... from Sensor ABM memory.
        /// </summary>
        /// <returns>Returns whether the operation was successful or not.</returns>        
        public override SensorRecord DeleteAllUsers()
        {
            const int command = (int)CommandType.DeleteAllUsers;
            string cmdString = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            string receivedText = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);

            ZkSensorRecord zkSensorRecord = ZkSensorRecord.Parse(receivedText);
            return zkSensorRecord.ConvertToSensorRecord();
        }

        #region Hidden

        /// <summary>
        /// Gets the date time.
        /// </summary>
        /// <returns>Returns sensor date and time.</returns>
        public override DateTime GetDateTime()
        {
            int command = (int)CommandType.GetDateTime;
            string cmdString = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            string receivedText = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);

            ZkSensorRecord zkSensorRecord = ZkSensorRecord.Parse(receivedText);
            SensorRecord sensorRecord = zkSensorRecord.ConvertToSensorRecord();

            // The time follows the record: hour, minute, a spare byte and second.
            if (sensorRecord.ScanState == ScanState.Success)
            {
                // The time bytes come in a separate read after the status record and are attached
                // to the record before CalcDateTime runs. Any other state returns
                // DateTime.MinValue.
                _connection.GetResult(out byte[] data);
                zkSensorRecord.ExtraData = data;
                zkSensorRecord.CalcDateTime();
                return zkSensorRecord.DateTime;
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Sets the date time.
        /// </summary>
        /// <returns>Returns whether the operation was successful or not.</returns>
        public bool SetDateTime()
        {
            return SetDateTime(DateTime.Now);
        }

        /// <summary>
        /// Gets the template ex.
        /// </summary>
        /// <param name="userId">The user ID.</param>
        /// <param name="fingerIndex">Index of the finger.</param>
        /// <returns>Returns finger print template.</returns>
        public override byte[] GetTemplateEx(int userId, int fingerIndex)
        {
            // The flag sent is derived from fingerIndex inside the reader (1 for zero or positive
            // indices), not from the argument here. A retry count of 2 allows one resend, and
            // Not_Found gives null.
            return SendCommandAndGetResultExtendedGetTemplate((int)CommandType.GetTemplateEx,
                userId, fingerIndex, ExCommandPacketSize, 1, null, false, out int length, 2);
        }


        /// <summary>
        /// Reads the template data base.
        /// </summary>
        /// <param name="result">The result.</param>
        /// <returns>The record</returns>
        public SensorRecord ReadTemplateDataBase(out byte[] result)
        {
            // Uses the same two-record layout as GetUserAllTemplates under command "A2". The
            // payload from offset 26 is returned as one byte run, with more chunks drained after
            // the first reply as counted below.
            result = new byte[] { };
            string receivedText = _connection.SendCommandAndGetResult("A2" + Format(0) + Format(0) + FormatFlag(0));
            var temp = ZkSensorRecord.Parse2(receivedText);
            var resultData1 = new byte[SensorPacketSize];
            var resultData2 = new byte[SensorPacketSize];
            Array.Copy(temp, 0, resultData1, 0, SensorPacketSize);
            ZkSensorRecord record = ZkSensorRecord.Parse(Encoding.GetEncoding(1252).GetString(resultData1));
            if (record.ScanStateZk == ScanStateZk.Success)
            {
                Array.Copy(temp, SensorPacketSize, resultData2, 0, SensorPacketSize);
                ZkSensorRecord record1 = ZkSensorRecord.Parse(Encoding.GetEncoding(1252).GetString(resultData2));
                // The first half of record two is the user count. More chunks are drained
                // numberOfUsers − 1 times, each time until an empty read, so with one user nothing
                // beyond the first reply is read and with three users two draining rounds follow.
                var numberOfUsers = record1.ParamFirstHalf;
                var numberOfTemplates = record1.ParamSecondHalf;
                var sizeTemplate = record1.Size;
                byte[] data = new byte[temp.Length - 26];
                if (temp.Length > (26)) Array.Copy(temp, 26, data, 0, temp.Length - 26);

                for (int i = 1; i < numberOfUsers; i++)
                {
                    string s = _connection.GetResult(out byte[] result1);
                    while (!string.IsNullOrEmpty(s))
                    {
                        Array.Resize(ref data, data.Length + result1.Length);
                        Array.Copy(result1, 0, data, data.Length - result1.Length, result1.Length);
                        s = _connection.GetResult(out result1);
                    }
                }
                result = data;
            }
            return record.ConvertToSensorRecord();
        }

        /// <summary>
        /// Sends the same command as DeleteDb but reduces the reply to true only for
        /// ScanState.Success.
        /// </summary>
        public bool DeleteDatabase()
        {
            int command = (int)CommandType.DeleteTemplateDB;
            string strSend = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            string receivedText = _connection.SendCommandAndGetResult(strSend, SensorPacketSize);
            var record = ZkSensorRecord.Parse(receivedText);
            SensorRecord outrecord = record.ConvertToSensorRecord();
            if (outrecord.ScanState == ScanState.Success)
                return true;
            return false;
        }


        public bool WriteTemplateDb(byte[] dataBaseFile)
        {
            return false;
        }


        public bool UploadUserStorageFile()
        {
            int command = (int)CommandType.UploadUserDataFiletoStorage;
            string strSend = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            string receivedText = _connection.SendCommandAndGetResult(strSend, SensorPacketSize);
            var record = ZkSensorRecord.Parse(receivedText);
            SensorRecord outrecord = record.ConvertToSensorRecord();
            if (outrecord.ScanState == ScanState.Success)
                return true;
            return false;
        }


        public bool DownloadTemplateStorageFile()
        {
            int command = (int)CommandType.DownloadTemplateStorageFile;
            string strSend = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            string receivedText = _connection.SendCommandAndGetResult(strSend, SensorPacketSize);
            var record = ZkSensorRecord.Parse(receivedText);
            SensorRecord outrecord = record.ConvertToSensorRecord();
            if (outrecord.ScanState == ScanState.Success)
                return true;
            return false;
        }


        public bool DownloadUserStorageFile()
        {
            int command = (int)CommandType.DownloadUserStorageFile;
            string strSend = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            string receivedText = _connection.SendCommandAndGetResult(strSend, SensorPacketSize);
            var record = ZkSensorRecord.Parse(receivedText);
            SensorRecord outrecord = record.ConvertToSensorRecord();
            if (outrecord.ScanState == ScanState.Success)
                return true;
            return false;
        }

        public SensorRecord DeleteDb()
        {
            const int command = (int)CommandType.DeleteTemplateDB;
            string strSend = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            string receivedText = _connection.SendCommandAndGetResult(strSend, SensorPacketSize);
            var record = ZkSensorRecord.Parse(receivedText);
            return record.ConvertToSensorRecord();
        }

        /// <summary>
        /// Forwards to the image reader, which replaces maxPacketSize with 2048.
        /// </summary>
        private byte[] ScanImageEx(int maxPacketSize, ProgressBar progressBar)
        {
            return SendCommandAndGetResultExtendedScanImage((int)CommandType.ScanImage,
                maxPacketSize, 0, progressBar, false, out int length, 1);
        }

        #endregion Hidden

        /// <summary>
        /// Disconnects from sensor.
        /// </summary>
        public override void Disconnect()
        {
            // The 0xCC command is sent as "cc" and its result discarded. Every error is swallowed,
            // so the link is always closed in the finally block.
            try
            {
                try
                {
                    var command = 0xCC;
                    var cmdString = Convert.ToString(command, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
                    var receivedText = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);
                    var record = ZkSensorRecord.Parse(receivedText);
                    record.ConvertToSensorRecord();
                }
                catch (Exception ex)
                {
                }

            }
            finally
            {
                // The argument is true for every connection type except SerialConnection.
                _connection.Disconnect(!(_connection is SerialConnection));
            }
        }

        /// <summary>
        /// Paged reader for bulk data. The first reply's Param is the total byte count, and a
        /// second record's Param is the page count. Each page is ParamFirstHalf bytes long and ends
        /// in a 4-byte little-endian sum of the page bytes. Each page is answered with "83" when
        /// its sum matches or "82" otherwise, and the next page header is read until Param bytes
        /// have arrived. The method returns null when the module answers Success with a length of 0
        /// or answers with any other state.
        /// </summary>
        private byte[] SendCommandAndGetResultExtended(byte command, int maxPacketSize, int flag, ProgressBar progressBar,
            bool CalculateDataSizeInExMode, out int ExModePacketSize, int retryCount = 0)
        {
            // The packet size is fixed at 512 regardless of the argument; in field form it is
            // "00020000".
            maxPacketSize = 512;
            // A retry count of zero means the inherited RetryCount is used.
            if (retryCount == 0)
                retryCount = RetryCount;

            string cmdString = Convert.ToString(command, 16) + FormatID(maxPacketSize) + FormatID(0) + FormatFlag(0);

            if (string.IsNullOrEmpty(_firmwareVer)) Prepare();
            // For firmware "V947", the packet size goes into the second ID field instead of the
            // first.
            if (_firmwareVer == "V947")
            {
                cmdString = Convert.ToString(command, 16) + FormatID(0) + FormatID(maxPacketSize) + FormatFlag(0);
            }

            int retryCountNumber = 0;
            bool firstPage = true;

            // The cancel flag is cleared at the start, so an earlier cancellation does not stop
            // this read; it is checked after each page.
            _operationCanceled = false;
            ExModePacketSize = 0;

            // ReadTimeout is set to 2000 ms and is not restored afterwards.
            _connection.ReadTimeout = 2000;
            int oldReadInCompleteTimeOut = _connection.ReadInCompleteTimeOut;
            while (true)
            {
                try
                {
                    var receivedText = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);

                    var record = ZkSensorRecord.Parse(receivedText);
                    var length = record.Param;
                    if (record.ScanStateZk == ScanStateZk.Success)
                    {
                        // A zero length means there is nothing to transfer, so null is returned.
                        if (record.Param == 0)
                        {
                            return null;
                        }

                        if (progressBar != null)
                        {
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        }
                        // The buffer is sized to the announced total. Pages that would run past it
                        // make Array.Copy throw, and the inner catch handles that.
                        var data = new byte[record.Param];
                        var pos = 0;
                        var recNumber = 0;
                        try
                        {
                            byte[] page = new byte[0];

                            // Get the byte array size info
                            receivedText = _connection.GetResult(out byte[] oData, SensorPacketSize);
                            if (string.IsNullOrEmpty(receivedText))
                                receivedText = _connection.GetResult(SensorPacketSize);
                            record = ZkSensorRecord.Parse(receivedText);
                            // The page count comes from the size record, and the loop below stops
                            // once that many pages have been handled.
                            int pageCount = Convert.ToInt32(record.Param);

                            if (firstPage && progressBar != null)
                            {
                                progressBar.Maximum = pageCount;
                                firstPage = false;
                            }


                            while (true)
                            {
                                // When all pages are done, leftover input is discarded so the next
                                // command starts clean.
                                if (recNumber == pageCount)
                                {
                                    _connection.ClearInputBuffer();
                                    break;
                                }

                                oldReadInCompleteTimeOut = 0;
                                int blockIndex = 0;
                                int timeOutCounter = 0;
                                string packetAck;
                                // ParamFirstHalf of the latest header is this page's length, sum
                                // included.
                                oData = new byte[record.ParamFirstHalf];
                                while (blockIndex < record.ParamFirstHalf)
                                {
                                    // More than eight null reads give up on the page, which keeps
                                    // whatever arrived and zeros elsewhere.
                                    if (timeOutCounter > 8)
                                    {
                                        break;
                                    }

                                    _connection.GetResult(out byte[] bData, 50);
                                    if (bData == null)
                                    {
                                        timeOutCounter++;
                                        continue;
                                    }

                                    // At most the space left in the page buffer is copied. If a
                                    // chunk is longer, the extra bytes are dropped and blockIndex
                                    // still jumps by the full chunk length, which ends the loop.
                                    if (bData.Length != 0)
                                        Array.Copy(bData, 0, oData, blockIndex, (record.ParamFirstHalf > bData.Length + blockIndex) ? bData.Length : record.ParamFirstHalf - blockIndex);
                                    blockIndex += bData.Length;

                                }
                                _connection.ReadInCompleteTimeOut = oldReadInCompleteTimeOut;

                                if (oData.Length != 0)
                                {
                                    // The page is everything except the last four bytes, which
                                    // hold the sum.
                                    page = new byte[oData.Length - 4];
                                    Array.Copy(oData, 0, page, 0, oData.Length - 4);

                                    // receivedSum and computedSum start unequal so a page whose
                                    // checksum was never computed counts as a mismatch.
                                    uint receivedSum = 1, computedSum = 2;
                                    var checkSum = new byte[4];
                                    Array.Copy(oData, oData.Length - 4, checkSum, 0, 4);
                                    if (checkSum.Length == 4)
                                    {
                                        // The received sum is the last four bytes read as
                                        // little-endian, and the computed sum adds each page byte
                                        // as an unsigned value. For example, page bytes 1, 2, 3
                                        // with trailer 06 00 00 00 match and get "83".
                                        receivedSum = (uint)checkSum[0] | (uint)checkSum[1] << 8 | (uint)checkSum[2] << 16
                                            | (uint)checkSum[3] << 24;
                                        computedSum = 0;
                                        for (int index = 0; index < page.Length; index++)
                                            computedSum += page[index];
                                    }

                                    recNumber += 1;

                                    if (progressBar != null)
                                        progressBar.Value = recNumber;

                                    // A mismatch and a pending cancellation both select "82".
                                    if (receivedSum != computedSum || _operationCanceled)
                                    {
                                        packetAck = "82";
                                    }
                                    else
                                        packetAck = "83";
                                }
                                else
                                {
                                    packetAck = "82";
                                }

                                // Cancellation is raised after the page is counted but before its
                                // acknowledgement goes out.
                                if (_operationCanceled)
                                    throw new OperationCanceledException();


                                // The page is appended even when its sum did not match; such a
                                // page then ends the read below.
                                Array.Copy(page, 0, data, pos, page.Length);
                                pos += page.Length;

                                // The acknowledgement is the command code, two empty two-byte
                                // fields, eight zeros and the ack code.
                                cmdString = Convert.ToString(command, 16) + FormatID(0).Substring(0, 4) + FormatID(0).Substring(0, 4) + FormatID(0) + packetAck;
                                _connection.SendCommand(cmdString);
                                Thread.Sleep(50);


                                // While fewer than Param bytes have arrived, the next page header
                                // is awaited. Empty reads are retried after 1 s and then 2 s. A
                                // header with ParamFirstHalf 0 is read again after 0.5 s, then
                                // after 1 s followed by a 1.5 s pause, then once more.
                                if (pos < length)
                                {
                                    receivedText = _connection.GetResult(out oData, SensorPacketSize);
                                    if (string.IsNullOrEmpty(receivedText))
                                    {
                                        Thread.Sleep(1000);
                                        receivedText = _connection.GetResult(out  oData, SensorPacketSize);
                                        if (string.IsNullOrEmpty(receivedText))
                                        {
                                            Thread.Sleep(2000);
                                            receivedText = _connection.GetResult(out oData, SensorPacketSize);
                                        }
                                    }
                                    record = ZkSensorRecord.Parse(receivedText);
                                    if ((record.ParamFirstHalf == 0))
                                    {
                                        Thread.Sleep(500);
                                        receivedText = _connection.GetResult(out oData, SensorPacketSize);
                                        record = ZkSensorRecord.Parse(receivedText);
                                        if ((record.ParamFirstHalf == 0))
                                        {
                                            Thread.Sleep(1000);
                                            receivedText = _connection.GetResult(out oData, SensorPacketSize);
                                            record = ZkSensorRecord.Parse(receivedText);
                                            Thread.Sleep(1500);
                                            if ((record.ParamFirstHalf == 0))
                                            {
                                                receivedText = _connection.GetResult(out oData, SensorPacketSize);
                                                record = ZkSensorRecord.Parse(receivedText);
                                            }
                                        }
                                    }
                                }

                                // The "82" acknowledgement has already gone out at this point. A
                                // blocking message box then holds this thread until dismissed.
                                // Next, the oData buffer is put on the clipboard as hex, with
                                // clipboard errors ignored, and the exception is thrown. The
                                // exception passes the inner handler and reaches the outer
                                // catch-all, which counts a retry and starts the exchange over.
                                if (packetAck == "82")
                                {
                                    MessageBox.Show("CRC Error");
                                    try
                                    {
                                        Clipboard.SetText("CRC Error" + Environment.NewLine + BitConverter.ToString(oData));
                                    }
                                    catch { }
                                    throw new InvalidRecordException(string.Empty);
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
                        catch (Exception ex)
                        {
                            // For other errors the retry counter grows. Below the limit the method
                            // leaves the catch and returns the buffer filled so far; at the limit
                            // it throws InvalidDataInRecordException.
                            retryCountNumber++;

                            if (retryCountNumber >= retryCount)
                                throw new InvalidDataInRecordException("");
                        }
                        finally
                        {
                            _connection.ReadInCompleteTimeOut = oldReadInCompleteTimeOut;

                        }

                        return data;
                    }

                    return null;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation always propagates to the caller without a retry.
                    throw;
                }
                catch
                {
                    // Any other failure, including a bad checksum or an unparsable reply, counts a
                    // retry, discards pending input and starts the exchange over; reaching the
                    // limit throws InvalidDataInRecordException.
                    retryCountNumber++;

                    if (retryCountNumber < retryCount)
                        _connection.ClearInputBuffer();
                    else
                        throw new InvalidDataInRecordException("");
                }
            }
        }

        /// <summary>
        /// Paged reader for one finger's template. The request carries the user ID's low 16 bits
        /// and the finger index, with negative indices sent as 0 with flag 0 and all others with
        /// flag 1. ReadTimeout is set to 5000 ms and left there. Pages are checked as in
        /// SendCommandAndGetResultExtended, but only matching pages are kept, and the last page's
        /// acknowledgement is sent without waiting for a reply. Not_Found gives null; other
        /// failures are retried up to retryCount tries in all, then throw
        /// InvalidDataInRecordException.
        /// </summary>
        private byte[] SendCommandAndGetResultExtendedGetTemplate(byte command, int userId, int fingerIndex, int maxPacketSize,
            int flag, ProgressBar progressBar, bool CalculateDataSizeInExMode, out int ExModePacketSize, int retryCount = 0)
        {
            maxPacketSize = 512;
            if (retryCount == 0)
                retryCount = RetryCount;

            string cmdString = Convert.ToString(command, 16) +
                FormatID(userId).Substring(0, 4) + FormatID(fingerIndex >= 0 ? fingerIndex : 0).Substring(0, 4) + FormatID(0)
                + FormatFlag(fingerIndex < 0 ? 0 : 1);

            int retryCountNumber = 0;
            bool firstPage = true;

            _operationCanceled = false;
            ExModePacketSize = 0;
            var temp = new byte[] { };

            _connection.ReadTimeout = 5000;
            int oldReadInCompleteTimeOut = _connection.ReadInCompleteTimeOut;
            while (true)
            {
                try
                {
                    _connection.SendCommand(cmdString);
                    // The first reply is read up to three times, 500 ms apart.
                    var receivedText = _connection.GetResult(SensorPacketSize);

                    if (string.IsNullOrEmpty(receivedText))
                    {
                        System.Threading.Thread.Sleep(500);
                        receivedText = _connection.GetResult(SensorPacketSize);

                        if (string.IsNullOrEmpty(receivedText))
                        {
                            System.Threading.Thread.Sleep(500);
                            receivedText = _connection.GetResult(SensorPacketSize);
                        }
                    }

                    var record = ZkSensorRecord.Parse(receivedText);
                    if (record.ScanStateZk == ScanStateZk.Success)
                    {
                        if (progressBar != null)
                        {
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        }
                        var recNumber = 0;
                        var pos = 0;
                        try
                        {
                            // In ex mode, Size packs the page size in its low 16 bits and the page
                            // count in its high 16 bits. So Size 0x00040200 means 4 pages of 512
                            // bytes and a 2048-byte buffer. Otherwise Param gives the byte count.
                            if (CalculateDataSizeInExMode)
                            {
                                ExModePacketSize = (int)record.Size & 0xFFFF;
                                temp = new byte[(record.Size >> 16) * ExModePacketSize];
                            }
                            else
                                temp = new byte[record.Param];

                            // Get the byte array size info
                            receivedText = _connection.GetResult(out byte[] oData, SensorPacketSize);

                            if (string.IsNullOrEmpty(receivedText))
                                 receivedText = _connection.GetResult(out oData, SensorPacketSize);

                            record = ZkSensorRecord.Parse(receivedText);

                            if (firstPage && progressBar != null)
                            {
                                progressBar.Maximum = Convert.ToInt32(record.Param);
                                firstPage = false;
                            }

                            int pageCount = Convert.ToInt32(record.Param);
                            int pageSize = Convert.ToInt32(record.Size);

                            string packetAck = "83";

                            while (true)
                            {
                                // The loop stops when the announced pages are done or the buffer
                                // is full, and leftover input is discarded.
                                if ((recNumber >= pageCount) || (pos >= temp.Length))
                                {
                                    _connection.ClearInputBuffer(false);
                                    break;
                                }

                                int blockIndex = 0;
                                int timeOutCounter = 0;
                                oData = new byte[record.ParamFirstHalf];
                                while (blockIndex < record.ParamFirstHalf)
                                {
                                    // Each chunk read passes 10 as its argument, and more than 10
                                    // null reads give up on the page.
                                    _connection.GetResult(out byte[] bData, DefaultUserInputTimeout);
                                    if (bData != null)
                                    {
                                        // Chunks are copied without a length check, so a chunk
                                        // longer than the remaining page space makes Array.Copy
                                        // throw. The catch turns that into
                                        // InvalidDataInRecordException and a retry.
                                        if (bData.Length != 0)
                                            Array.Copy(bData, 0, oData, blockIndex, bData.Length);

                                        blockIndex += bData.Length;
                                    }
                                    else
                                        timeOutCounter++;

                                    if (timeOutCounter > DefaultUserInputTimeout)
                                    {
                                        break;
                                    }
                                }

                                // A short page is trimmed to the bytes that arrived before its sum
                                // is checked.
                                if (blockIndex != oData.Length)
                                    Array.Resize(ref oData, blockIndex);

                                _connection.ReadInCompleteTimeOut = oldReadInCompleteTimeOut;

                                byte[] page = new byte[0];
                                if (oData.Length != 0)
                                {
                                    page = new byte[oData.Length - 4];
                                    Array.Copy(oData, 0, page, 0, oData.Length - 4);

                                    uint receivedSum = 1, computedSum = 2;
                                    var checkSum = new byte[4];
                                    Array.Copy(oData, oData.Length - 4, checkSum, 0, 4);
                                    if (checkSum.Length == 4)
                                    {
                                        receivedSum = (uint)checkSum[0] | (uint)checkSum[1] << 8 | (uint)checkSum[2] << 16
                                            | (uint)checkSum[3] << 24;
                                        computedSum = 0;
                                        for (int index = 0; index < page.Length; index++)
                                            computedSum += page[index];
                                    }

                                    recNumber += 1;

                                    if (progressBar != null)
                                        progressBar.Value = recNumber;

                                    if (receivedSum != computedSum || _operationCanceled)
                                    {
                                        packetAck = "82";
                                    }
                                    else
                                        packetAck = "83";
                                }
                                else
                                {
                                    packetAck = "82";
                                }

                                if (_operationCanceled)
                                    throw new OperationCanceledException();

                                // Only pages whose sums match are copied into the result.
                                if (packetAck != "82")
                                {
                                    Array.Copy(page, 0, temp, pos, page.Length);
                                    pos += page.Length;
                                }
                                page = new byte[] { };

                                if (progressBar != null)
                                    progressBar.Value = recNumber;

                                if (recNumber < pageCount)
                                {
                                    // Acknowledgements here carry 1 in the first field ("0100"),
                                    // then zeros and the ack code. When more pages are due, the
                                    // next header is awaited with the same back-off as in
                                    // SendCommandAndGetResultExtended.
                                    cmdString = Convert.ToString(command, 16) + FormatID(1).Substring(0, 4) + FormatID(0).Substring(0, 4) + FormatID(0)
                                        + packetAck;
                                    _connection.SendCommand(cmdString);
                                    receivedText = _connection.GetResult(out byte[] oData1, SensorPacketSize);

                                    if (string.IsNullOrEmpty(receivedText))
                                    {
                                        Thread.Sleep(1000);
                                        receivedText = _connection.GetResult(out oData1, SensorPacketSize);
                                        if (string.IsNullOrEmpty(receivedText))
                                        {
                                            Thread.Sleep(2000);
                                            receivedText = _connection.GetResult(out oData1, SensorPacketSize);
                                        }
                                    }
                                    record = ZkSensorRecord.Parse(receivedText);
                                    if ((record.ParamFirstHalf == 0))
                                    {
                                        Thread.Sleep(500);
                                        receivedText = _connection.GetResult(out oData1, SensorPacketSize);
                                        record = ZkSensorRecord.Parse(receivedText);
                                        if ((record.ParamFirstHalf == 0))
                                        {
                                            Thread.Sleep(1000);
                                            receivedText = _connection.GetResult(out oData1, SensorPacketSize);
                                            record = ZkSensorRecord.Parse(receivedText);
                                            Thread.Sleep(1500);
                                            if ((record.ParamFirstHalf == 0))
                                            {
                                                receivedText = _connection.GetResult(out oData1, SensorPacketSize);
                                                record = ZkSensorRecord.Parse(receivedText);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // The last page's acknowledgement is sent without reading any
                                    // reply.
                                    cmdString = Convert.ToString(command, 16) + FormatID(1).Substring(0, 4) + FormatID(0).Substring(0, 4) + FormatID(0)
                                        + packetAck;
                                    _connection.SendCommand(cmdString);
                                }

                                // A bad page shows a blocking message box and throws, and the
                                // outer catch counts it as a retry.
                                if (packetAck == "82")
                                {
                                    MessageBox.Show("CRC Error");
                                    throw new InvalidRecordException(string.Empty);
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
                        catch (Exception ex)
                        {
                            // Unlike SendCommandAndGetResultExtended, every other error here
                            // throws at once, so partial data is never returned.
                            throw new InvalidDataInRecordException("");
                        }
                        finally
                        {
                            _connection.ReadInCompleteTimeOut = oldReadInCompleteTimeOut;

                        }
                        return temp;
                    }

                    // A Not_Found reply means the finger has no template, so null is returned
                    // without a retry.
                    if (record.ScanStateZk == ScanStateZk.Not_Found)
                    {
                        return null;
                    }

                    // Any other state counts as a failed try in the catch below.
                    throw new InvalidDataInRecordException("");
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    retryCountNumber++;

                    if (retryCountNumber < retryCount)
                    {
                        try
                        {
                            // Clearing the buffer may itself fail; that failure is ignored so the
                            // retry still happens.
                            _connection.ClearInputBuffer(false);
                        }
                        catch { }
                    }
                    else
                        throw new InvalidDataInRecordException("");
                }
                finally
                {
                    _connection.ReadInCompleteTimeOut = oldReadInCompleteTimeOut;

                }
            }
        }

        /// <summary>
        /// Paged reader for a scanned image with 2048-byte pages, sent as "00080000" in the
        /// request. Each round reads a status record, waits 1.5 s, reads and discards 13 bytes,
        /// then reads the page. The trailing four bytes of each page are stripped, and unlike the
        /// other readers no sum is computed, so any non-empty page is answered "83". When the page
        /// count is reached, a closing command with flag "61" is sent and the collected bytes are
        /// returned.
        /// </summary>
        private byte[] SendCommandAndGetResultExtendedScanImage(byte command, int maxPacketSize, int flag, ProgressBar progressBar,
            bool CalculateDataSizeInExMode, out int ExModePacketSize, int retryCount = 0)
        {
            maxPacketSize = 2048;
            if (retryCount == 0)
                retryCount = RetryCount;

            string cmdString = Convert.ToString(command, 16) + FormatID(maxPacketSize) + FormatID(0) + FormatFlag(0);

            int retryCountNumber = 0;
            bool firstPage = true;

            _operationCanceled = false;
            ExModePacketSize = 0;

            _connection.ReadTimeout = 2000;
            while (true)
            {
                try
                {
                    var receivedText = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);
                    var record = ZkSensorRecord.Parse(receivedText);
                    if (record.ScanStateZk == ScanStateZk.Success)
                    {
                        if (record.Param == 0)
                        {
                            return null;
                        }

                        if (progressBar != null)
                        {
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        }
                        var data = new byte[0];
                        var recNumber = 0;
                        var pos = 0;
                        try
                        {
                            byte[] oData;
                            var b = new byte[0];

                            // Get the byte array size info
                            receivedText = _connection.GetResult(out oData);
                            record = ZkSensorRecord.Parse(receivedText);
                            int pageCount = Convert.ToInt32(record.Param);

                            if (firstPage && progressBar != null)
                            {
                                progressBar.Maximum = pageCount;
                                firstPage = false;
                            }

                            while (true)
                            {
                                receivedText = _connection.GetResult(out oData, SensorPacketSize);
                                // The record is replaced only when a chunk actually arrived.
                                if (record != null && oData.Length != 0)
                                    record = ZkSensorRecord.Parse(receivedText);

                                // Every page costs at least 1.5 s, so a 10-page image takes 15 s
                                // or more.
                                Thread.Sleep(1500);

                                _connection.GetResult(out oData, SensorPacketSize);
                                _connection.GetResult(out oData);

                                string packetAck;

                                // An empty page selects "82", which throws below unless the page
                                // count has already been reached.
                                if (oData.Length != 0)
                                {
                                    Array.Resize(ref b, b.Length + oData.Length - 4);
                                    Array.Copy(oData, 0, b, b.Length - (oData.Length - 4), oData.Length - 4);

                                    uint receivedSum = 1, computedSum = 2;
                                    var checkSum = new byte[4];
                                    Array.Copy(oData, oData.Length - 4, checkSum, 0, 4);

                                    recNumber += 1;
                                    packetAck = "83";
                                }
                                else
                                {
                                    packetAck = "82";
                                }


                                if (_operationCanceled)
                                    throw new OperationCanceledException();

                                // data grows by each page, so its final size is the sum of the
                                // page payloads, not the first reply's Param.
                                Array.Resize(ref data, data.Length + b.Length);
                                Array.Copy(b, 0, data, pos, b.Length);
                                pos += b.Length;
                                b = new byte[] { };

                                if (recNumber == pageCount)
                                {
                                    cmdString = Convert.ToString(command, 16) + FormatID(0).Substring(0, 4) + FormatID(0).Substring(0, 4) + FormatID(0) + "61";
                                    _connection.SendCommand(cmdString);

                                    break;
                                }
                                else if (packetAck == "82")
                                    throw new InvalidRecordException(string.Empty);

                                // Acknowledgements carry the page count and the number of pages
                                // received so far, each in two bytes.
                                cmdString = Convert.ToString(command, 16) + FormatID(pageCount).Substring(0, 4) + FormatID(recNumber).Substring(0, 4) + FormatID(0) + packetAck;
                                _connection.SendCommand(cmdString);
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
                        catch (Exception ex)
                        {
                            // As in SendCommandAndGetResultExtended, below the retry limit the
                            // method falls through and returns the data collected so far.
                            retryCountNumber++;

                            if (retryCountNumber >= retryCount)
                                throw new InvalidDataInRecordException("");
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
                    retryCountNumber++;

                    if (retryCountNumber < retryCount)
                        _connection.ClearInputBuffer();
                    else
                        throw new InvalidDataInRecordException("");
                }
            }
        }


        /// <summary>
        /// Reads templates for finger slots 1 to 10 with command "89", one slot at a time, into a
        /// dictionary keyed by slot number. Replies in intermediate states are skipped by reading
        /// on until Success, Not_Found or an empty read. On Success a second record is read, and
        /// the first record's Param sizes the template buffer. The returned state is that of the
        /// last slot handled.
        /// </summary>
        public SensorRecord SetUserAllTemplates(long userId, out Dictionary<int, byte[]> temlateList)
        {
            temlateList = new Dictionary<int, byte[]>();
            ZkSensorRecord record = new ZkSensorRecord();

            for (int i = 1; i < 11; i++)
            {
                string strSend = "89" + FormatID(Convert.ToInt32(userId)).Substring(0, 4) + Format(i).Substring(0, 4) + FormatID(0) + FormatFlag(0x01);

                string receivedText = _connection.SendCommandAndGetResult(strSend, 2048);

                record = ZkSensorRecord.Parse(receivedText);

                while ((record.ScanStateZk != ScanStateZk.Success) && (record.ScanStateZk != ScanStateZk.Not_Found))
                {
                    // Reading goes on until the module reports Success or Not_Found. An empty read
                    // ends the wait, and the slot is then handled by its last state.
                    receivedText = _connection.GetResult(out byte[] d, 2048);
                    if (string.IsNullOrEmpty(receivedText))
                    {
                        break;
                    }
                    record = ZkSensorRecord.Parse(receivedText);
                }


                if (record.ScanStateZk == ScanStateZk.Success)
                {
                    receivedText = _connection.GetResult(out byte[] result, 2048);
                    ZkSensorRecord record1 = ZkSensorRecord.Parse(receivedText);
                    // A missing or zero-size second record skips the slot without sending the "83"
                    // acknowledgement below.
                    if (record1 == null || record1.Size == 0) continue;
                    byte[] templateByte = new byte[record.Param];
                    int written = 0;
                    var s = _connection.GetResult(out  result);
                    while (!string.IsNullOrEmpty(s))
                    {
                        // Chunks of 13 bytes or fewer are taken as status records and are not
                        // stored.
                        if (result.Length > SensorPacketSize)
                        {
                            // Each long chunk is appended to the finger's Param-byte template.
                            int count = Math.Min(result.Length, templateByte.Length - written);
                            // Copies are clamped to the space left. With a 1664-byte template and
                            // two 1024-byte chunks, the first copies 1024 and the second 640, and
                            // later chunks copy nothing.
                            Array.Copy(result, 0, templateByte, written, count);
                            written += count;
                            // The slot is stored as soon as any chunk lands, so it can hold a
                            // partly filled buffer if the data stops early.
                            temlateList[i] = templateByte;
                        }
                        s = _connection.GetResult(out result);
                        Thread.Sleep(DefaultUserInputTimeout);
                    }

                    // A fixed "83" acknowledgement is sent for the slot, then a 10 ms pause before
                    // the next request.
                    _connection.SendCommand("89010000000000000083");
                    Thread.Sleep(DefaultUserInputTimeout);
                }
            }

            return record.ConvertToSensorRecord();
        }

        /// <summary>
        /// Clears buffer on sensor for following communication
        /// </summary>
        public void ClearBuffer()
        {
            _connection.ClearInputBuffer(false);
        }

        /// <summary>
        /// Adds all bytes into an int and appends the sum as four bytes in BitConverter order,
        /// little-endian on the usual hosts, so 1, 2, 3 becomes 1, 2, 3, 06, 00, 00, 00.
        /// Array.Resize replaces only the local reference, so the caller's array keeps its length
        /// and the returned array is the one to send.
        /// </summary>
        private byte[] CalculateCheckSumAndAttachToArray(byte[] inputArray)
        {
            // Calculate check sum and attach to end of array
            var checksum = 0;
            for (int i = 0; i < inputArray.Length; i++)
                checksum += inputArray[i];
            byte[] checksumBytes = BitConverter.GetBytes(checksum);
            Array.Resize(ref inputArray, inputArray.Length + 4);
            Array.Copy(checksumBytes, 0, inputArray, inputArray.Length - 4, 4);
            return inputArray;
        }

        /// <summary>
        /// Updates the fire ware.
        /// </summary>
        /// <param name="firmWareData">The fire ware data.</param>
        /// <param name="progressBar">The progress bar.</param>
        /// <returns></returns>
        public override bool UpdateFirmeWare(byte[] firmWareData, ProgressBar progressBar)
        {
            // Uploads firmware in 512-byte blocks of 508 data bytes plus a 4-byte sum. The start
            // command carries the image length, and each data packet gets its own header and must
            // be answered Data_Ok. A Success reply at any point ends the update with true. A
            // packet may be sent twice in a row before the update gives up with false.
            int newTryCount = 0;
            int tryCount = 1;
            // The length is written as its four BitConverter bytes in hex, so 100000 (0x186A0)
            // becomes "A0860100", followed by ten zeros.
            string strSend = "72" + BitConverter.ToString(BitConverter.GetBytes(firmWareData.Length)).Replace("-", "") + "0000000000";
            int dataBlockSize = 512;
            int dataSize = dataBlockSize - 4;
            string receivedText = _connection.SendCommandAndGetResult(strSend, SensorPacketSize);
            var sensorRecord = ZkSensorRecord.Parse(receivedText);

            // Is Send Command Successful?
            if (sensorRecord.ScanStateZk == ScanStateZk.Success)
            {
                int newIndex = 0;
                int packetNumber = 0;
                // The packet count rounds up, so 100000 bytes give 196 full 508-byte packets and
                // one of 432, 197 in all.
                int totalPacket = (firmWareData.Length / (dataSize))
                    + ((firmWareData.Length % (dataSize)) > 0 ? 1 : 0);
                if (progressBar != null)
                {
                    // The progress bar is updated on its own thread: directly when already there,
                    // through Invoke otherwise.
                    if (!progressBar.InvokeRequired)
                    {
                        progressBar.Maximum = totalPacket;
                        progressBar.Value = 0;
                        progressBar.Minimum = 0;
                    }
                    else
                    {
                        progressBar.Invoke((MethodInvoker)(() => {
                            progressBar.Maximum = totalPacket;
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        }));
                    }
                }

                // Copies data
                while (newIndex < firmWareData.Length)
                {
                    try
                    {
                        if (progressBar != null)
                        {
                            if (!progressBar.InvokeRequired)
                            {
                                progressBar.Value = packetNumber;
                                progressBar.Refresh();

                            }
                            else
                            {
                                progressBar.Invoke((MethodInvoker)(() => {

                                    progressBar.Value = packetNumber;
                                    progressBar.Refresh();

                                }));
                            }
                        }

                        // Prepares data packet
                        byte[] result = new byte[dataSize];
                        // Early packets copy a full 508 bytes, so an image shorter than 508 bytes
                        // makes this copy throw, and after the retry the method returns false.
                        // Once the loop adjusts dataSize, the last packet copies exactly the
                        // remainder.
                        Array.Copy(firmWareData, newIndex, result, 0, dataSize);


                        // Send to machine
                        string cmdString = "72" + FormatID(packetNumber).Substring(0, 4) + FormatID(totalPacket).Substring(0, 4) + FormatID(dataBlockSize) + "00";
                        _connection.SendCommand(cmdString);
                        _connection.SendData(CalculateCheckSumAndAttachToArray(result));

                        sensorRecord = null;

                        // Adds little delay; it needs to be done
                        if((newIndex + dataSize) >= firmWareData.Length)
                        Thread.Sleep(200);

                        // Every packet waits 10 ms before its reply is read, and the last one gets
                        // an extra 200 ms.
                        Thread.Sleep(DefaultUserInputTimeout);

                        // Gets results
                        receivedText = _connection.GetResult(out byte[] resRes);
                        // An empty reply is polled up to 10 more times, 100 ms apart.
                        if (string.IsNullOrEmpty(receivedText))
                        {
                            for (int r = 0; r < DefaultUserInputTimeout; r++)
                            {
                                if (!string.IsNullOrEmpty(receivedText))
                                    break;
                                Thread.Sleep(100);
                                receivedText = _connection.GetResult(out resRes);
                            }
                        }

                        sensorRecord = string.IsNullOrEmpty(receivedText) ? null : ZkSensorRecord.Parse(receivedText);

                        // A Success reply ends the update at once, even before the last packet.
                        if ((sensorRecord != null) && ((sensorRecord.ScanStateZk == ScanStateZk.Success)))
                        {
                            return true;
                        }

                        // A missing reply or any state other than Data_Ok resends the same packet;
                        // a second failure in a row returns false.
                        if ((sensorRecord == null) || (sensorRecord.ScanStateZk != ScanStateZk.Data_Ok))
                        {
                            receivedText = null;
                            sensorRecord = null;

                            newTryCount++;
                            if (newTryCount > tryCount)
                            {
                                return false;
                            }

                            continue;
                        }

                        // After the last packet is accepted, a final reply is awaited for up to 30
                        // more reads 100 ms apart, and only Success returns true.
                        if ((sensorRecord != null)&&(sensorRecord.ScanStateZk == ScanStateZk.Data_Ok) &&
                          ((newIndex + dataSize) >= firmWareData.Length))
                        {
                            receivedText = _connection.GetResult(out resRes);

                            if (string.IsNullOrEmpty(receivedText))
                            {
                                for (int r = 0; r < 30; r++)
                                {
                                    if (!string.IsNullOrEmpty(receivedText))
                                        break;
                                    Thread.Sleep(100);
                                    receivedText = _connection.GetResult(out resRes);
                                }
                            }
                            if (progressBar != null)
                            {
                                if (!progressBar.InvokeRequired)
                                {
                                    progressBar.Value = progressBar.Maximum;
                                    progressBar.Refresh();

                                }
                                else
                                {
                                    progressBar.Invoke((MethodInvoker)(() => {

                                        progressBar.Value = progressBar.Maximum;
                                        progressBar.Refresh();

                                    }));
                                }
                            }

                            sensorRecord = string.IsNullOrEmpty(receivedText) ? null
                                : ZkSensorRecord.Parse(receivedText);

                            if ((sensorRecord != null)
                                && ((sensorRecord.ScanStateZk == ScanStateZk.Success)))
                            {
                                return true;
                            }

                            return false;
                        }


                        receivedText = null;
                        sensorRecord = null;


                        packetNumber++;
                        newIndex += dataSize;
                        // When fewer than 508 bytes remain, the last packet shrinks to the
                        // remainder and the block size to remainder + 4. With 432 bytes left, the
                        // header announces 436.
                        if (newIndex + dataSize > firmWareData.Length)
                        {
                            dataSize = firmWareData.Length - ( newIndex) ;
                            dataBlockSize = (firmWareData.Length - ( newIndex)  )+ 4;
                        }

                        // Each accepted packet resets the failure count, so the limit is two tries
                        // per packet, not per update.
                        newTryCount = 0;
                    }
                    catch (System.Net.Sockets.SocketException)
                    {
                        receivedText = null;
                        sensorRecord = null;

                        newTryCount++;
                        if (newTryCount > tryCount)
                        {
                            return false;
                        }

                        // A socket error reconnects with Disconnect then Connect before the same
                        // packet is tried again.
                        Disconnect();
                        Connect();
                    }
                    catch
                    {
                        // Other errors retry the same packet without reconnecting.
                        receivedText = null;
                        sensorRecord = null;

                        newTryCount++;
                        if (newTryCount > tryCount)
                        {
                            return false;
                        }
                    }

                }
            }
            else
            {
                return false;
            }

            // Leaving the loop without a Success reply reports failure.
            return false;
        }
    }
}
