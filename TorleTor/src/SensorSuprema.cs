/*
 * Drives a sensor module that enrolls, verifies, identifies and deletes users from live scans,
 * images or templates, by sending hex command strings over the shared _connection and parsing each
 * fixed-size reply into a SensorRecord. Settings go through WriteParameter and ReadParameter, and
 * SaveParameter also commits them with SaveSystemParameters. Operations that wait on a finger
 * raise the connection's ReadTimeout for one exchange and restore it on every path. Bulk data
 * (templates, images, user lists) comes either as one block on serial links or as checksummed,
 * acknowledged packets, and the first failure of the block path switches this instance to packets
 * for good. Prepare should run first, because it loads _firmwareVer and sets the user input
 * timeout.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Globalization;
using System.Drawing.Imaging;
using System.Drawing;
using System.Threading;

namespace TorleTor {
    /// <summary>
    /// Concrete Sensor that maps each abstract operation onto a command string for this module's
    /// protocol.
    /// </summary>
    public class SensorSuprema : Sensor {
        /// <summary>
        /// Length passed to every header-sized read; every reply and every extended packet header
        /// is read with this length.
        /// </summary>
        const int SensorPacketSize = 13;
        /// <summary>
        /// Value sent by Prepare as the user input timeout, and also the trailing byte appended to
        /// outgoing templates and images and checked at the end of incoming data blocks.
        /// </summary>
        const int DefaultUserInputTimeout = 10;
        /// <summary>
        /// Default maxPacketSize for extended transfers when the caller gives none.
        /// </summary>
        private const int ExCommandPacketSize = 512;
        public const int TemplateSize = 384;

        /// <summary>
        /// Starts at 30 and changes only through a successful SetUserInputTimeout, so it stays 30
        /// until Prepare runs.
        /// </summary>
        private int _userInputTimeout = 30;
        /// <summary>
        /// Once true, template and image reads skip the block path and use the packet path for the
        /// rest of this object's life.
        /// </summary>
        private bool _useExtendedMode;
        /// <summary>
        /// Lets ApplySettings skip writing the free scan state; the constructor turns it on.
        /// </summary>
        public bool ChangeFreeScan { get; set; }
        /// <summary>
        /// Firmware version text from LoadVersion, in the form "8.7" built from two reply
        /// characters; the packet path compares it with "1.8" only after a cancel.
        /// </summary>
        private string _firmwareVer;

        #region .ctor
        /// <summary>
        /// Wraps the given connection through the factory and links it back to this sensor before
        /// any command is sent.
        /// </summary>
        public SensorSuprema(Connection connection, ProtocolType protocolType) {
            _connection = ConnectionFactory.CreateConnection(connection);
            _connection.Owner = this;
            ChangeFreeScan = true;
            SetProtocol(protocolType, 1);
        }
        #endregion
        #region Overrides
        /// <summary>
        /// Sends a fixed command that needs no arguments and returns the parsed reply, with no wait
        /// for user input.
        /// </summary>
        public override SensorRecord CancelCommand() {
            //Command String 
            string commandString = "6000000000000000000000";
            //Send Command and Receive Result 
            string recResult = _connection.SendCommandAndGetResult(commandString, SensorPacketSize);
            //Parse Command Result 
            return SensorRecord.Parse(recResult);
        }
        /// <summary>
        /// Doubles as a reachability probe: FindBaudRate and WaitForSensorToBeReady ignore the
        /// return value and only care whether the exchange throws.
        /// </summary>
        public override bool IsBusy() {
            //Command String 
            string commandString = "0400000000000000000000";
            //Send Command and Receive Result 
            string recResult = _connection.SendCommandAndGetResult(commandString, SensorPacketSize);
            //Parse Command Result 
            SensorRecord recParse = SensorRecord.Parse(recResult);
            // A first reply that is not Success gets one more try after stale input is flushed;
            // the second reply is used whatever its state.
            if (recParse.ScanState != ScanState.Success) {
                _connection.ClearInputBuffer();

                //Send Command and Receive Result 
                recResult = _connection.SendCommandAndGetResult(commandString, SensorPacketSize);

                //Parse Command Result 
                recParse = SensorRecord.Parse(recResult);
            }
            // Busy is reported only when the reply's Param is exactly 52; any other value,
            // including a failed second try, yields false.
            if (recParse.Param == 52)
                return true;
            return false;
        }
        /// <summary>
        /// Reads the enroll mode from the module, builds one "05" command with the id and option
        /// flag, and runs one or two scan exchanges to suit the mode, sending notifications and
        /// step results as it goes.
        /// </summary>
        public override SensorRecord EnrollByScan(int id, EnrollOptions enrollOption) {
            SensorEnrollMode enrollMode = GetEnrollMode();
            int retryCounter = 0;
            // Polls up to 49 more times while the module reports None; if it is still None, the
            // default case below throws HardwareException.
            while (enrollMode == SensorEnrollMode.None && ++retryCounter < 50) {
                enrollMode = GetEnrollMode();
            }

            // Maps the option to the two-character flag at the end of the command; options not
            // listed, including None, send "00".
            string enrollFlag;
            switch (enrollOption) {
                case EnrollOptions.Add_New:
                    enrollFlag = "71";
                    break;
                case EnrollOptions.Auto_ID:
                    enrollFlag = "79";
                    break;
                case EnrollOptions.Continue:
                    enrollFlag = "74";
                    break;
                case EnrollOptions.Check_ID:
                    enrollFlag = "70";
                    break;
                case EnrollOptions.Check_Finger:
                    enrollFlag = "84";
                    break;
                default:
                    enrollFlag = "00";
                    break;
            }
            string strID = FormatID(id);
            // Example: id 5 with Add_New gives "05" + FormatID(5) + "00000000" + "71".
            string commandString = "05" + strID + "00000000" + enrollFlag;
            SendNotification(SensorNotification.PunchSensor);
            SensorRecord recParse;

            // The enroll mode read from the module, not the caller, decides how many scans are
            // needed.
            switch (enrollMode) {
                case SensorEnrollMode.OneTime: {
                        SetEnrollSteps(1);
                        //Send Command and Receive Result 
                        recParse = SensorRecord.Parse(SendCommandAndGetResultWithUserInputTimeout(commandString, SensorPacketSize));

                        SendNotification(SensorNotification.GetYourHandFromSensor);
                        SendEnrollResult(recParse.ScanState, 1);
                        return recParse;
                    }
                // In these modes one command yields two replies; the second is read without
                // sending anything, and a failed first scan stops after one step.
                case SensorEnrollMode.TwoTime:
                case SensorEnrollMode.TwoTemplates: {
                        SetEnrollSteps(2);
                        //Send Command and Receive Result 
                        recParse = SensorRecord.Parse(SendCommandAndGetResultWithUserInputTimeout(commandString, SensorPacketSize));
                        SendEnrollResult(recParse.ScanState, 1);
                        if (recParse.ScanState != ScanState.Success) {
                            SendNotification(SensorNotification.GetYourHandFromSensor);
                            return recParse;
                        }
                        // Only sent after a successful first scan, before waiting on the second
                        // reply with the same extended timeout.
                        SendNotification(SensorNotification.GetYourHandAndPunchAgain);

                        //Get Result 
                        recParse = SensorRecord.Parse(GetResultWithUserInputTimeout(SensorPacketSize));
                        SendEnrollResult(recParse.ScanState, 2);
                        return recParse;
                    }
                // In these modes the second scan needs its own command, resent with the fixed "74"
                // flag whatever option the caller chose.
                case SensorEnrollMode.TwoTimeWith2Request:
                case SensorEnrollMode.TwoTemplatesWith2Request: {
                        SetEnrollSteps(2);
                        //Send Command and Receive Result 
                        recParse = SensorRecord.Parse(SendCommandAndGetResultWithUserInputTimeout(commandString, SensorPacketSize));
                        SendEnrollResult(recParse.ScanState, 1);
                        if (recParse.ScanState == ScanState.Success) {
                            // Reuses the same id; only the trailing flag changes, and it matches
                            // the one used for EnrollOptions.Continue.
                            commandString = "05" + strID + "0000000074";
                            SendNotification(SensorNotification.GetYourHandAndPunchAgain);

                            //Send Command and Receive Result 
                            recParse = SensorRecord.Parse(SendCommandAndGetResultWithUserInputTimeout(commandString, SensorPacketSize));
                            SendEnrollResult(recParse.ScanState, 2);
                            return recParse;
                        }
                        return recParse;
                    }
                default:
                    throw new HardwareException("Unknown SensorEnrollMode");
            }
        }

        /// <summary>
        /// Packs the bitmap into the module's image layout, header and trailing byte included, then
        /// enrolls through the byte overload.
        /// </summary>
        public override SensorRecord EnrollByImage(int id, EnrollOptions enrollOption, Bitmap bitmap, ImageFormat imageFormat) {
            byte[] imageData = ConvertToImageData(bitmap, imageFormat);
            return EnrollByImage(id, enrollOption, imageData);
        }


        /// <summary>
        /// Sends an "06" command with the image length and option flag, then the raw image, and
        /// waits up to the user input timeout for one reply.
        /// </summary>
        public override SensorRecord EnrollByImage(int id, EnrollOptions enrollOption, byte[] imageData) {
            string strEnrollOption = string.Empty;
            switch (enrollOption) {
                case EnrollOptions.Add_New:
                    strEnrollOption = "71";
                    break;
                case EnrollOptions.Auto_ID:
                    strEnrollOption = "79";
                    break;
                case EnrollOptions.Continue:
                    strEnrollOption = "74";
                    break;
                case EnrollOptions.Check_ID:
                    strEnrollOption = "70";
                    break;
                case EnrollOptions.None:
                    strEnrollOption = "00";
                    break;
                default:
                    strEnrollOption = "00";
                    break;
            }
            string strID = FormatID(id);
            string commandString = string.Empty;
            // The length sent is one less than the array because imageData must end with one extra
            // trailing byte, as ConvertToImageData produces; e.g. a 73757-byte array is announced
            // as 73756.
            commandString = "06" + strID + Format(imageData.Length - 1) + strEnrollOption;
            _connection.SendCommand(commandString);
            _connection.SendData(imageData);

            // The raised timeout covers only the reply read; the original is restored both on
            // success and before an exception is rethrown.
            int orgReadTimeout = _connection.ReadTimeout;
            _connection.ReadTimeout = GetUserInputTimeout();
            byte[] recResult;
            try {
                string recResultS = _connection.GetResult(out recResult, SensorPacketSize);
                _connection.ReadTimeout = orgReadTimeout;
            } catch {
                _connection.ReadTimeout = orgReadTimeout;
                throw;
            }
            return SensorRecord.Parse(recResult);
        }
        /// <summary>
        /// Identification waits for a finger, so it goes through the user input timeout path, which
        /// also performs the cancel handshake.
        /// </summary>
        public override SensorRecord Identify() {
            //Command String 
            string commandString = "11000000000000000000";
            return SensorRecord.Parse(SendCommandAndGetResultWithUserInputTimeout(commandString, SensorPacketSize));
        }
        /// <summary>
        /// Like Identify but against one id; the rest of the command is zero-filled.
        /// </summary>
        public override SensorRecord Verify(int id) {
            string strID = FormatID(id);
            //Command String 
            string commandString = "08" + strID + "0000000000";
            return SensorRecord.Parse(SendCommandAndGetResultWithUserInputTimeout(commandString, SensorPacketSize));
        }
        /// <summary>
        /// Deletion by scan uses the normal ReadTimeout, not the user input timeout.
        /// </summary>
        public override SensorRecord DeleteByScan() {
            //Command String 
            string commandString = "1E000000000000000000";
            //Send Command and Receive Result 
            string recResult = _connection.SendCommandAndGetResult(commandString, SensorPacketSize);

            //Parse Command Result 
            return SensorRecord.Parse(recResult);
        }
        public override SensorRecord DeleteByID(int id) {
            string strUserID = FormatID(id);
            //Command String 
            string commandString = "16" + strUserID + "0000000000";
            //Send Command and Receive Result 
            string recResult = _connection.SendCommandAndGetResult(commandString, SensorPacketSize);

            //Parse Command Result 
            return SensorRecord.Parse(recResult);
        }
        /// <summary>
        /// Sends the "16" delete command with the template index in the size field and "70" as the
        /// flag, unlike DeleteByID which zero-fills them.
        /// </summary>
        public override SensorRecord DeleteTemplate(int id, int index) {
            string strUserID = FormatID(id);
            string strIndex = Format(index);
            //Command String 
            string commandString = "16" + strUserID + strIndex + "70";
            //Send Command and Receive Result 
            string recResult = _connection.SendCommandAndGetResult(commandString, SensorPacketSize);
            //Parse Command Result 
            return SensorRecord.Parse(recResult);
        }
        /// <summary>
        /// Locates the template by matching it against the user's stored ones, then deletes that
        /// one by index.
        /// </summary>
        public override SensorRecord DeleteTemplate(int id, byte[] template) {
            SensorRecord result = VerifybyTemplate(id, template);
            if (result.ScanState == ScanState.Success) {
                // On a successful match the reply's Size field is taken as the matched template's
                // index.
                return DeleteTemplate(id, result.Size);
            }
            return result;
        }
        public override SensorRecord DeleteAllTemplates() {
            //Command String 
            string commandString = "17000000000000000000";
            //Send Command and Receive Result 
            string recResult = _connection.SendCommandAndGetResult(commandString, SensorPacketSize);
            //Parse Command Result 
            return SensorRecord.Parse(recResult);
        }
        /// <summary>
        /// Sends the same "17" command string as DeleteAllTemplates.
        /// </summary>
        public override SensorRecord DeleteAllUsers() {
            //Command String 
            string commandString = "17000000000000000000";
            //Send Command and Receive Result 
            string recResult = _connection.SendCommandAndGetResult(commandString, SensorPacketSize);
            return SensorRecord.Parse(recResult);
        }
        /// <summary>
        /// Always uses the extended packet path, unlike template and image reads, which may try the
        /// block path first.
        /// </summary>
        public override List<SensorUser> GetUserIDList(ProgressBar progressBar) {
            return GetUserIDsEx(progressBar);
        }

        public override List<SensorUser> GetUserIDList() {
            return GetUserIDList(null);
        }

        /// <summary>
        /// Runs synchronously with the default packet size and no progress bar; the result comes
        /// back through users.
        /// </summary>
        public override bool GetUserIdListAsync(out List<SensorUser> users)
        {
            return GetUserIDsExAsync(ExCommandPacketSize, null, out users);
        }

        /// <summary>
        /// On serial links the block read is tried first; any exception from it sets
        /// _useExtendedMode and falls through to the packet read, so later calls go straight there.
        /// </summary>
        public override List<byte[]> GetUserTemplates(int id, ProgressBar progressBar) {
            if (_connection is SerialConnection && !_useExtendedMode) {
                try {
                    return GetTemplates(id);
                } catch {
                    // The exception is swallowed; the packet read below answers the same request.
                    _useExtendedMode = true;
                }
            }
            return GetTemplatesEx(id, progressBar);
        }

        public override List<byte[]> GetUserTemplates(int id) {
            return GetUserTemplates(id, null);
        }

        /// <summary>
        /// Returns the raw value of parameter 115; IsEmpty relies on it being zero for an empty
        /// module.
        /// </summary>
        public override int GetEnrolledFingerprintTemplatesCount() {
            return ReadParameter(115);
        }

        public override int GetAvailableFingerprintTemplatesCount() {
            return ReadParameter(116);
        }

        /// <summary>
        /// Sends an "19" query for one user and maps the reply: Not_Found gives 0, Exist_ID gives
        /// the count carried in Size, any other state gives -1.
        /// </summary>
        public override int GetUserTemplatesCount(int id) {
            string strUserID = FormatID(id);
            string commandString = string.Empty;
            commandString = "19" + strUserID + "0000000000";
            string recResult = _connection.SendCommandAndGetResult(commandString, SensorPacketSize);
            SensorRecord recParse = SensorRecord.Parse(recResult);
            if (recParse.ScanState == ScanState.Not_Found)
                return 0;
            if (recParse.ScanState == ScanState.Exist_ID)
                return recParse.Size;
            return -1;
        }

        /// <summary>
        /// Sends an "07" command with the id, template length and option flag, then the template
        /// plus one trailing byte, and reads one reply with the normal timeout.
        /// </summary>
        public override SensorRecord EnrollByTemplate(int id, byte[] template, EnrollOptions enrollOption) {
            string strEnrollOption = string.Empty;
            switch (enrollOption) {
                case EnrollOptions.Add_New:
                    strEnrollOption = "71";
                    break;
                case EnrollOptions.Auto_ID:
                    strEnrollOption = "79";
                    break;
                case EnrollOptions.Continue:
                    strEnrollOption = "74";
                    break;
                case EnrollOptions.Check_ID:
                    strEnrollOption = "70";
                    break;
                case EnrollOptions.Check_Finger:
                    strEnrollOption = "84";
                    break;
                default:
                    strEnrollOption = "00";
                    break;
            }

            string strUserID = FormatID(id);
            // Taken before the resize, so the announced size excludes the appended byte; e.g. a
            // 384-byte template is announced as 384 and 385 bytes are sent.
            string strTemplateSize = Format(template.Length);
            string commandString = "07" + strUserID + strTemplateSize + strEnrollOption;

            // Array.Resize makes a new array and rebinds only the local parameter, so the caller's
            // template is left unchanged.
            Array.Resize(ref template, template.Length + 1);
            template[template.Length - 1] = DefaultUserInputTimeout;

            _connection.SendCommand(commandString);
            _connection.SendData(template);
            return SensorRecord.Parse(_connection.GetResult(SensorPacketSize));
        }

        /// <summary>
        /// Gets an image by the block path on serial links unless it already failed, otherwise by
        /// the packet path; a block read that succeeds but returns null is passed on as null
        /// without trying the packet path.
        /// </summary>
        public override byte[] GetFingerPrintImage(ProgressBar progressBar) {
            bool isGot = false;
            byte[] retVal = null;
            if (_connection is SerialConnection && !_useExtendedMode) {
                try {
                    retVal = GetImage(progressBar);
                    isGot = true;
                } catch {
                    _useExtendedMode = true;
                }
            }
            // Reached when the connection is not serial, the extended mode flag was already set,
            // or the block read just threw.
            if (!isGot) {
                retVal = GetImageEx(progressBar);
                isGot = true;
            }
            if (isGot && retVal != null) return retVal;
            return null;
        }

        public override byte[] GetFingerPrintImage() {
            return GetFingerPrintImage(null);
        }

        /// <summary>
        /// Parameter 108 holds the image format; the raw value is cast to the enum.
        /// </summary>
        public override ImageFormat GetImageFormat() {
            return (ImageFormat)ReadParameter(108);
        }

        public override bool SetImageFormat(ImageFormat format) {
            return WriteParameter(108, (int)format) == ScanState.Success;
        }

        /// <summary>
        /// Rounds the request down to the nearest supported rate, stores the matching code in
        /// module parameter storage, resets the module without waiting for a reply, switches the
        /// local port to the new rate, then polls until the module answers.
        /// </summary>
        public override bool SetBaudRate(int baudRate) {
            int newBaudrateValue = (int)BaudRateParameter.Baud9600;
            // Example: 50000 is below 57600 but at least 38400, so it becomes 38400; anything
            // under 19200, zero and negatives included, becomes 9600.
            if (baudRate >= (int)BaudRate.Baud115200) {
                baudRate = (int)BaudRate.Baud115200;
                newBaudrateValue = (int)BaudRateParameter.Baud115200;
            } else if (baudRate >= (int)BaudRate.Baud57600) {
                baudRate = (int)BaudRate.Baud57600;
                newBaudrateValue = (int)BaudRateParameter.Baud57600;
            } else if (baudRate >= (int)BaudRate.Baud38400) {
                baudRate = (int)BaudRate.Baud38400;
                newBaudrateValue = (int)BaudRateParameter.Baud38400;
            } else if (baudRate >= (int)BaudRate.Baud19200) {
                baudRate = (int)BaudRate.Baud19200;
                newBaudrateValue = (int)BaudRateParameter.Baud19200;
            } else {
                baudRate = (int)BaudRate.Baud9600;
                newBaudrateValue = (int)BaudRateParameter.Baud9600;
            }

            // If writing or committing the parameter fails, nothing else changes and false is
            // returned; the local baud rate is only switched after a successful save.
            bool isSaved = SaveParameter((int)ModuleParameter.Baudrate, newBaudrateValue);
            if (isSaved) {
                // The reset is sent without reading a reply, and the local rate changes right
                // after, so the module is next reached at the new rate.
                ResetModule(false);
                _connection.BaudRate = baudRate;
                WaitForSensorToBeReady();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Resets and waits for a reply before returning; the result of WaitForSensorToBeReady is
        /// not checked, and the 100 ms pause always follows.
        /// </summary>
        public override void Restart() {
            ResetModule(true);
            WaitForSensorToBeReady();
            Thread.Sleep(100);
        }

        /// <summary>
        /// Tries each rate in this fixed order and returns the first one at which IsBusy completes
        /// without an exception, or 0 when none does.
        /// </summary>
        public override int FindBaudRate() {
            int[] baudRates = { (int)BaudRate.Baud57600, (int)BaudRate.Baud9600, (int)BaudRate.Baud115200, (int)BaudRate.Baud38400, (int)BaudRate.Baud19200 };

            for (int i = 0; i < baudRates.Length; i++) {
                _connection.BaudRate = baudRates[i];
                int j = 0;
                while (true) {
                    try {
                        IsBusy();
                        return baudRates[i];
                    } catch {
                        j++;
                        // Each rate gets RetryCount failed probes before moving on; the loop only
                        // ends on failure when RetryCount is at least 1.
                        if (j == _connection.RetryCount) {
                            break;
                        }
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Accepts only 1 to 20; the module stores the value offset by 48, so 10 is written as 58,
        /// and the local field changes only if the write succeeds.
        /// </summary>
        public override bool SetUserInputTimeout(int timeOut) {
            if (timeOut < 1 ||  timeOut > 20) return false;
            if (WriteParameter(98, timeOut + 48) == ScanState.Success) {
                _userInputTimeout = timeOut;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Saves the rotate mode to parameter 119 and commits it, unlike SetRotateImage, which
        /// writes the same parameter without committing.
        /// </summary>
        public override bool SetRotateImageState(bool rotateImage) {
            int newRotateImageStateValue = (int)(rotateImage ? RotateImageMode.UpsideDownImage : RotateImageMode.UprightImage);
            return SaveParameter(119, newRotateImageStateValue);
        }

        /// <summary>
        /// Matches the given template against user id on the module and returns the reply;
        /// DeleteTemplate reads the matched index from its Size.
        /// </summary>
        public override SensorRecord VerifybyTemplate(int id, byte[] template) {
            string strUserID = FormatID(id);
            // Resizing first, then announcing Length - 1, gives the original length, the same
            // result as EnrollByTemplate; the caller's array is not modified.
            Array.Resize(ref template, template.Length + 1);
            template[template.Length - 1] = DefaultUserInputTimeout;
            string commandString = "10" + strUserID + Format(template.Length - 1) + "00";
            _connection.SendCommand(commandString);
            _connection.SendData(template);
            return SensorRecord.Parse(_connection.GetResult(SensorPacketSize));
        }

        /// <summary>
        /// Buckets the angle in steps of 15: up to 15 gives 0x31, up to 30 gives 0x32, and so on to
        /// 0x36 at 90; angles above 90 keep the initial 0x31. Example: 40 falls in the third
        /// bucket, 0x33.
        /// </summary>
        public override bool SetRotation(int degree) {
            int newRotateImageValue = 0x31;
            if (degree <= 15)
                newRotateImageValue = 0x31;
            else if (degree <= 30)
                newRotateImageValue = 0x32;
            else if (degree <= 45)
                newRotateImageValue = 0x33;
            else if (degree <= 60)
                newRotateImageValue = 0x34;
            else if (degree <= 75)
                newRotateImageValue = 0x35;
            else if (degree <= 90)
                newRotateImageValue = 0x36;
            return SaveParameter(120, newRotateImageValue);
        }

        /// <summary>
        /// Free scan counts as on only when parameter 132 reads exactly 0x31; any other value reads
        /// as off.
        /// </summary>
        public override bool GetFreeScanState() {
            return ReadParameter(132) == 0x31;
        }

        /// <summary>
        /// Writes 0x31 or 0x30 without committing it with SaveSystemParameters.
        /// </summary>
        public override bool SetFreeScanState(bool enable) {
            int param = enable ? 0x31 : 0x30;
            return WriteParameter(132, param) == ScanState.Success;
        }

        /// <summary>
        /// EnrollByScan polls this to choose its flow; a raw value outside the enum is still cast
        /// and then reaches that method's default case.
        /// </summary>
        public override SensorEnrollMode GetEnrollMode() {
            return (SensorEnrollMode)ReadParameter(101);
        }
        public override FastMode GetFastMode() {
            return (FastMode)ReadParameter(147);
        }

        public override bool SetFastMode(FastMode fastMode) {
            return WriteParameter(147, (int)fastMode) == ScanState.Success;
        }

        public override EnrollDisplacementMode GetEnrollDisplacementMode() {
            return (EnrollDisplacementMode)ReadParameter(138);
        }

        public override bool SetEnrollDisplacementMode(EnrollDisplacementMode enrollDisplacementMode) {
            return WriteParameter(138, (int)enrollDisplacementMode) == ScanState.Success;
        }

        public override FreeScanDelayMode GetFreeScanDelayMode() {
            return (FreeScanDelayMode)ReadParameter(145);
        }

        public override bool SetFreeScanDelaytMode(FreeScanDelayMode freeScanDelayMode) {
            return WriteParameter(145, (int)freeScanDelayMode) == ScanState.Success;
        }

        public override MatchingTimeoutMode GetMatchingTimeoutMode() {
            return (MatchingTimeoutMode)ReadParameter(136);
        }

        public override bool SetMatchingTimeoutMode(MatchingTimeoutMode matchingTimeoutMode) {
            return WriteParameter(136, (int)matchingTimeoutMode) == ScanState.Success;
        }

        public override RotateImageMode GetRotateImageMode() {
            return (RotateImageMode)ReadParameter(119);
        }

        public override bool SetRotateImage(RotateImageMode rotateImageMode) {
            return WriteParameter(119, (int)rotateImageMode) == ScanState.Success;
        }

        public override LighteningCondition GetLighteningCondition() {
            return (LighteningCondition)ReadParameter(144);
        }

        public override bool SetLighteningCondition(LighteningCondition lightMode) {
            return WriteParameter(144, (int)lightMode) == ScanState.Success;
        }

        public override bool SetEnrollMode(SensorEnrollMode enrollMode) {
            return WriteParameter(101, (int)enrollMode) == ScanState.Success;
        }
        /// <summary>
        /// Issues a parameter read each call; true only when the enrolled count reads exactly zero.
        /// </summary>
        public override bool IsEmpty() {
            return GetEnrolledFingerprintTemplatesCount() == 0;
        }

        /// <summary>
        /// Must run before any operation that needs the version or the shorter timeout: LoadVersion
        /// sets _firmwareVer and SensorVersion, then the type is read, and the user input timeout
        /// is lowered from 30 to 10.
        /// </summary>
        public override void Prepare() {
            LoadVersion();
            LoadSensorType();
            SetUserInputTimeout(DefaultUserInputTimeout);
        }

        /// <summary>
        /// Pushes the base class's ImageFormat and IsFreeScan values to the module; free scan is
        /// written only when ChangeFreeScan is set.
        /// </summary>
        public override void ApplySettings() {
            SetImageFormat(ImageFormat);
            if ( ChangeFreeScan )
                SetFreeScanState(IsFreeScan);
        }

        public override byte[] GetUserTemplate(int id, int templateIndex) {
            return GetUserTemplate(id, templateIndex, null);
        }

        public override byte[] GetUserTemplate(int id, int templateIndex, ProgressBar progressBar) {
            return GetUserTemplate(id, templateIndex, ExCommandPacketSize, progressBar);
        }

        /// <summary>
        /// Packs the template index into the upper 16 bits and the packet size into the lower 16,
        /// and passes that as maxPacketSize with flag 1. Example: index 2 with 512 gives 131072 +
        /// 512 = 131584.
        /// </summary>
        public override byte[] GetUserTemplate(int id, int templateIndex, int maxPacketSize, ProgressBar progressBar) {
            templateIndex = templateIndex << 16;
            int data = templateIndex + maxPacketSize;
            List<byte[]> retVal = GetTemplatesEx(id, data, 1, progressBar);
            // Returns only the first chunk; if the module returns no data the list is empty and
            // indexing it throws.
            return retVal[0];
        }

        public override byte[] GetUserTemplate(int id, int templateIndex, int maxPacketSize) {
            return GetUserTemplate(id, templateIndex, maxPacketSize, null);
        }
        #endregion
        #region Privates
        /// <summary>
        /// Reads the user ids as a block: the reply's Param is the id count, followed by four bytes
        /// per id and one trailing byte.
        /// </summary>
        private List<int> GetUserIDs() {
            //Command String 
            string commandString = "18" + "00000000" + "0000000000";
            //Send Command and Receive Result 
            string recResult = _connection.SendCommandAndGetResult(commandString, SensorPacketSize);
            //Parse Command Result 
            SensorRecord recParse = SensorRecord.Parse(recResult);
            //Get Result 
            byte[] ret;
            // Example: Param 3 asks for 3 * 4 + 1 = 13 bytes.
            _connection.GetResult(out ret, recParse.Param * 4 + 1);
            // A trailing byte other than DefaultUserInputTimeout rejects the whole block, carrying
            // the raw bytes as text in the exception.
            if (ret[ret.Length - 1] != DefaultUserInputTimeout) throw new InvalidRecordException(Encoding.GetEncoding(1252).GetString(ret));
            Array.Resize(ref ret, ret.Length - 1);
            List<int> retVal = new List<int>(recParse.Param * 4);
            // Each id is four bytes passed to ReverseBytesOrderAndConvertToHexString at its last
            // byte offset, and the resulting text is parsed as a decimal number.
            for (int i = 0; i < ret.Length - 1; i += 4) {
                retVal.Add(Convert.ToInt32(SensorRecord.ReverseBytesOrderAndConvertToHexString(ret, i + 3)));
            }
            return retVal;
        }

        /// <summary>
        /// Sends a command and waits for a reply that depends on the user, with ReadTimeout raised
        /// to GetUserInputTimeout for this exchange only.
        /// </summary>
        private byte[] SendCommandAndGetResultWithUserInputTimeout(string command, int resultLength) {
            try {
                // This base class flag stays true only while the exchange runs; the finally block
                // clears it even when an exception escapes.
                _isInSendCommandAndGetResultWithUserInputTimeout = true;
                int orgReadTimeout = _connection.ReadTimeout;
                _connection.ReadTimeout = GetUserInputTimeout();
                byte[] recResult;
                try {
                    string recResultS = _connection.SendCommandAndGetResult(command, out recResult, resultLength);
                    _connection.ReadTimeout = orgReadTimeout;
                } catch (Exception e) {
                    _connection.ReadTimeout = orgReadTimeout;
                    // On cancellation the module is also told to stop: a cancel command is sent,
                    // and if it reports Canceled, one more pending reply is read so it is not left
                    // in the input buffer.
                    if (e is OperationCanceledException) {
                        string recResultS1 = _connection.SendCommandAndGetResult("60000000000000000000", SensorPacketSize);
                        SensorRecord recParse1 = SensorRecord.Parse(recResultS1);
                        if (recParse1.ScanState == ScanState.Canceled) {
                            recResultS1 = _connection.GetResult(SensorPacketSize);
                            recParse1 = SensorRecord.Parse(recResultS1);
                            if (recParse1.ScanState == ScanState.Success)
                                throw;
                        }
                    }
                    // Every path through this handler rethrows the original exception, after the
                    // cancel handshake when there was one.
                    throw;
                }
                return recResult;
            } finally {
                _isInSendCommandAndGetResultWithUserInputTimeout = false;
            }
        }
        /// <summary>
        /// Same timeout and cancel handling as SendCommandAndGetResultWithUserInputTimeout, but it
        /// only reads, for a second reply to a command that was already sent.
        /// </summary>
        private byte[] GetResultWithUserInputTimeout(int resultLength) {
            try {
                _isInSendCommandAndGetResultWithUserInputTimeout = true;
                int orgReadTimeout = _connection.ReadTimeout;
                _connection.ReadTimeout = GetUserInputTimeout();
                byte[] recResult;
                try {
                    string recResultS = _connection.GetResult(out recResult, resultLength);
                    _connection.ReadTimeout = orgReadTimeout;
                } catch (Exception e) {
                    _connection.ReadTimeout = orgReadTimeout;
                    if (e is OperationCanceledException) {
                        string recResultS1 = _connection.SendCommandAndGetResult("60000000000000000000", SensorPacketSize);
                        SensorRecord recParse1 = SensorRecord.Parse(recResultS1);
                        if (recParse1.ScanState == ScanState.Canceled) {
                            recResultS1 = _connection.GetResult(SensorPacketSize);
                            recParse1 = SensorRecord.Parse(recResultS1);
                            if (recParse1.ScanState == ScanState.Success)
                                throw;
                        }
                    }
                    throw;
                }
                return recResult;
            } finally {
                _isInSendCommandAndGetResultWithUserInputTimeout = false;
            }
        }
        /// <summary>
        /// Runs a packet transfer: sends a header with the packet size and flag, then reads packets
        /// (header, body, 4-byte checksum) and acknowledges each, gathering bodies into one buffer.
        /// Returns null when the module reports zero size.
        /// </summary>
        private byte[] SendCommandAndGetResultExtended(string command, int maxPacketSize, int flag, ProgressBar progressBar, bool CalculateDataSizeInExMode, out int ExModePacketSize) {
            // Example: command "8600000000" with 512 and flag 0 gives "8600000000" + Format(512) +
            // FormatFlag(0).
            string CommandHead = command + Format(maxPacketSize) + FormatFlag(flag);

            int err = 0;
            bool IsFirstPacket = true;
            // Cleared at the start of each transfer and read after each packet's UI pump, so a
            // cancel applies only to the current transfer.
            _operationCanceled = false;
            ExModePacketSize = 0;
            while (true) {
                try {
                    string recResultS = _connection.SendCommandAndGetResult(CommandHead, SensorPacketSize);
                    SensorRecord recParse = SensorRecord.Parse(recResultS);

                    if (recParse.ScanState == ScanState.Success) {
                        // Zero size means nothing to send; callers map null to an empty list or
                        // pass it on.
                        if (recParse.Size == 0) {
                            return null;
                        }
                        if (progressBar != null) {
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        }
                        byte[] overAllResult;
                        // For template reads the size field packs a count and a chunk size.
                        // Example: Size 0x00020180 gives a chunk size of 0x180 = 384 and a buffer
                        // of 2 * 384 = 768 bytes.
                        if (CalculateDataSizeInExMode) {
                            ExModePacketSize = recParse.Size & 0xffff;
                            overAllResult = new byte[(recParse.Size >> 16) * ExModePacketSize];
                        } else {
                            overAllResult = new byte[recParse.Size];
                        }
                        int ResultIndex = 0;
                        int packetCounter = 0;
                        // The error counter err is shared with the outer loop, so retries from
                        // both loops count toward one RetryCount limit.
                        while (true) {
                            try {
                                string recResult = _connection.GetResult(SensorPacketSize);
                                ZkSensorRecordEx packetHeader = ZkSensorRecordEx.Parse(recResult);
                                if (IsFirstPacket && progressBar != null) {
                                    progressBar.Maximum = (int)packetHeader.NumberOfDataPackets;
                                    IsFirstPacket = false;
                                }
                                byte[] temp;
                                // Set to different values so a packet whose body or checksum read
                                // is short fails the comparison and is rejected.
                                uint DataCheckSum = 2;
                                uint RemoteDataCheckSum = 1;
                                _connection.GetResult(out temp, (int)packetHeader.SizeOfDataBody);
                                if (temp.Length == packetHeader.SizeOfDataBody) {
                                    byte[] cs;
                                    _connection.GetResult(out cs, 4);
                                    if (cs.Length == 4) {
                                        // Checksum is a little-endian 32-bit sum of the body
                                        // bytes. Example: body 0x01, 0x02, 0xFF sums to 258,
                                        // matched by checksum bytes 0x02, 0x01, 0x00, 0x00.
                                        RemoteDataCheckSum = cs[0] | ((uint)cs[1] << 8) | ((uint)cs[2] << 16) | ((uint)cs[3] << 24);
                                        DataCheckSum = 0;
                                        for (int i = 0; i < packetHeader.SizeOfDataBody; i++)
                                            DataCheckSum += temp[i];
                                    }
                                }

                                // Pumps pending Windows Forms messages between packets, which
                                // keeps the UI responsive and lets _operationCanceled change
                                // before it is read below.
                                Application.DoEvents();

                                string packetAck;

                                // "82" rejects the packet and "83" accepts it. A cancel is only
                                // honoured when _firmwareVer compares at or above "1.8"; the
                                // version string is read only when a cancel is pending.
                                if (DataCheckSum != RemoteDataCheckSum || _operationCanceled && !(0 > _firmwareVer.CompareTo("1.8")))
                                    packetAck = "82";
                                else
                                    packetAck = "83";
                                // The acknowledgement reuses the command prefix, including any id,
                                // so the module can tell which transfer it belongs to.
                                _connection.SendCommand(command + "00000000" + packetAck);

                                if (_operationCanceled && !(0 > _firmwareVer.CompareTo("1.8")))
                                    throw new OperationCanceledException();
                                // A rejected packet leaves through the inner catch to the outer
                                // one, which flushes input and resends the whole request, so the
                                // transfer restarts from its first packet.
                                if (packetAck == "82")
                                    throw new InvalidRecordException(string.Empty);

                                // Bodies are appended in arrival order; a module that sends more
                                // bytes than the announced size makes this copy throw.
                                temp.CopyTo(overAllResult, ResultIndex);
                                ResultIndex += temp.Length;
                                packetCounter++;
                                if (progressBar != null)
                                    progressBar.Value = packetCounter;
                                // Finishes when the count reaches the total in the current packet
                                // header.
                                if (packetCounter == packetHeader.NumberOfDataPackets) {
                                    break;
                                }
                            } catch (Exception exc) {
                                // Other errors, such as a read timeout, count as a failure and the
                                // loop waits for the next packet without sending an
                                // acknowledgement.
                                if (exc is OperationCanceledException || exc is InvalidRecordException)
                                    throw;

                                err++;
                                if (err < _connection.RetryCount)
                                    continue;
                                throw new InvalidDataInRecordException("");
                            }
                        }
                        return overAllResult;
                    }
                    throw new InvalidDataInRecordException("");
                } catch (Exception exc) {
                    if (exc is OperationCanceledException)
                        throw;
                    // Any failure other than a cancel, including a non-success header reply,
                    // resends the request after flushing input, until RetryCount is used up.
                    err++;
                    if (err < _connection.RetryCount)
                        _connection.ClearInputBuffer();
                    else
                        throw new InvalidDataInRecordException("");
                }
            }
        }

        /// <summary>
        /// Decodes the packet transfer's user list: each user is eight bytes, with a four-byte id
        /// and two packed setting bytes; the other two bytes are not read.
        /// </summary>
        private List<SensorUser> GetUserIDsEx(int maxPacketSize, ProgressBar progressBar) {
            int ExModePacketSize;
            byte[] ret = SendCommandAndGetResultExtended("8600000000", maxPacketSize, 0, progressBar, false, out ExModePacketSize);
            if (ret == null) return new List<SensorUser>();
            // Bytes from an incomplete last record make its indexing throw, and the empty catch
            // below drops that record.
            List<SensorUser> retVal = new List<SensorUser>(ret.Length / 8);
            for (int i = 0; i < ret.Length - 1; i += 8) {
                try {
                    SensorUser u = new SensorUser();
                    // An id whose text does not parse is kept as -1, so the user still appears in
                    // the list.
                    if (!int.TryParse(SensorRecord.ReverseBytesOrderAndConvertToHexString(ret, i + 3), out u.UserId))
                        u.UserId = -1;
                    // High nibble is the security level and low nibble the duress value; e.g. 0x35
                    // gives 3 and 5.
                    byte x = ret[i + 4];
                    u.SecurityLevel = (byte)(x >> 4);
                    u.Duress = (byte)(x & 0xF);
                    // Top two bits give the authentication mode, the next two the administration
                    // level, the low nibble the sub id. Example: 0x9A gives 2, 1 and 10.
                    x = ret[i + 5];
                    u.AuthenticationMode = (byte)(x >> 6);
                    x = (byte)(x & 0x3F);
                    u.AdministrationLevel = (byte)(x >> 4);
                    u.SubID = (byte)(x & 0xF);
                    retVal.Add(u);
                } catch { }
            }
            return retVal;
        }

        /// <summary>
        /// Same decoding as GetUserIDsEx, but with no per-record catch, so any parse or indexing
        /// error escapes to the caller; it returns true whenever it completes.
        /// </summary>
        private bool GetUserIDsExAsync(int maxPacketSize, ProgressBar progressBar, out List<SensorUser> userIDs)
        {
            userIDs = new List<SensorUser>();

            int ExModePacketSize;
            byte[] ret = SendCommandAndGetResultExtended("8600000000", maxPacketSize, 0, progressBar, false, out ExModePacketSize);
            if (ret == null) return true;
            userIDs = new List<SensorUser>(ret.Length / 8);
            for (int i = 0; i < ret.Length - 1; i += 8)
            {
                SensorUser u = new SensorUser();
                // Convert.ToInt32 throws on text that is not a number, where the other decoder
                // substitutes -1.
                u.UserId = Convert.ToInt32(SensorRecord.ReverseBytesOrderAndConvertToHexString(ret, i + 3));//id
                byte x = ret[i + 4];
                u.SecurityLevel = (byte)(x >> 4);
                u.Duress = (byte)(x & 0xF);
                x = ret[i + 5];
                u.AuthenticationMode = (byte)(x >> 6);
                x = (byte)(x & 0x3F);
                u.AdministrationLevel = (byte)(x >> 4);
                u.SubID = (byte)(x & 0xF);
                userIDs.Add(u);
            }
            return true;
        }

        private List<SensorUser> GetUserIDsEx(int maxPacketSize) {
            return GetUserIDsEx(maxPacketSize, null);
        }

        private List<SensorUser> GetUserIDsEx(ProgressBar progressBar) {
            return GetUserIDsEx(ExCommandPacketSize, progressBar);
        }

        private List<SensorUser> GetUserIDsEx() {
            return GetUserIDsEx(ExCommandPacketSize);
        }

        /// <summary>
        /// Reads a user's templates as blocks: each reply's Size gives one template's length, and
        /// replies continue until one reports Success.
        /// </summary>
        private List<byte[]> GetTemplates(int id) {
            //Command String 
            string strUserID = FormatID(id);
            string commandString = string.Empty;
            commandString = "14" + strUserID + "0000000000";
            //Send Command and Receive Result 
            string recResult = _connection.SendCommandAndGetResult(commandString, SensorPacketSize);
            //Parse Command Result 
            SensorRecord recParse = SensorRecord.Parse(recResult);
            // Returns null, not an empty list, for an unknown user; GetUserTemplates passes that
            // null on.
            if (recParse.ScanState == ScanState.Not_Found)
                return null;

            List<byte[]> retVal = new List<byte[]>();
            while (true) {
                //Get Result 
                byte[] ret;
                // Each template arrives with one trailing byte that must equal
                // DefaultUserInputTimeout and is then removed.
                _connection.GetResult(out ret, recParse.Size + 1);
                if (ret[ret.Length - 1] != DefaultUserInputTimeout) throw new InvalidRecordException(Encoding.GetEncoding(1252).GetString(ret));
                Array.Resize(ref ret, ret.Length - 1);
                retVal.Add(ret);
                // A non-Success state on the current reply means more templates follow, each
                // announced by a new reply header.
                if (recParse.ScanState == ScanState.Success) {
                    break;
                }
                recResult = _connection.GetResult(SensorPacketSize);
                recParse = SensorRecord.Parse(recResult);
            }
            return retVal;
        }
        /// <summary>
        /// Splits the packet transfer's buffer into templates of the chunk size the module
        /// reported; e.g. 768 bytes with a chunk size of 384 gives two.
        /// </summary>
        private List<byte[]> GetTemplatesEx(int id, int maxPacketSize, int flag, ProgressBar progressBar) {
            int ExModePacketSize;
            byte[] ret = SendCommandAndGetResultExtended("89" + FormatID(id), maxPacketSize, flag, progressBar, true, out ExModePacketSize);
            List<byte[]> retVal = new List<byte[]>();
            if (ret != null) {
                for (int i = 0; i < ret.Length - 1; i += ExModePacketSize) {
                    byte[] t = new byte[ExModePacketSize];
                    Array.Copy(ret, i, t, 0, ExModePacketSize);
                    retVal.Add(t);
                }
            }
            return retVal;
        }

        private List<byte[]> GetTemplatesEx(int id, int maxPacketSize) {
            return GetTemplatesEx(id, maxPacketSize, 0, null);
        }

        private List<byte[]> GetTemplatesEx(int id, ProgressBar progressBar) {
            return GetTemplatesEx(id, ExCommandPacketSize, 0, progressBar);
        }

        private List<byte[]> GetTemplatesEx(int id) {
            return GetTemplatesEx(id, ExCommandPacketSize);
        }
        /// <summary>
        /// Reads an image as one block: the reply's Size is the image length, followed by the image
        /// and one trailing byte.
        /// </summary>
        private byte[] GetImage(ProgressBar progressBar) {
            //Command String 
            string commandString = "20" + "00000000" + "0000000000";
            try {
                //Send Command and Receive Result 
                string recResult = _connection.SendCommandAndGetResult(commandString, SensorPacketSize);
                //Parse Command Result 
                SensorRecord recParse = SensorRecord.Parse(recResult);
                if (recParse.ScanState == ScanState.Success) {
                    if (progressBar != null) {
                        progressBar.Value = 0;
                        progressBar.Minimum = 0;
                        // One extra step for the trailing byte; the connection updates the bar
                        // during the read.
                        progressBar.Maximum = recParse.Size + 1;

                        // The connection holds this progress bar only during the read; the finally
                        // block detaches it even when the read throws.
                        _connection.ProgressBar = progressBar;
                    }
                    //Get Result
                    byte[] retVal;
                    // Example: Size 73728 reads 73729 bytes, and 73728 remain after the trailing
                    // byte is removed.
                    _connection.GetResult(out retVal, recParse.Size + 1);
                    if (retVal[retVal.Length - 1] != DefaultUserInputTimeout) throw new InvalidRecordException(Encoding.GetEncoding(1252).GetString(retVal));
                    Array.Resize(ref retVal, retVal.Length - 1);
                    return retVal;
                }
                return null;
            } finally {
                _connection.ProgressBar = null;
            }
        }
        private byte[] GetImage() {
            return GetImage(null);
        }

        /// <summary>
        /// The packet read for images; it keeps the module's bytes as one buffer with no splitting.
        /// </summary>
        private byte[] GetImageEx(int maxPacketSize, ProgressBar progressBar) {
            int ExModePacketSize;
            return SendCommandAndGetResultExtended("8400000000", maxPacketSize, 0, progressBar, false, out ExModePacketSize);
        }
        private byte[] GetImageEx(int maxPacketSize) {
            return GetImageEx(maxPacketSize, null);
        }
        private byte[] GetImageEx(ProgressBar progressBar) {
            return GetImageEx(ExCommandPacketSize, progressBar);
        }
        private byte[] GetImageEx() {
            return GetImageEx(ExCommandPacketSize);
        }

        /// <summary>
        /// Turns a hex string into bytes two characters at a time, keeping their order: "1A2B"
        /// gives 0x1A, 0x2B. An odd last character is ignored.
        /// </summary>
        private byte[] ConvertLittleEndianToDecimalByteArray(string value) {
            byte[] retVal = new byte[value.Length / 2];
            int j = 0;
            for (int i = 0; i < value.Length - 1; i += 2) {
                retVal[j] = byte.Parse(value.Substring(i, 2), NumberStyles.AllowHexSpecifier);
                j++;
            }
            return retVal;
        }

        /// <summary>
        /// Builds the image upload: a 28-byte header of seven 4-byte fields, then the pixels in the
        /// chosen format, then one trailing byte.
        /// </summary>
        private byte[] ConvertToImageData(Bitmap bitmap, ImageFormat imageFormat) {
            int pixelCount = (bitmap.Width * bitmap.Height);
            byte[] r;
            // Sizes include the header and trailing byte. Example: 256 x 288 gray is 73728 pixels,
            // giving 28 + 73728 + 1 = 73757 bytes.
            switch (imageFormat) {
                case ImageFormat.Binary:
                    r = new byte[pixelCount / 8 + 30];
                    break;
                case ImageFormat.Gray:
                    r = new byte[pixelCount + 29];
                    break;
                case ImageFormat.Gray4Bit:
                    r = new byte[pixelCount / 2 + 29];
                    break;
                default:
                    r = new byte[pixelCount + 29];
                    break;
            }

            // Each header field is formatted with Format and parsed back to bytes, and its first
            // four bytes are copied. Fields at 0 to 24 are width, height, zero, zero, format code,
            // pixel count and zero.
            byte[] temp = new byte[4];
            string strValue = Format(bitmap.Width);
            temp = ConvertLittleEndianToDecimalByteArray(strValue);
            Array.Copy(temp, 0, r, 0, 4);

            strValue = Format(bitmap.Height);
            temp = ConvertLittleEndianToDecimalByteArray(strValue);
            Array.Copy(temp, 0, r, 4, 4);

            strValue = Format(0);
            temp = ConvertLittleEndianToDecimalByteArray(strValue);
            Array.Copy(temp, 0, r, 8, 4);

            strValue = Format(0);
            temp = ConvertLittleEndianToDecimalByteArray(strValue);
            Array.Copy(temp, 0, r, 12, 4);

            // The format code is the enum value minus 0x30.
            strValue = Format((int)imageFormat - 0x30);
            temp = ConvertLittleEndianToDecimalByteArray(strValue);
            Array.Copy(temp, 0, r, 16, 4);

            strValue = Format(pixelCount);
            temp = ConvertLittleEndianToDecimalByteArray(strValue);
            Array.Copy(temp, 0, r, 20, 4);

            strValue = Format(0);
            temp = ConvertLittleEndianToDecimalByteArray(strValue);
            Array.Copy(temp, 0, r, 24, 4);

            // Pixels start right after the seven header fields.
            int index = 28;
            switch (imageFormat) {
                case ImageFormat.Binary:
                    for (int h = 0; h < bitmap.Height; h++) {
                        // Eight pixels per byte, leftmost in the high bit, with black pixels as 1;
                        // pixels left over when the width is not a multiple of 8 are skipped.
                        for (int w = 0; w + 7 < bitmap.Width; w += 8) {
                            int data = 0;
                            for (int b = 0; b < 8; b++) {
                                data <<= 1;
                                if (bitmap.GetPixel(w + b, h).ToArgb() == Color.Black.ToArgb())
                                    data |= 0x1;
                            }
                            r[index] = (byte)data;
                            index++;
                        }
                    }
                    break;
                case ImageFormat.Gray:
                    for (int h = 0; h < bitmap.Height; h++) {
                        for (int w = 0; w < bitmap.Width; w += 1) {
                            // Only the blue channel is sent, which matches the gray level on
                            // bitmaps whose channels are equal.
                            r[index] = bitmap.GetPixel(w, h).B;
                            index++;
                        }
                    }
                    break;
                case ImageFormat.Gray4Bit:
                    for (int h = 0; h < bitmap.Height; h++) {
                        int w = 0;
                        // Two pixels per byte: the high nibble of the even pixel, then the high
                        // nibble of the odd one. Example: blues 0xA3 and 0x5C give 0xA5.
                        for (int identifierWidth = 0; identifierWidth < bitmap.Width / 2; identifierWidth++) {
                            int data = bitmap.GetPixel(w, h).B & 0xf0;
                            data |= (bitmap.GetPixel(w + 1, h).B & 0xf0) >> 4;
                            r[index] = (byte)data;
                            w = w + 2;
                            index++;
                        }
                    }
                    break;
            }
            // Written last, after any unused bytes, so EnrollByImage can announce the length
            // without this byte.
            r[r.Length - 1] = DefaultUserInputTimeout;
            return r;
        }
        #region Parameters
        /// <summary>
        /// Writes and, on success, commits to module storage; the commit's own result is not
        /// checked, so true means only that the write succeeded.
        /// </summary>
        private bool SaveParameter(int id, int value) {
            if (WriteParameter(id, value) == ScanState.Success) {
                SaveSystemParameters();
                return true;
            }
            return false;
        }

        /// <summary>
        /// The value goes in the size field and the parameter id in the flag field; returns the
        /// reply's state.
        /// </summary>
        private ScanState WriteParameter(int id, int value) {
            //Command String 
            string commandString = "0100000000" + Format(value) + FormatFlag(id);
            //Send Command and Receive Result 
            string recResult = _connection.SendCommandAndGetResult(commandString, SensorPacketSize);
            //Parse Command Result 
            SensorRecord recParse = SensorRecord.Parse(recResult);
            return recParse.ScanState;
        }

        /// <summary>
        /// A reply's Size field carries the parameter value; its state is not checked, so a failed
        /// read returns whatever Size holds.
        /// </summary>
        protected override int ReadParameter(int id) {
            //Command String 
            string commandString = "030000000000000000" + FormatFlag(id);
            //Send Command and Receive Result 
            string recResult = _connection.SendCommandAndGetResult(commandString, SensorPacketSize);
            //Parse Command Result 
            SensorRecord recParse = SensorRecord.Parse(recResult);
            return recParse.Size;
        }

        /// <summary>
        /// Commits parameters set by WriteParameter; the Set methods that do not go through
        /// SaveParameter leave this to the caller.
        /// </summary>
        public override ScanState SaveSystemParameters() {
            //Send Command and Receive Result 
            string recResult = _connection.SendCommandAndGetResult("0200000000000000000000", SensorPacketSize);
            //Parse Command Result 
            SensorRecord recParse = SensorRecord.Parse(recResult);
            return recParse.ScanState;
        }

        #endregion
        /// <summary>
        /// With checkResult the reply is read and only Scan_Success counts as done; without it the
        /// command is sent, no reply is read, and true is returned.
        /// </summary>
        private bool ResetModule(bool checkResult) {
            //Command String 
            string commandString = "D000000000000000000000";
            if (checkResult) {
                //Send Command and Receive Result 
                string recResult = _connection.SendCommandAndGetResult(commandString, SensorPacketSize);
                //Parse Command Result 
                SensorRecord recParse = SensorRecord.Parse(recResult);
                return recParse.ScanState == ScanState.Scan_Success;
            }
            _connection.SendCommand(commandString);
            return true;
        }

        /// <summary>
        /// Polls IsBusy every 50 ms until an exchange completes without an exception, for up to
        /// ReadTimeout per round and RetryCount rounds; returns whether the module answered.
        /// </summary>
        private bool WaitForSensorToBeReady() {
            bool ret = false;
            for (int i = 0; i < _connection.RetryCount; i++) {
                int start = Environment.TickCount;
                while (true) {
                    try {
                        IsBusy();
                        ret = true;
                        break;
                    } catch {
                    }
                    bool timeOut = false;
                    int now = Environment.TickCount;
                    // TickCount elapsed time; when it has wrapped below the start value, the time
                    // up to Int32.MaxValue is added to the new count. When now equals start, no
                    // time has passed.
                    if (now > start)
                        timeOut = (now - start >= _connection.ReadTimeout);
                    else if (now < start)
                        timeOut = ((Int32.MaxValue - start) + now >= _connection.ReadTimeout);

                    if (timeOut) {
                        break;
                    }
                    // Polls about 20 times a second within each round.
                    Thread.Sleep(50);
                }
                if (ret) {
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Adds the user input timeout in seconds to the normal read timeout. Example: 10 with a
        /// ReadTimeout of 2000 gives 12000.
        /// </summary>
        private int GetUserInputTimeout() {
            return (_userInputTimeout * 1000) + _connection.ReadTimeout;
        }

        private void LoadSensorType() {
            SensorType = (SensorType)ReadParameter(104);
        }
        /// <summary>
        /// Reads parameter 110 and builds SensorVersion from single characters of the raw reply
        /// text; on a failed read SensorVersion is cleared and _firmwareVer keeps its old value.
        /// </summary>
        private void LoadVersion() {
            string commandString = "030000000000000000" + FormatFlag(110);
            string recResult = _connection.SendCommandAndGetResult(commandString, SensorPacketSize);
            SensorRecord recParse = SensorRecord.Parse(recResult);
            if (recParse.ScanState == ScanState.Success) {
                string ver = "SFM";
                // Character 9 selects the first two digits; any character other than 'A' or 'B'
                // adds nothing.
                switch (recResult[9]) {
                    case 'A':
                        ver += "30";
                        break;
                    case 'B':
                        ver += "35";
                        break;
                }
                // Character 6 selects the next two digits, 'A' to 'F' giving "00" to "50"; other
                // characters add nothing.
                switch (recResult[6]) {
                    case 'A':
                        ver += "00";
                        break;
                    case 'B':
                        ver += "10";
                        break;
                    case 'C':
                        ver += "20";
                        break;
                    case 'D':
                        ver += "30";
                        break;
                    case 'E':
                        ver += "40";
                        break;
                    case 'F':
                        ver += "50";
                        break;
                }
                // Example: characters 9, 6, 8 and 7 being 'B', 'A', '1' and '8' give _firmwareVer
                // "1.8" and SensorVersion "SFM3500 V1.8".
                _firmwareVer = recResult[8] + "." + recResult[7];
                ver += " V" + _firmwareVer;
                this.SensorVersion = ver;
            } else this.SensorVersion = string.Empty;
        }
        #endregion
                /// <summary>
                /// Sends nothing to the module and always reports success, stamped with the current
                /// time.
                /// </summary>
                public override SensorRecord Disable()
        {
            return new SensorRecord() {DateTime = DateTime.Now, ScanState = ScanState.Success};
        }

        /// <summary>
        /// Like Disable, this returns a success record without any device exchange.
        /// </summary>
        public override SensorRecord Enable()
        {
            return new SensorRecord() { DateTime = DateTime.Now, ScanState = ScanState.Success };
        }
    }
}
