/*
 * Reads and writes a time clock's settings, downloads its stored records and probes the serial
 * link, all through the shared _connection. Most methods first ask IsHdlcProtocol(): on HDLC they
 * read or write a numbered setting through the Hdlc helpers, and otherwise they send a short text
 * command and compare the reply with one fixed acknowledgement string. Many settings exist only on
 * HDLC and throw HardwareException(NotSupported) on other protocols, while some text-only settings
 * never check the protocol at all. Shared state touched here includes _connection.BaudRate and
 * RetryCount, the Protocol object's RS485 address, _operationCanceled and the one-shot
 * _connectionBaudRate override.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TorleTor
{
    public partial class Clock : Device
    {
        #region Commands

        /// <summary>
        /// Reads count records starting at startAddress. Each parsed record goes to records, and
        /// each reply that fails to parse goes to badRecords as raw text. On HDLC the whole job is
        /// handed to HdlcDump. On the text path the result is true whether the loop finishes, is
        /// canceled or collects only bad records, and a failed pointer set throws instead.
        /// </summary>
        public bool Dump(int startAddress, int count, out List<ClockRecord> records, out List<string> badRecords)
        {
            if (IsHdlcProtocol())
                return HdlcDump(startAddress, count, out records, out badRecords);
            records = new List<ClockRecord>();
            badRecords = new List<string>();
            // Tries GetDateTime up to RetryCount times and stops at the first call that does not
            // throw. All exceptions are swallowed, so the dump goes on even if every try fails;
            // records are then parsed against whatever _lastReadDateTime holds.
            for (int retry = 0; retry < _connection.RetryCount; retry++)
            {
                try
                {
                    GetDateTime();
                    break;
                }
                catch { }
            }
            bool pointerSet;


            pointerSet = false;
            // Sets the clock's user read pointer with "AUR=" plus the decimal address. Any reply
            // containing "OK" anywhere counts as success. With RetryCount 3 the command is sent at
            // most three times before HardwareException is thrown.
            for (int retry = 0; retry < _connection.RetryCount; retry++)
            {
                string str = _connection.SendCommandAndGetResult("AUR=" + startAddress.ToString(), "\r");
                if (str.IndexOf("OK") >= 0)
                {
                    pointerSet = true;
                    break;
                }
            }
            if (!pointerSet)
                throw new HardwareException("Error in Setting User Read Pointer");
            // Cleared here so that a cancel left over from an earlier operation does not stop this
            // dump; the flag is then checked once after each record.
            _operationCanceled = false;
            for (int recordNo = 0; recordNo < count; recordNo++)
            {
                // Each "U" command returns the next record from the read pointer set above. Every
                // command sent adds exactly one entry to records or badRecords, so for count 10
                // their sizes always add up to 10 unless canceled. A count of zero or less sends
                // nothing.
                string str = _connection.SendCommandAndGetResult("U", "\r");
                try
                {
                    ClockRecord record = ClockRecord.Parse(str, _lastReadDateTime, DateType, false);
                    records.Add(record);
                }
                catch (Exception)
                {
                    badRecords.Add(str);
                }

                // Lets pending window messages run between records, which keeps the UI responsive.
                // A handler that sets _operationCanceled during this call ends the loop after the
                // current record.
                Application.DoEvents();

                if (_operationCanceled)
                {
                    break;
                }
            }
            return true;
        }
        #endregion

        #region Connection


        /// <summary>
        /// Applies _connectionBaudRate once, if one was stored, then resets it to 0 so later calls
        /// keep the current rate. When the plain test fails and the clock is not an LCD model, it
        /// calls SwitchFPMBetweenMainboardAndPC(false) and retries through base.TestConnection. It
        /// returns false if the switch reports false or anything in that fallback throws.
        /// </summary>
        public override bool TestConnection(bool connectModemConnection, bool disconnectModemConnection)
        {
            if (_connectionBaudRate != 0)
            {
                _connection.BaudRate = _connectionBaudRate;
                _connectionBaudRate = 0;
            }

            
            bool isLcd;
            bool retVal = TestConnection(connectModemConnection, disconnectModemConnection, out isLcd);
            // An LCD clock skips the fallback entirely, because the overload below reports it as
            // one only when it still answers GetModel.
            if (!retVal && !isLcd)
            {
                try
                {
                    if (SwitchFPMBetweenMainboardAndPC(false))
                        retVal = base.TestConnection(connectModemConnection, disconnectModemConnection);
                    else
                        return false;
                }
                catch (Exception)
                {
                    retVal = false;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Tests the link as TestConnection(bool, bool, bool) does. When the clock does not pass,
        /// isLcd tells whether it still answers with its model and is an LCD clock ("LCD" in the
        /// model): its fingerprint module cannot be handed to the PC, and its baud rate is not
        /// searched.
        /// </summary>
        public bool TestConnection(bool connectModemConnection, bool disconnectModemConnection, out bool isLcd, bool hasCheckEmpty = true)
        {
            isLcd = false;
            // Passes false for disconnect so that the link is still open for the GetModel query
            // below. The caller's disconnect request is honored only at the end, on both success
            // and failure.
            bool ok = TestConnection(connectModemConnection, false, hasCheckEmpty);
            if (!ok)
            {
                try
                {
                    // The check ignores case, so a model such as "x-lcd" counts. If GetModel
                    // throws, the exception is swallowed and isLcd stays false.
                    isLcd = GetModel().ToUpper().Contains("LCD");
                }
                catch (Exception)
                {
                }
            }
            if (disconnectModemConnection)
                Disconnect();
            return ok;
        }

        /// <summary>
        /// Walks the candidate rates in the order of this array and returns the first one at which
        /// the clock responds; 0 means none worked. On a 0 result _connection.BaudRate is left at
        /// the last rate tried, so callers must set the rate again themselves.
        /// </summary>
        public int FindBaudRate()
        {
            int[] baudrates = new int[] { ClockModeBaudrate, SensorModeBaudrate, 19200, 2400, 4800 };
            int i = 0;
            for (; i < baudrates.Length; i++)
            {
                _connection.BaudRate = baudrates[i];
                int retry = 0;
                bool isLcdClock;
                // An LCD clock makes the search end at once with 0, even if later rates were never
                // tried.
                bool ok = TestConnection(false, false, out isLcdClock);
                if (ok)
                    return baudrates[i];
                else if (isLcdClock)
                    return 0;
                else
                    while (true)
                    {
                        // Fallback for a clock that does not pass the test: switch with
                        // SwitchFPMBetweenMainboardAndPC(false), then call IsEmpty. Reaching the
                        // return means both calls completed without throwing, and only that
                        // decides success. A throw from either starts another try, up to
                        // RetryCount tries per rate.
                        try
                        {
                            SwitchFPMBetweenMainboardAndPC(false);
                            bool IsEmptyDv = IsEmpty();
                            return baudrates[i];
                        }
                        catch
                        { }

                        retry++;
                        if (retry == _connection.RetryCount)
                            break;
                    }
            }
            return 0;
        }

        #endregion
        #region Parameters

        #region Serial
        /// <summary>
        /// On HDLC the stored bytes are turned into an Int32 by Hdlc.BytesToInt32 and returned as
        /// decimal text. Otherwise the "ACFG?" reply is cut to 8 characters.
        /// </summary>
        public override string GetSerial()
        {
            if (IsHdlcProtocol())
                return Hdlc.BytesToInt32(ReadHdlcParameter(HdlcParameters.SerialNumber)).ToString();
            string value = _connection.SendCommandAndGetResult("ACFG?", "\r");
            // When the reply starts with the character of code 1, three leading characters are
            // skipped before the 8 are taken. Example: a 12-character reply with that prefix
            // yields its characters 3 to 10. A reply shorter than offset plus 8 makes Substring
            // throw ArgumentOutOfRangeException. A null or empty reply is returned unchanged.
            if (!string.IsNullOrEmpty(value))
                value = value.Substring(value[0] == 1 ? 3 : 0, 8);
            return value;
        }

        /// <summary>
        /// HDLC only; the number goes to SetClockNumberParameter with 4 as its last argument, as
        /// FactoryCode does, whereas one-value settings in this file pass 1.
        /// </summary>
        public bool SetSerial(int serialNo)
        {
            if (IsHdlcProtocol())
                return SetClockNumberParameter(HdlcParameters.SerialNumber, serialNo, 4);
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region Factory Code
        public int GetFactoryCode()
        {
            if (IsHdlcProtocol())
                return Hdlc.BytesToInt32(ReadHdlcParameter(HdlcParameters.FactoryCode));
            else
                throw new HardwareException(NotSupported);
        }
        public bool SetFactoryCode(int factoryCode)
        {
            if (IsHdlcProtocol())
                return SetClockNumberParameter(HdlcParameters.FactoryCode, factoryCode, 4);
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region Baud Rate


        public int GetBaudRate()
        {
            if (IsHdlcProtocol())
            {
                // Maps the clock's small index back to a rate. Index 0 returns ClockModeBaudrate
                // and index 3 returns SensorModeBaudrate, so these constants must agree with the
                // literal rates that SetBaudRate turns into codes 0 and 3. Any index above 4
                // throws.
                int number = GetClockNumberParameter(HdlcParameters.BaudRate);
                //0 -9600 1 – 19200 2 – 38400 3 – 57600 4 – 115200
                switch (number)
                {
                    case 0:
                        return ClockModeBaudrate;
                    case 1:
                        return 19200;
                    case 2:
                        return 38400;
                    case 3:
                        return SensorModeBaudrate;
                    case 4:
                        return 115200;
                    default:
                        throw new HardwareException("Unknown Baud Rate");
                }
            }
            // Non-HDLC clocks read the rate directly with the RBDR text command.
            return ReadIntParameter("RBDR");
        }

        /// <summary>
        /// Rounds the requested rate up to the next rate the protocol supports and writes it. On
        /// HDLC it returns SetClockNumberParameter's result and leaves _connection.BaudRate
        /// unchanged. On the text path it returns true only when a write was sent and acknowledged,
        /// and it then also moves the local connection to the new rate.
        /// </summary>
        public bool SetBaudRate(int baudrate)
        {
            bool Result = false;
            int Sendnumber = 0;
            if (IsHdlcProtocol())
            {
                //0 -9600 1 – 19200 2 – 38400 3 – 57600 4 – 115200
                if (baudrate <= ClockModeBaudrate) baudrate = ClockModeBaudrate;
                else if (baudrate <= 19200) baudrate = 19200;
                else if (baudrate <= 38400) baudrate = 38400;
                else if (baudrate <= SensorModeBaudrate) baudrate = SensorModeBaudrate;
                else if (baudrate <= 115200) baudrate = 115200;
                else baudrate = 115200;
                //0 -9600 1 – 19200 2 – 38400 3 – 57600 4 – 115200
                switch (baudrate)
                {
                    case 9600:
                        Sendnumber = 0;
                        break;
                    case 19200:
                        Sendnumber = 1;
                        break;
                    case 38400:
                        Sendnumber = 2;
                        break;
                    case 57600:
                        Sendnumber = 3;
                        break;
                    case 115200:
                        Sendnumber = 4;
                        break;
                }

                return SetClockNumberParameter(HdlcParameters.BaudRate, Sendnumber, 1);
            }
            else
            {
                // Text-protocol rounding covers 2400 to 57600 only. A rate above 57600 stays
                // unchanged, matches no case and leaves Sendnumber at 0, so nothing is written and
                // false is returned.
                if (baudrate <= 2400) baudrate = 2400;
                else if (baudrate <= 4800) baudrate = 4800;
                else if (baudrate <= 9600) baudrate = 9600;
                else if (baudrate <= 19200) baudrate = 19200;
                else if (baudrate <= 57600) baudrate = 57600;
                // The text code is the rate with trailing zeros cut to three digits. Example:
                // 10000 rounds to 19200 and is sent as "WBDR192".
                switch (baudrate)
                {
                    case 2400:
                        Sendnumber = 240;
                        break;
                    case 4800:
                        Sendnumber = 480;
                        break;
                    case 9600:
                        Sendnumber = 960;
                        break;
                    case 19200:
                        Sendnumber = 192;
                        break;
                    case 57600:
                        Sendnumber = 576;
                        break;
                }
                // Costs one extra round trip per call. When the clock already runs at the target
                // rate, no write is sent and the method returns false, not true.
                int currentBaudRate = GetBaudRate();
                if (Sendnumber != 0 && baudrate != currentBaudRate)
                {
                    Result = (WriteParameter("WBDR" + Sendnumber.ToString()) == "BAUD OK");

                    // The clock switches rate after acknowledging, so the host port must follow;
                    // otherwise every later command would go out at the old speed.
                    if (Result)
                        _connection.BaudRate = baudrate;
                }
                return Result;
            }
        }


        #endregion

        #region Protocol Type
        public ProtocolType GetProtocolType()
        {
            // Only an exact "RS232" reply maps to RS232. Any other reply, including an empty or
            // error reply, is reported as RS485.
            return ReadParameter("RPTL") == "RS232" ? ProtocolType.RS232 : ProtocolType.RS485;
        }

        /// <summary>
        /// Every value other than RS485 is written as "232". After the clock acknowledges with "INF
        /// OK", the local protocol is rebuilt with the current RS485 address, or with address 1
        /// when the active Protocol is not RS485. A failed write leaves the local protocol
        /// unchanged.
        /// </summary>
        public bool SetProtocolType(ProtocolType protocolType)
        {
            string value = protocolType == ProtocolType.RS485 ? "485" : "232";
            bool ok = (WriteParameter("WPTL" + value) == "INF OK");
            if (ok)
            {
                int adress = 1;
                if (Protocol is RS485)
                    adress = (Protocol as RS485).Address;

                SetProtocol(protocolType, adress);
                return true;
            }
            else
                return false;
        }
        #endregion

        #region TRT
        public int GetTRT()
        {
            //RADR
            if (IsHdlcProtocol())
                return GetClockNumberParameter(HdlcParameters.TrtAddress);
            else
                return ReadIntParameter("RADR");
        }

        /// <summary>
        /// The allowed range depends on protocol: HDLC clamps to 1..255 (300 becomes 255), while
        /// the text path clamps to 1..32. Only the text path updates the local RS485 address after
        /// success.
        /// </summary>
        public bool SetTRT(int trt)
        {
            if (IsHdlcProtocol())
            {
                if (trt < 1) trt = 1;
                else if (trt > 255) trt = 255;
                return SetClockNumberParameter(HdlcParameters.TrtAddress, trt, 1);
            }
            else
            {
                if (trt < 1) trt = 1;
                else if (trt > 32) trt = 32;
                // Sent as two digits, so 5 goes out as "WADR05". On "ADR OK" the RS485 Address is
                // updated at once, so the next frames go to the clock under its new address.
                bool ok = (WriteParameter("WADR" + trt.ToString().PadLeft(2, '0')) == "ADR OK");
                if (ok)
                {
                    if (Protocol is RS485)
                        (Protocol as RS485).Address = trt;
                    return true;
                }
                else
                    return false;
            }
        }
        #endregion

        #region Language
        /// <summary>
        /// HDLC numbering here is 0 English, 1 Persian, 2 Arabic. Any other value throws. The text
        /// path returns the RLNG reply unchanged.
        /// </summary>
        public string GetLanguage()
        {
            if (IsHdlcProtocol())
            {
                int number = GetClockNumberParameter(HdlcParameters.Language);
                switch (number)
                {
                    case 0:
                        return "ENGLISH";
                    case 1:
                        return "PERSIAN";
                    case 2:
                        return "ARABIC";
                    default:
                        throw new HardwareException("Unknown Language Type");
                }
            }
            return ReadParameter("RLNG"); ;
        }
        /// <summary>
        /// Reads the same HDLC Language setting as GetLanguage but with 0 and 1 swapped: 0 Persian,
        /// 1 English. Pair it only with SetSTVisionLanguage, or English and Persian will be
        /// exchanged.
        /// </summary>
        public string GetSTVisionLanguage()
        {
            if (IsHdlcProtocol())
            {
                int number = GetClockNumberParameter(HdlcParameters.Language);
                switch (number)
                {

                    case 0:
                        return "PERSIAN";
                    case 1:
                        return "ENGLISH";
                    case 2:
                        return "ARABIC";
                    default:
                        throw new HardwareException("Unknown Language Type");
                }
            }
            return ReadParameter("RLNG"); ;
        }

        /// <summary>
        /// Matching ignores case. Any name other than "english" or "arabic", including an unknown
        /// one, is written as Persian ("PE" or number 1). A null language throws before anything is
        /// sent.
        /// </summary>
        public bool SetLanguage(string language)
        {
            language = language.ToLower();
            string value = "PE";
            int numberValue = 1;

            if (language == "english")
            {
                value = "EN";
                numberValue = 0;
            }
            else if (language == "arabic")
            {
                value = "AR";
                numberValue = 2;
            }

            if (IsHdlcProtocol())
                return SetClockNumberParameter(HdlcParameters.Language, numberValue, 1);
            else
                return WriteParameter("WLNG" + value) == "LNG OK";
        }

        /// <summary>
        /// Same text codes as SetLanguage, but the HDLC numbers follow GetSTVisionLanguage's order:
        /// Persian 0, English 1, Arabic 2.
        /// </summary>
        public bool SetSTVisionLanguage(string language)
        {
            language = language.ToLower();
            string value = "PE";
            int numberValue = 0;

            if (language == "english")
            {
                value = "EN";
                numberValue = 1;
            }
            else if (language == "arabic")
            {
                value = "AR";
                numberValue = 2;
            }

            if (IsHdlcProtocol())
                return SetClockNumberParameter(HdlcParameters.Language, numberValue, 1);
            else
                return WriteParameter("WLNG" + value) == "LNG OK";
        }


        #endregion

        #region Calendar Type
        public DateType GetCalendarType()
        {
            if (IsHdlcProtocol())
            {
                // HDLC values are 0 Christian and 1 Solar; any other value throws. On the text
                // path only an exact "SOLAR" reply gives Solar, and every other reply, including
                // errors, gives Christian.
                int number = GetClockNumberParameter(HdlcParameters.Calendar);
                switch (number)
                {
                    case 0:
                        return DateType.Christian;
                    case 1:
                        return DateType.Solar;
                    default:
                        throw new HardwareException("Unknown Calendar Type");
                }
            }

            string value = ReadParameter("RCAL");
            return value == "SOLAR" ? DateType.Solar : DateType.Christian;
        }

        public bool SetCalendarType(DateType dateType)
        {
            if (IsHdlcProtocol())
            {
                // The two paths test opposite values. HDLC writes 1 for anything that is not
                // Christian, while the text path writes "SO" only for Solar and "CH" for
                // everything else.
                int number = dateType == DateType.Christian ? 0 : 1;
                return SetClockNumberParameter(HdlcParameters.Calendar, number, 1);
            }
            else
            {
                string value = WriteParameter("WCAL" + (dateType == DateType.Solar ? "SO" : "CH"));
                return value == "CALENDAR OK";
            }
        }
        #endregion

        #region Day Light Saving
        /// <summary>
        /// HDLC writes the on/off setting. On the text path, bIsForSTVision skips the write
        /// entirely and reports success, so the clock's daylight saving setting stays as it was.
        /// </summary>
        public bool SetDayLightSaving(bool enable, bool bIsForSTVision = false)
        {
            if (IsHdlcProtocol())
                return SetClockStateParameter(HdlcParameters.DaylightSaving, enable);

            string retVal = "DLS OK";
            if (!bIsForSTVision)
                retVal = WriteParameter("WDLS" + (enable ? "Y" : "N"));
            return retVal == "DLS OK";
        }
        #endregion

        #region Speaker
        /// <summary>
        /// This and the following feature accessors are HDLC-only. Each reads or writes one setting
        /// through GetClockStateParameter/SetClockStateParameter for on/off, or through
        /// GetClockNumberParameter/SetClockNumberParameter with last argument 1 for numbers. Every
        /// other protocol gets HardwareException(NotSupported) before anything is sent.
        /// </summary>
        public bool GetSpeakerState()
        {
            if (IsHdlcProtocol())
                return GetClockStateParameter(HdlcParameters.Speaker);
            else
                throw new HardwareException(NotSupported);
        }

        public bool SetSpeakerState(bool enable)
        {
            if (IsHdlcProtocol())
                return SetClockStateParameter(HdlcParameters.Speaker, enable);
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region Backlight
        public bool GetBacklightState()
        {
            if (IsHdlcProtocol())
                return GetClockStateParameter(HdlcParameters.Backlight);
            else
                throw new HardwareException(NotSupported);
        }

        public bool SetBacklightState(bool enable)
        {
            if (IsHdlcProtocol())
                return SetClockStateParameter(HdlcParameters.Backlight, enable);
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region InOut
        public bool GetInOutState()
        {
            if (IsHdlcProtocol())
                return GetClockStateParameter(HdlcParameters.Displacement);//IOA
            else
                throw new HardwareException(NotSupported);
        }
        public bool SetInOutState(bool enable)
        {
            if (IsHdlcProtocol())
                return SetClockStateParameter(HdlcParameters.Displacement, enable);//IOA
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region F1 Key
        public bool GetF1KeyState()
        {
            if (IsHdlcProtocol())
                return GetClockStateParameter(HdlcParameters.F1Key);//F1A
            else
                throw new HardwareException(NotSupported);
        }
        public bool SetF1KeyState(bool enable)
        {
            if (IsHdlcProtocol())
                return SetClockStateParameter(HdlcParameters.F1Key, enable);//F1A
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region F2 Key
        public bool GetF2KeyState()
        {
            if (IsHdlcProtocol())
                return GetClockStateParameter(HdlcParameters.F2Key);//F2A
            else
                throw new HardwareException(NotSupported);
        }
        public bool SetF2KeyState(bool enable)
        {
            if (IsHdlcProtocol())
                return SetClockStateParameter(HdlcParameters.F2Key, enable);//F2A
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region Mission Key
        public bool GetMissionKeyState()
        {
            if (IsHdlcProtocol())
                return GetClockStateParameter(HdlcParameters.MissionKey);//MKA
            else
                throw new HardwareException(NotSupported);
        }
        public bool SetMissionKeyState(bool enable)
        {
            if (IsHdlcProtocol())
                return SetClockStateParameter(HdlcParameters.MissionKey, enable);//MKA
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region Vacation Key
        public bool GetVacationKeyState()
        {
            if (IsHdlcProtocol())
                return GetClockStateParameter(HdlcParameters.VacationKey);//VKA
            else
                throw new HardwareException(NotSupported);
        }
        public bool SetVacationKeyState(bool enable)
        {
            if (IsHdlcProtocol())
                return SetClockStateParameter(HdlcParameters.VacationKey, enable);//VKA
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region Mission Card
        public bool GetMissionCardState()
        {
            if (IsHdlcProtocol())
                return GetClockStateParameter(HdlcParameters.MissionCard);//GKA
            else
                throw new HardwareException(NotSupported);
        }
        public bool SetMissionCardState(bool enable)
        {
            if (IsHdlcProtocol())
                return SetClockStateParameter(HdlcParameters.MissionCard, enable);//GKA
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region Finger Module
        public bool GetFingerModuleState()
        {
            if (IsHdlcProtocol())
                return GetClockStateParameter(HdlcParameters.FingerModule);//KDA
            else
                throw new HardwareException(NotSupported);
        }
        public bool SetFingerModuleState(bool enable)
        {
            if (IsHdlcProtocol())
                return SetClockStateParameter(HdlcParameters.FingerModule, enable);//KDA
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region Mifare Module
        public bool GetMifareModuleState()
        {
            if (IsHdlcProtocol())
                return GetClockStateParameter(HdlcParameters.MifareModule);//MFA
            else
                throw new HardwareException(NotSupported);
        }
        public bool SetMifareModuleState(bool enable)
        {
            if (IsHdlcProtocol())
                return SetClockStateParameter(HdlcParameters.MifareModule, enable);//MFA
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region Mifare Mode
        /// <summary>
        /// The raw number is cast to MifareMode without any check, so a value the enum does not
        /// define comes back as an undefined enum value rather than throwing. The Contactless,
        /// Magnet, Barcode and Camera mode getters behave the same way.
        /// </summary>
        public MifareMode GetMifareMode()
        {
            if (IsHdlcProtocol())
                return (MifareMode)GetClockNumberParameter(HdlcParameters.MifareMode);//MFM
            else
                throw new HardwareException(NotSupported);
        }
        public bool SetMifareMode(MifareMode mifareMode)
        {
            if (IsHdlcProtocol())
                return SetClockNumberParameter(HdlcParameters.MifareMode, (int)mifareMode, 1);//MFM
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region Mifare Sector
        public int GetMifareSector()
        {
            if (IsHdlcProtocol())
                return GetClockNumberParameter(HdlcParameters.MifareSector);//MFS
            else
                throw new HardwareException(NotSupported);
        }
        /// <summary>
        /// The sector is passed through as given, with no clamping, unlike SetTRT or
        /// SetReapetCheck.
        /// </summary>
        public bool SetMifareSector(int sector)
        {
            if (IsHdlcProtocol())
                return SetClockNumberParameter(HdlcParameters.MifareSector, sector, 1);//MFS
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region Mifare Block
        public int GetMifareBlock()
        {
            if (IsHdlcProtocol())
                return GetClockNumberParameter(HdlcParameters.MifareBlock);//MFB
            else
                throw new HardwareException(NotSupported);
        }
        public bool SetMifareBlock(int block)
        {
            if (IsHdlcProtocol())
                return SetClockNumberParameter(HdlcParameters.MifareBlock, block, 1);//MFB
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region Contactless Module
        public bool GetContactlessModuleState()
        {
            if (IsHdlcProtocol())
                return GetClockStateParameter(HdlcParameters.ContactlessModule);//PXA
            else
                throw new HardwareException(NotSupported);
        }
        public bool SetContactlessModuleState(bool enable)
        {
            if (IsHdlcProtocol())
                return SetClockStateParameter(HdlcParameters.ContactlessModule, enable);//PXA
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region Contactless Mode
        public ContactlessMode GetContactlessMode()
        {
            if (IsHdlcProtocol())
                return (ContactlessMode)GetClockNumberParameter(HdlcParameters.ContactlessMode);//PXM
            else
                throw new HardwareException(NotSupported);
        }
        public bool SetContactlessMode(ContactlessMode contactlessMode)
        {
            if (IsHdlcProtocol())
                return SetClockNumberParameter(HdlcParameters.ContactlessMode, (int)contactlessMode, 1);//PXM
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region Magenet Module
        public bool GetMagenetModuleState()
        {
            if (IsHdlcProtocol())
                return GetClockStateParameter(HdlcParameters.MagenetModule);//MGA
            else
                throw new HardwareException(NotSupported);
        }
        public bool SetMagenetModuleState(bool enable)
        {
            if (IsHdlcProtocol())
                return SetClockStateParameter(HdlcParameters.MagenetModule, enable);//MGA
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region Magnet Mode
        public MagnetMode GetMagnetMode()
        {
            if (IsHdlcProtocol())
                return (MagnetMode)GetClockNumberParameter(HdlcParameters.MagnetMode);//MGM
            else
                throw new HardwareException(NotSupported);
        }
        public bool SetMagnetMode(MagnetMode magnetMode)
        {
            if (IsHdlcProtocol())
                return SetClockNumberParameter(HdlcParameters.MagnetMode, (int)magnetMode, 1);//MGM
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region Barcode Module
        public bool GetBarcodeModuleState()
        {
            if (IsHdlcProtocol())
                return GetClockStateParameter(HdlcParameters.BarcodeModule);//BCA
            else
                throw new HardwareException(NotSupported);
        }
        public bool SetBarcodeModuleState(bool enable)
        {
            if (IsHdlcProtocol())
                return SetClockStateParameter(HdlcParameters.BarcodeModule, enable);//BCA
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region Barcode Mode
        public BarcodeMode GetBarcodeMode()
        {
            if (IsHdlcProtocol())
                return (BarcodeMode)GetClockNumberParameter(HdlcParameters.BarcodeMode);//BCM
            else
                throw new HardwareException(NotSupported);
        }
        public bool SetBarcodeMode(BarcodeMode barcodeMode)
        {
            if (IsHdlcProtocol())
                return SetClockNumberParameter(HdlcParameters.BarcodeMode, (int)barcodeMode, 1);//BCM
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region Camera Module
        public bool GetCameraModuleState()
        {
            if (IsHdlcProtocol())
                return GetClockStateParameter(HdlcParameters.CameraModule);//CAA
            else
                throw new HardwareException(NotSupported);
        }
        public bool SetCameraModuleState(bool enable)
        {
            if (IsHdlcProtocol())
                return SetClockStateParameter(HdlcParameters.CameraModule, enable);//CAA
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region Camera Mode
        public CameraMode GetCameraMode()
        {
            if (IsHdlcProtocol())
                return (CameraMode)GetClockNumberParameter(HdlcParameters.CameraMode);//CAM
            else
                throw new HardwareException(NotSupported);
        }
        public bool SetCameraMode(CameraMode cameraMode)
        {
            if (IsHdlcProtocol())
                return SetClockNumberParameter(HdlcParameters.CameraMode, (int)cameraMode, 1);//CAM
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region Net Module
        public bool GetNetModuleState()
        {
            if (IsHdlcProtocol())
                return GetClockStateParameter(HdlcParameters.NetModule);//NWA
            else
                throw new HardwareException(NotSupported);
        }
        public bool SetNetModuleState(bool enable)
        {
            if (IsHdlcProtocol())
                return SetClockStateParameter(HdlcParameters.NetModule, enable);//NWA
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region Wifi Module
        public bool GetWifiModuleState()
        {
            if (IsHdlcProtocol())
                return GetClockStateParameter(HdlcParameters.WifiModule);//WFA
            else
                throw new HardwareException(NotSupported);
        }
        public bool SetWifiModuleState(bool enable)
        {
            if (IsHdlcProtocol())
                return SetClockStateParameter(HdlcParameters.WifiModule, enable);//WFA
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region Gprs Module
        public bool GetGprsModuleState()
        {
            if (IsHdlcProtocol())
                return GetClockStateParameter(HdlcParameters.GprsModule);//GPA
            else
                throw new HardwareException(NotSupported);
        }
        public bool SetGprsModuleState(bool enable)
        {
            if (IsHdlcProtocol())
                return SetClockStateParameter(HdlcParameters.GprsModule, enable);//GPA
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region Vacation Card
        public bool GetVacationCardState()
        {
            if (IsHdlcProtocol())
                return GetClockStateParameter(HdlcParameters.VacationCard);//SSA
            else
                throw new HardwareException(NotSupported);
        }
        public bool SetVacationCardState(bool enable)
        {
            if (IsHdlcProtocol())
                return SetClockStateParameter(HdlcParameters.VacationCard, enable);//SSA
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region Session Timeout
        /// <summary>
        /// On HDLC, returns the stored number unchanged; no unit conversion is done here.
        /// </summary>
        public int GetSessionTimeout()
        {
            if (IsHdlcProtocol())
                return GetClockNumberParameter(HdlcParameters.SessionTimeout);//ESK
            else
                throw new HardwareException(NotSupported);
        }
        /// <summary>
        /// Passed unclamped with last argument 1, as are SetInterPacketDelay, SetMifareSector and
        /// SetMifareBlock.
        /// </summary>
        public bool SetSessionTimeout(int value)
        {
            if (IsHdlcProtocol())
                return SetClockNumberParameter(HdlcParameters.SessionTimeout, value, 1);//ESK
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region Inter Packet Delay
        public int GetInterPacketDelay()
        {
            if (IsHdlcProtocol())
                return GetClockNumberParameter(HdlcParameters.InterPacketDelay);//SPP
            else
                throw new HardwareException(NotSupported);
        }
        public bool SetInterPacketDelay(int value)
        {
            if (IsHdlcProtocol())
                return SetClockNumberParameter(HdlcParameters.InterPacketDelay, value, 1);//SPP
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region MAC Address
        /// <summary>
        /// Formats six bytes as uppercase hex pairs joined by hyphens. PadLeft keeps single-digit
        /// bytes two wide, so 0x0A gives "0A". A reply of any other length falls through to
        /// HardwareException(NotSupported), even on HDLC.
        /// </summary>
        public string GetMacAddress()
        {
            if (IsHdlcProtocol())
            {
                byte[] array = ReadHdlcParameter(HdlcParameters.MacAddress);//MWD

                if (array.Length == 6)
                    return String.Format("{0}-{1}-{2}-{3}-{4}-{5}",
                                                                    array[0].ToString("X").PadLeft(2, '0'),
                                                                    array[1].ToString("X").PadLeft(2, '0'),
                                                                    array[2].ToString("X").PadLeft(2, '0'),
                                                                    array[3].ToString("X").PadLeft(2, '0'),
                                                                    array[4].ToString("X").PadLeft(2, '0'),
                                                                    array[5].ToString("X").PadLeft(2, '0'));

            }
            throw new HardwareException(NotSupported);
        }
        #endregion

        #region IP Address
        public string GetIpAddress(bool bIsForStVision = false)
        {
            if (IsHdlcProtocol())
            {
                byte[] array = ReadHdlcParameter(HdlcParameters.IpAddress);//IPA
                if (bIsForStVision && array.Length == 4)

                    return string.Format("{0}.{1}.{2}.{3}", array[0], array[1], array[2], array[3]);
                else
                    return ConvertHdlcNumberToIp(Encoding.GetEncoding(1252).GetString(array));
            }
            else
                throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// The MAC text is converted by ConvertMacAddressToHdlcNumber before it is written.
        /// GetMacAddress does not read back through a matching converter; it formats the raw bytes
        /// itself.
        /// </summary>
        public bool SetMacAddress(string value)
        {
            if (IsHdlcProtocol())
                return WriteHdlcParameter(HdlcParameters.MacAddress, ConvertMacAddressToHdlcNumber(value)); //MWD
            else
                throw new HardwareException(NotSupported);
        }
        /// <summary>
        /// Always writes through ConvertIpToHdlcNumber, whichever form the matching getter used to
        /// read the value.
        /// </summary>
        public bool SetIpAddress(string value)
        {
            if (IsHdlcProtocol())
                return WriteHdlcParameter(HdlcParameters.IpAddress, ConvertIpToHdlcNumber(value)); //IPA
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region Subnet
        public string GetSubnet(bool bIsForStVision = false)
        {
            if (IsHdlcProtocol())
            {
                byte[] array = ReadHdlcParameter(HdlcParameters.Subnet);//SDA
                if (bIsForStVision && array.Length == 4)

                    return string.Format("{0}.{1}.{2}.{3}", array[0], array[1], array[2], array[3]);
                else
                    return ConvertHdlcNumberToIp(Encoding.GetEncoding(1252).GetString(array));
            }
            else
                throw new HardwareException(NotSupported);
        }
        public bool SetSubnet(string value)
        {
            if (IsHdlcProtocol())
                return WriteHdlcParameter(HdlcParameters.Subnet, ConvertIpToHdlcNumber(value)); //SDA
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region Getway
        public string GetGetway(bool bIsForStVision = false)
        {
            if (IsHdlcProtocol())
            {
                byte[] array = ReadHdlcParameter(HdlcParameters.Getway);//WDA
                if (bIsForStVision && array.Length == 4)

                    return string.Format("{0}.{1}.{2}.{3}", array[0], array[1], array[2], array[3]);
                else
                    return ConvertHdlcNumberToIp(Encoding.GetEncoding(1252).GetString(array));
            }
            else
                throw new HardwareException(NotSupported);
        }
        public bool SetGetway(string value)
        {
            if (IsHdlcProtocol())
                return WriteHdlcParameter(HdlcParameters.Getway, ConvertIpToHdlcNumber(value)); //WDA
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region Server
        /// <summary>
        /// Has no STVision option, so the stored bytes are always decoded as code page 1252 text
        /// and passed through ConvertHdlcNumberToIp.
        /// </summary>
        public string GetServer()
        {
            if (IsHdlcProtocol())
                return ConvertHdlcNumberToIp(Encoding.GetEncoding(1252).GetString(ReadHdlcParameter(HdlcParameters.Server)));//SRV
            else
                throw new HardwareException(NotSupported);
        }
        public bool SetServer(string value)
        {
            if (IsHdlcProtocol())
                return WriteHdlcParameter(HdlcParameters.Server, ConvertIpToHdlcNumber(value));//SRV
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region Reapet Check
        /// <summary>
        /// HDLC returns the stored number. On the text path a "DISABLE" reply or an empty reply
        /// gives 0, and any other non-numeric reply makes Convert.ToInt32 throw FormatException.
        /// </summary>
        public int GetReapetCheck()
        {
            if (IsHdlcProtocol())
                return GetClockNumberParameter(HdlcParameters.RepeatTime);
            else
            {
                string value = ReadParameter("RRCK");
                if (value == "DISABLE")
                    return 0;
                return !string.IsNullOrEmpty(value) ? Convert.ToInt32(value) : 0;
            }
        }

        /// <summary>
        /// The range depends on protocol: HDLC clamps to 0..99 and the text path to 0..30 (45
        /// becomes 30). The text value is sent as two digits, so 7 goes out as "WRCK07".
        /// </summary>
        public bool SetReapetCheck(int reapetCheck)
        {
            if (IsHdlcProtocol())
            {
                if (reapetCheck < 0) reapetCheck = 0;
                else if (reapetCheck > 99) reapetCheck = 99;
                return SetClockNumberParameter(HdlcParameters.RepeatTime, reapetCheck, 1);
            }
            else
            {
                if (reapetCheck < 0) reapetCheck = 0;
                else if (reapetCheck > 30) reapetCheck = 30;
                string reply = WriteParameter("WRCK" + reapetCheck.ToString().PadLeft(2, '0'));
                return reply == "RPT OK";
            }
        }
        #endregion

        #region StandByTime
        /// <summary>
        /// HDLC-only. The setter clamps to 0..99 before writing, so -5 is stored as 0 and 150 as
        /// 99.
        /// </summary>
        public int GetStandbyTime()
        {
            if (IsHdlcProtocol())
                return GetClockNumberParameter(HdlcParameters.StandbyTime);
            else
                throw new HardwareException(NotSupported);
        }

        public bool SetStandbyTime(int standbyTime)
        {
            if (IsHdlcProtocol())
            {
                if (standbyTime < 0) standbyTime = 0;
                else if (standbyTime > 99) standbyTime = 99;
                return SetClockNumberParameter(HdlcParameters.StandbyTime, standbyTime, 1);
            }
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region Restaurant Reapet Check
        /// <summary>
        /// Uses the same RRCK/WRCK commands as the numeric repeat check but sends Y/N, and it sends
        /// text commands without checking the protocol. Any reply other than "DISABLE" counts as
        /// enabled, including an empty or error reply.
        /// </summary>
        public bool GetReapetCheckRestaurant()
        {
            string value = ReadParameter("RRCK");
            return value != "DISABLE";
        }
        public bool SetReapetCheckRestaurant(bool enable)
        {
            string value = WriteParameter("WRCK" + (enable ? "Y" : "N"));
            return value == "RPT OK";
        }
        #endregion

        #region Validity check
        /// <summary>
        /// Text commands only, with no protocol check. True requires the exact reply "YES", and the
        /// setter succeeds only on "VAL OK".
        /// </summary>
        public bool GetValidityCheck()
        {
            string value = ReadParameter("RVCK");
            return value == "YES";
        }
        public bool SetValidityCheck(bool enable)
        {
            string value = WriteParameter("WVCK" + (enable ? "Y" : "N"));
            return value == "VAL OK";
        }
        #endregion

        #region PC Check State
        /// <summary>
        /// HDLC delegates to GetHdlcPCCheckState. Otherwise "S" is sent with 1 as the second
        /// argument for RS232 and 6 for any other protocol. An RS232 reply must be exactly "Y".
        /// Other protocols test the fourth character, so a reply of one to three characters throws
        /// IndexOutOfRangeException.
        /// </summary>
        public bool GetPCCheckState()
        {
            if (IsHdlcProtocol())
                return GetHdlcPCCheckState();
            int MetodNumber = Protocol is RS232 ? 1 : 6;
            string value = _connection.SendCommandAndGetResult("S", MetodNumber);
            if (string.IsNullOrEmpty(value))
                return false;
            else if (Protocol is RS232)
                return value == "Y";
            return value[3] == 'Y';
        }
        /// <summary>
        /// Sends "P" to enable and "Q" to disable, and reads the acknowledgement the same way
        /// GetPCCheckState reads its reply: exactly "G" on RS232, the fourth character 'G'
        /// otherwise.
        /// </summary>
        public bool SetPCCheckState(bool enable)
        {
            if (IsHdlcProtocol())
                return SetHdlcPCCheckState(enable);
          
            string sendValue = enable ? "P" : "Q";
            int MetodNumber = Protocol is RS232 ? 1 : 6;
            string value = _connection.SendCommandAndGetResult(sendValue, MetodNumber);
            if (string.IsNullOrEmpty(value))
                return false;
            else if (Protocol is RS232)
                return value == "G";
            return value[3] == 'G';
        }
        #endregion

        #region PC Check Type
        /// <summary>
        /// Text commands only. Any reply other than the three known words, including an empty or
        /// error reply, is reported as SendOnline.
        /// </summary>
        public PCCheckType GetPCCheckType()
        {
            string value = ReadParameter("RPCF");
            switch (value)
            {
                case "ANYWAY":
                    return PCCheckType.RecordAnyway;
                case "INHIBIT":
                    return PCCheckType.InhibitRecording;
                case "ONLINE":
                    return PCCheckType.SendOnline;
                default:
                    return PCCheckType.SendOnline;
            }
        }

        /// <summary>
        /// A value outside the three cases leaves sendValue empty, so the bare "WPCF" is sent and
        /// the result depends only on the clock's reply.
        /// </summary>
        public bool SetPCCheckType(PCCheckType pcheckType)
        {
            string sendValue = string.Empty;
            switch (pcheckType)
            {
                case PCCheckType.RecordAnyway:
                    sendValue = "R";
                    break;
                case PCCheckType.InhibitRecording:
                    sendValue = "I";
                    break;
                case PCCheckType.SendOnline:
                    sendValue = "O";
                    break;
            }
            return WriteParameter("WPCF" + sendValue) == "PCFAIL OK";
        }
        #endregion


        #region Clock ID Type
        /// <summary>
        /// Text commands only. Unknown replies default to ID35. ID8 is written as "8D" and read
        /// back as "ID8".
        /// </summary>
        public ClockIdFormat GetIdFromat()
        {
            string value = ReadParameter("RPXR");
            switch (value)
            {
                case "ID35":
                    return ClockIdFormat.ID35;
                case "ID6H":
                    return ClockIdFormat.ID6H;
                case "ID8":
                    return ClockIdFormat.ID8;
                default:
                    return ClockIdFormat.ID35;
            }
        }
        public bool SetIdFromat(ClockIdFormat clockIdFormat)
        {
            string sendValue = string.Empty;
            switch (clockIdFormat)
            {
                case ClockIdFormat.ID35:
                    sendValue = "35";
                    break;
                case ClockIdFormat.ID6H:
                    sendValue = "6H";
                    break;
                case ClockIdFormat.ID8:
                    sendValue = "8D";
                    break;
            }


            string value = WriteParameter("WPXR" + sendValue);
            return value == "PXRID OK";
        }
        #endregion

        #region Setup Password
        /// <summary>
        /// On HDLC any failure is swallowed and returned as an empty string, the same value used
        /// for "no password", so callers cannot tell the two apart.
        /// </summary>
        public string GetSetupPassword()
        {
            if (IsHdlcProtocol())
            {
                try
                {
                    int number = GetClockNumberParameter(HdlcParameters.SetupPassword);
                    return number.ToString();
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
            string value = ReadParameter("RPSW");
            // A reply that starts with the character of code 54, and whose text after its first
            // three characters passes RS485.IsValidPacket, is trimmed to drop those three leading
            // characters and the final character. A stored "0" is then reported as no password.
            if (value.StartsWith(((char)54).ToString())
                && RS485.IsValidPacket(value.Substring(3, value.Length - 3)))
                value = value.Substring(3, value.Length - 4);
            return value == "0" ? string.Empty : value;
        }

        /// <summary>
        /// On HDLC, empty or null means 0. Text that is not a number, or does not fit in an int, is
        /// rethrown as HardwareException with the six-digit message. The value is passed with 3 as
        /// the last argument.
        /// </summary>
        public bool SetSetupPassword(string password)
        {
            if (IsHdlcProtocol())
            {
                int value;
                try
                {
                    value = string.IsNullOrEmpty(password) ? 0 : Convert.ToInt32(password);
                }
                catch (Exception)
                {
                    throw new HardwareException("Password only can be max 6 digit");
                }
                return SetClockNumberParameter(HdlcParameters.SetupPassword, value, 3);
            }

            // The text path needs a non-null password, because Trim runs before the empty check. A
            // literal "000000" or anything longer than 6 characters throws ArgumentException. An
            // empty or all-space value is then written as "000000", which is how a password is
            // cleared.
            password = password.Trim();
            if (password == "000000" || password.Length > 6)
                throw new ArgumentException();
            
            if (string.IsNullOrEmpty(password))
                password = "000000";
            return WriteParameter("WPSW" + password) == "PASS OK";
        }
        #endregion

        #region Indentify
        /// <summary>
        /// Text commands only; true requires the exact reply "ENABLE", and any other reply reads as
        /// disabled.
        /// </summary>
        public bool GetIndentifyState()
        {
            string value = ReadParameter("RIDN");
            return value == "ENABLE";
        }

        public bool SetIndentifyState(bool enable)
        {
            string value = WriteParameter("WIDN" + (enable ? "Y" : "N"));
            return value == "IDN OK";
        }
        #endregion

        #region Verify
        /// <summary>
        /// Same pattern as Identify, with RVER/WVER and the "VER OK" acknowledgement.
        /// </summary>
        public bool GetVerifyState()
        {
            string value = ReadParameter("RVER");
            return value == "ENABLE";
        }

        public bool SetVerifyState(bool enable)
        {
            string value = WriteParameter("WVER" + (enable ? "Y" : "N"));
            return value == "VER OK";
        }
        #endregion

        #region Standby wait
        public int GetStandbyWait()
        {
            return ReadIntParameter("RSTB");
        }
        /// <summary>
        /// Clamps to 0..20 and sends two digits, so 3 goes out as "WSTB03" and 25 as "WSTB20".
        /// There is no HDLC branch.
        /// </summary>
        public bool SetStandbyWait(int wait)
        {
            if (wait < 0) wait = 0;
            else if (wait > 20) wait = 20;
            string value = WriteParameter("WSTB" + wait.ToString().PadLeft(2, '0'));
            return value == "STB OK";
        }
        #endregion

        #region Print Receipt
        /// <summary>
        /// Text commands only; true requires the exact reply "YES".
        /// </summary>
        public bool GetPrintReceipt()
        {
            string value = ReadParameter("RPFS");
            return value == "YES";
        }
        public bool SetPrintReceipt(bool enable)
        {
            string value = WriteParameter("WPFS" + (enable ? "Y" : "N"));
            return value == "PFS OK";
        }
        #endregion

        #region Reserve Enable
        /// <summary>
        /// -1 Error
        /// 0 Normal
        /// 1 Reserve
        /// </summary>
        /// <returns></returns>
        public int GetReserveState()
        {
            // Any reply other than "NORMAL" or "RESERVE", including an empty one, gives -1.
            string value = ReadParameter("RRSV");
            if (value == "NORMAL")
                return 0;
            else if (value == "RESERVE")
                return 1;
            else
                return -1;
        }
        public bool SetReserveState(bool enable)
        {
            string value = WriteParameter("WRSV" + (enable ? "Y" : "N"));
            return value == "RESERVE OK";
        }
        #endregion
        #endregion
    }
}
