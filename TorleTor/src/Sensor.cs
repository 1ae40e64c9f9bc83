/*
 * Abstract base for sensor devices built on Hardware. It declares the operations a concrete sensor
 * must provide: enrolling by scan, image or template; identifying, verifying and deleting; reading
 * users, templates and images; and getting or setting device modes. Optional features throw
 * NotSupportedException until a subclass overrides them. Derived classes build hex strings with
 * Format, FormatFlag and FormatID, whose byte order MakeLittleEndian reverses, and report progress
 * only through the ProgressChanged event raised by SendNotification and SendEnrollResult. A static
 * decoder turns a raw image buffer with a header into a Bitmap.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace TorleTor
{
    public abstract class Sensor : Hardware
    {
        #region Propreties :
        private const int SensorPacketSize = 13;
        private const int DefaultUserInputTimeout = 10;
        private const int ExCommandPacketSize = 512;
        private bool _useExtendedMode;
        public SensorType SensorType { get; set; }
        public string SensorVersion { get; set; }
        /// <summary>
        /// Only reads and writes the public _imageFormat field, which starts as ImageFormat.Binary;
        /// device queries go through the abstract GetImageFormat and SetImageFormat instead.
        /// </summary>
        public ImageFormat ImageFormat
        {
            get { return _imageFormat; }
            set { _imageFormat = value; }
        }
        public bool IsFreeScan { get; set; }

        #endregion

        public int TemplateSize = 384;
        private int _userInputTimeout = 30;
        /// <summary>
        /// CancelOperation reads this flag to decide whether the connection must be cancelled too;
        /// it is protected so derived sensors can mark the span in which they wait for user input.
        /// </summary>
        protected bool _isInSendCommandAndGetResultWithUserInputTimeout;
        private string _firmwareVer;
        #region "Protected Methods"
        /// <summary>
        /// Pads to four bytes (eight hex digits) before reversing, so shorter values gain trailing
        /// zero bytes in the result.
        /// </summary>
        protected string MakeLittleEndian(string s)
        {
            return MakeLittleEndian(s, 4);
        }

        /// <summary>
        /// Left-pads s with '0' to length*2 characters, then walks back from the end two characters
        /// at a time, so byte pairs come out in reverse order; for "1a2b" and length 4, "00001a2b"
        /// becomes "2b1a0000".
        /// </summary>
        private string MakeLittleEndian(string s, int length)
        {
            s = s.PadLeft(length * 2, '0');
            string makeLittleEndianString = string.Empty;
            // The loop stops before index 0, so each step reads the pair ending at x1, that is
            // characters x1-1 and x1.
            for (int x1 = s.Length - 1; x1 > 0; x1 -= 2)
                makeLittleEndianString += s.Substring(x1 - 1, 2);
            return makeLittleEndianString;
        }
        /// <summary>
        /// Converts to hexadecimal, then to four little-endian bytes: 300 gives "12c", padded to
        /// "0000012c" and returned as "2c010000". Negative values arrive as two's-complement digits
        /// from Convert.ToString, such as "ffffffff" for -1, and are reversed the same way.
        /// </summary>
        protected string Format(int input)
        {
            string stIn = Convert.ToString(input, 16);
            stIn = MakeLittleEndian(stIn);
            return stIn;
        }
        /// <summary>
        /// One-byte form of Format: 5 gives "5", padded to "05" and returned unchanged because
        /// there is only one pair.
        /// </summary>
        protected string FormatFlag(int input)
        {
            string stIn = Convert.ToString(input, 16);
            stIn = MakeLittleEndian(stIn, 1);
            return stIn;
        }
        /// <summary>
        /// Uses the decimal digits of input, not hex, before reordering: 1234 becomes "00001234"
        /// and then "34120000". Virtual, so a derived sensor can encode IDs differently.
        /// </summary>
        protected virtual string FormatID(int input)
        {
            string stIn = input.ToString();
            stIn = MakeLittleEndian(stIn);
            return stIn;
        }
        protected abstract int ReadParameter(int id);

        /// <summary>
        /// Divisor for the percentage in SendEnrollResult; starts at 1 and is replaced through
        /// SetEnrollSteps.
        /// </summary>
        private int _enrollSteps = 1;

        /// <summary>
        /// Tells subscribers of ProgressChanged what the user must do now (the state is the notification).
        /// </summary>
        protected void SendNotification(SensorNotification notification)
        {
            // The local copy makes the null check and the call use the same delegate even if a
            // subscriber detaches in between. ProgressPercentage is always 0 here; subscribers
            // read the notification from UserState.
            var handler = ProgressChanged;
            if (handler != null)
                handler(this, new ProgressChangedEventArgs(0, notification));
        }

        /// <summary>
        /// Must be positive before SendEnrollResult runs, since the step count is its divisor and
        /// zero throws DivideByZeroException.
        /// </summary>
        protected void SetEnrollSteps(int steps)
        {
            _enrollSteps = steps;
        }

        /// <summary>
        /// Reports the result of one enroll scan: the percentage done and the module's scan state.
        /// </summary>
        protected void SendEnrollResult(ScanState scanState, int step)
        {
            // Integer division: with 3 steps, step 1 reports 33, step 2 reports 66 and step 3
            // reports 100. UserState carries the ScanState, so subscribers tell these events from
            // SendNotification ones by the type of UserState.
            var handler = ProgressChanged;
            if (handler != null)
                handler(this, new ProgressChangedEventArgs(step * 100 / _enrollSteps, scanState));
        }

        #endregion

        #region "Public Methods"

        /// <summary>
        /// Always sets the cancel flag inherited from Hardware; the connection itself is cancelled
        /// only while the wait-for-user-input flag is set, so outside that span only the flag
        /// changes.
        /// </summary>
        public override void CancelOperation()
        {
            _operationCanceled = true;
            if (_isInSendCommandAndGetResultWithUserInputTimeout)
                _connection.CancelOperation();
        }
        public abstract SensorRecord CancelCommand();
        public abstract bool IsBusy();
        public abstract SensorRecord EnrollByScan(int id, EnrollOptions enrollOption);

        public abstract SensorRecord EnrollByImage(int id, EnrollOptions enrollOption,
                                                   Bitmap bitmap, ImageFormat imageFormat);

        public abstract SensorRecord EnrollByImage(int id, EnrollOptions enrollOption, byte[] imageData);
        public abstract SensorRecord Identify();
        public abstract SensorRecord Verify(int id);
        public abstract SensorRecord DeleteByScan();
        public abstract SensorRecord DeleteByID(int id);
        public abstract SensorRecord DeleteTemplate(int id, int index);
        public abstract SensorRecord DeleteTemplate(int id, byte[] template);
        public abstract SensorRecord DeleteAllTemplates();
        public abstract SensorRecord DeleteAllUsers();
        public abstract List<SensorUser> GetUserIDList(ProgressBar progressBar);
        public abstract List<SensorUser> GetUserIDList();
        public abstract bool GetUserIdListAsync(out List<SensorUser> users);
        public abstract List<byte[]> GetUserTemplates(int id, ProgressBar progressBar);
        public abstract List<byte[]> GetUserTemplates(int id);
        public abstract int GetEnrolledFingerprintTemplatesCount();
        public abstract int GetAvailableFingerprintTemplatesCount();
        public abstract int GetUserTemplatesCount(int id);
        /// <summary>
        /// A sensor counts as empty when the derived implementation reports zero enrolled
        /// templates; each call asks it again.
        /// </summary>
        public override bool IsEmpty()
        {
            return GetEnrolledFingerprintTemplatesCount() == 0;
        }
        public abstract SensorRecord EnrollByTemplate(int id, byte[] template, EnrollOptions enrollOption);
        public abstract byte[] GetFingerPrintImage(ProgressBar progressBar);
        public abstract byte[] GetFingerPrintImage();
        public abstract ImageFormat GetImageFormat();
        public abstract bool SetImageFormat(ImageFormat format);
        public abstract bool SetBaudRate(int baudRate);
        public abstract void Restart();
        public abstract int FindBaudRate();
        public abstract bool SetUserInputTimeout(int timeOut);
        public abstract bool SetRotateImageState(bool rotateImage);
        public abstract SensorRecord VerifybyTemplate(int id, byte[] template);
        public abstract bool SetRotation(int degree);
        public abstract bool GetFreeScanState();
        public abstract bool SetFreeScanState(bool enable);
        public abstract SensorEnrollMode GetEnrollMode();
        /// <summary>
        /// This and the other virtual members that throw NotSupportedException are optional
        /// features; callers must expect that exception unless the concrete sensor overrides them.
        /// </summary>
        public virtual byte[] ScanImage(ProgressBar progressBar = null)
        {
            throw new NotSupportedException();
        }
        public abstract FastMode GetFastMode();
        public abstract bool SetFastMode(FastMode fastMode);
        public abstract EnrollDisplacementMode GetEnrollDisplacementMode();
        public abstract bool SetEnrollDisplacementMode(EnrollDisplacementMode enrollDisplacementMode);
        public abstract FreeScanDelayMode GetFreeScanDelayMode();
        public abstract bool SetFreeScanDelaytMode(FreeScanDelayMode freeScanDelayMode);
        public abstract MatchingTimeoutMode GetMatchingTimeoutMode();
        public abstract bool SetMatchingTimeoutMode(MatchingTimeoutMode matchingTimeoutMode);
        public abstract RotateImageMode GetRotateImageMode();
        public abstract bool SetRotateImage(RotateImageMode rotateImageMode);
        public abstract LighteningCondition GetLighteningCondition();
        public abstract bool SetLighteningCondition(LighteningCondition lightMode);
        public abstract bool SetEnrollMode(SensorEnrollMode enrollMode);
        public abstract void Prepare();
        public abstract void ApplySettings();
        public abstract byte[] GetUserTemplate(int id, int templateIndex, int maxPacketSize, ProgressBar progressBar);
        public abstract byte[] GetUserTemplate(int id, int templateIndex, int maxPacketSize);
        public abstract byte[] GetUserTemplate(int id, int templateIndex, ProgressBar progressBar);
        public abstract byte[] GetUserTemplate(int id, int templateIndex);
        public abstract ScanState SaveSystemParameters();
        public abstract SensorRecord Enable();
        public abstract SensorRecord Disable();
        public virtual bool SetDateTime(DateTime dateTime)
        {
            throw new NotSupportedException();
        }
        public virtual DateTime GetDateTime()
        {
            throw new NotSupportedException();
        }
        public virtual SensorRecord ReadAllUsers(out List<SensorUserZk> result)
        {
            throw new NotSupportedException();
        }
        public virtual byte[] GetTemplateEx(int userId, int fingerIndex)
        {
            throw new NotSupportedException();
        }
        public virtual SensorRecord EnrollByTemplateEx(int id, byte[] template, EnrollOptions enrollOption)
        {
            throw new NotSupportedException();
        }
        public virtual int GetFingerPrintIndex(int userId, byte[] template)
        {
            throw new NotSupportedException();
        }
        public virtual SensorRecord ResetConfigs()
        {
            throw new NotSupportedException();
        }
        public virtual bool UpdateFirmeWare(byte[] firmWareData, ProgressBar progressBar = null)
        {
            throw new NotSupportedException();
        }

        #endregion

        #region "Static Methods"
        /// <summary>
        /// Discards the detected format for callers who only need the picture.
        /// </summary>
        public static Bitmap ConvertToBitmap(byte[] image)
        {
            ImageFormat imageFormat;
            return ConvertToBitmap(image, out imageFormat);
        }

        /// <summary>
        /// imageFormat stays ImageFormat.Binary unless the header's format field is read
        /// successfully.
        /// </summary>
        public static Bitmap ConvertToBitmap(byte[] image, out ImageFormat imageFormat)
        {
            Bitmap img = null;
            imageFormat = ImageFormat.Binary;
            try
            {
                // Header fields are read at offsets 3, 7, 11 and onward in steps of four through
                // SensorRecord.ReverseBytesOrderAndConvertToHexString and parsed as hexadecimal;
                // pixel data is taken from index 28 on.
                int width =
                    Convert.ToInt32(SensorRecord.ReverseBytesOrderAndConvertToHexString(image, 3), 16);
                int height =
                    Convert.ToInt32(SensorRecord.ReverseBytesOrderAndConvertToHexString(image, 7), 16);
                int fourBits =
                    Convert.ToInt32(SensorRecord.ReverseBytesOrderAndConvertToHexString(image, 11), 16);
                int eightBits =
                    Convert.ToInt32(SensorRecord.ReverseBytesOrderAndConvertToHexString(image, 15), 16);
                int format =
                    Convert.ToInt32(SensorRecord.ReverseBytesOrderAndConvertToHexString(image, 19), 16);
                int resolution =
                    Convert.ToInt32(SensorRecord.ReverseBytesOrderAndConvertToHexString(image, 23), 16);
                int value =
                    Convert.ToInt32(SensorRecord.ReverseBytesOrderAndConvertToHexString(image, 27), 16);

                // The header's format code is shifted by 48 to reach the ImageFormat value, so
                // format 0 maps to enum value 48, 1 to 49 and 2 to 50.
                imageFormat = (ImageFormat)(format + 48);

                byte[] image1;
                int imageCounter;
                img = new Bitmap(width, height);
                // A format code other than 0, 1 or 2 matches no case and returns the blank bitmap
                // of the header's size.
                switch (format)
                {
                    // One byte per pixel, used as the grey level for red, green and blue; the
                    // pixel at row i, column j sits at 28 + i*width + j.
                    case 0: //Image BW - 256 grey scales:
                        for (int i = 0; i < height; i++)
                            for (int j = 0; j < width; j++)
                                img.SetPixel(j, i, Color.FromArgb(image[(i * width + j) + 28],
                                                                  image[(i * width + j) + 28],
                                                                  image[(i * width + j) + 28]));
                        break;
                    case 1: //Image BW - 1 bit per pixel - packed:
                        // resolution is treated as the pixel count: resolution/8 packed bytes are
                        // unpacked into resolution grey values, which are then laid out row by
                        // row.
                        image1 = new byte[resolution];
                        imageCounter = 0;
                        for (int i = 0; i < resolution / 8; i++)
                        {
                            byte byteToConvert = image[i + 28];
                            for (int j = 0; j < 8; j++)
                            {
                                // Bits are taken least significant first, a set bit becoming white
                                // 255 and a clear bit black 0; byte 0x05 yields 255, 0, 255, 0, 0,
                                // 0, 0, 0.
                                image1[imageCounter] = (byte)(((byteToConvert >> j) & 1) == 1 ? 255 : 0);
                                imageCounter++;
                            }
                        }
                        imageCounter = 0;
                        for (int i = 0; i < height; i++)
                            for (int j = 0; j < width; j++)
                            {
                                img.SetPixel(j, i, Color.FromArgb(image1[imageCounter], image1[imageCounter],
                                                                  image1[imageCounter]));
                                imageCounter++;
                            }
                        break;
                    case 2: //Image BW - 16 grey scales:
                        // Two pixels per byte, starting at index 28 and advancing one byte per
                        // pixel pair across all rows.
                        imageCounter = 28;
                        for (int i = 0; i < height; i++)
                        {
                            int k = 0;
                            for (int j = 0; j < width / 2; j++)
                            {
                                // The high nibble keeps its position, so byte 0x3A gives the left
                                // pixel grey 0x30 (48); levels run from 0 to 240 in steps of 16.
                                byte byteToConvert = (byte)(image[imageCounter] & 0xF0);
                                img.SetPixel(k, i, Color.FromArgb(byteToConvert,
                                                                  byteToConvert,
                                                                  byteToConvert));
                                // The low nibble is moved up four bits, so for 0x3A the right
                                // pixel is 0xA0 (160). With width/2 pairs per row, an odd width
                                // leaves the last column unset.
                                byteToConvert = (byte)(image[imageCounter] & 0x0F);
                                byteToConvert <<= 4;
                                img.SetPixel(k + 1, i, Color.FromArgb(byteToConvert,
                                                                      byteToConvert,
                                                                      byteToConvert));
                                k += 2;
                                imageCounter++;
                            }
                        }
                        break;
                }
                return img;
            }
            catch (Exception ex)
            {
                // Once the bitmap exists, a failure partway through, such as reading past the end
                // of the buffer, returns the partly filled bitmap instead of throwing. Only
                // failures before that point, in header parsing or Bitmap creation, become
                // InvalidSensorImageException.
                if (img != null)
                    return img;
                throw new InvalidSensorImageException("Error in ConvertToBitmap", ex);
            }
        }
        #endregion

        #region "New"
        /// <summary>
        /// Backing field of the ImageFormat property; reading either gives the same value.
        /// </summary>
        public ImageFormat _imageFormat = ImageFormat.Binary;
        /// <summary>
        /// Raised by SendNotification with a SensorNotification and by SendEnrollResult with a
        /// ScanState as UserState.
        /// </summary>
        public event ProgressChangedEventHandler ProgressChanged;

        #endregion
    }
}
