using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TorleTor
{
    public partial class NewClock : NewDevice
    {
        #region Private Pro

        #region Access Over Firmwares ≤2.65

        private bool WaitForClockToBeReady()
        {
            bool clockIsReady = false;
            for (int i = 0; i < cn.RetryCount; i++)
            {
                int startTickCount = Environment.TickCount;
                while (true)
                {
                    try
                    {
                        DateTime now = GetDateTime();
                        clockIsReady = true;
                        break;
                    }
                    catch { }

                    bool readTimeout = false;

                    int endTickCount = Environment.TickCount;
                    if (endTickCount > startTickCount)
                        readTimeout = endTickCount - startTickCount >= cn.ReadTimeout;
                    else if (endTickCount < startTickCount)
                        readTimeout = ((int.MaxValue - startTickCount) + endTickCount) >= cn.ReadTimeout;

                    if (readTimeout)
                        break;

                    Thread.Sleep(50);
                }

                if (clockIsReady)
                    break;
            }
            return clockIsReady;
        }

        #endregion

        #region Access Over Firmwares ≥2.7

        private bool GetClockStateParameter(HdlcParameters parameter)
        {
            byte[] result = ReadHdlcParameter(parameter);

            if (result.Length == 0)
                throw new HardwareException("Unknown Clock Command");

            switch (result[0])
            {
                case 0x00:
                    return false;
                case 0x01:
                    return true;
                default:
                    throw new HardwareException("Unknown Clock State");
            }
        }

        private bool SetClockStateParameter(HdlcParameters parameter, bool enable)
        {
            return WriteHdlcParameter(parameter, new[] { enable ? (byte)0x1 : (byte)0x0 });
        }

        private int GetClockNumberParameter(HdlcParameters parameter)
        {
            byte[] result = ReadHdlcParameter(parameter);
            return Hdlc.BytesToInt32(result);
        }

        private int GetClockNumberParameter(HdlcParameters parameter, int index)
        {
            byte[] result = ReadHdlcParameter(parameter, index);
            return Hdlc.BytesToInt32(result);
        }

        private bool SetClockNumberParameter(HdlcParameters parameter, int value, int len)
        {
            byte[] val = Hdlc.Int32ToBytes(value);
            byte[] buffer = new byte[len];

            Array.Copy(val, 0, buffer, 0, len);

            return WriteHdlcParameter(parameter, buffer);
        }

        #endregion Access Over Firmwares ≥2.7

        private bool ConnectDisconnectSensor(bool disconnect)
        {
            return ConnectDisconnectSensor(disconnect, false);
        }

        private bool ConnectDisconnectSensor(bool disconnect, bool tryToConnect)
        {
            if (this.Sensor == null)
                return false;

            int baudrate = disconnect ? ClockModeBaudrate : SensorModeBaudrate;

            if (PcToFPM)
            {
                try
                {
                    bool sensorIsBusy = this.Sensor.IsBusy();
                    if (disconnect)
                        DisconnectFromSensor(baudrate);
                    return true;
                }
                catch
                {
                    if (tryToConnect)
                        PcToFPM = false;
                    else
                        return false;
                }
            }

            if (!PcToFPM)
            {
                bool sensorDetectorIsPresent;
                bool testConnection = TestConnection(false, false, out sensorDetectorIsPresent);
                if (sensorDetectorIsPresent)
                    return false;
                if (!testConnection)
                {
                    //Change FPM from clock to pc
                    SwitchFPMBetweenMainboardAndPC(false);
                    testConnection = TestConnection(false, false, out sensorDetectorIsPresent);
                }
                if (!testConnection & tryToConnect)
                    testConnection = FindBaudRate() != 0; //Try Find Baudrate


                if (testConnection)
                {
                    _firmwareVer = 0;
                    string firmwareVer = GetFirmwareVersion();
                    string model = GetModel();

                    if (!String.IsNullOrEmpty(firmwareVer) && firmwareVer.Length > 3)
                        float.TryParse(firmwareVer.Substring(3, firmwareVer.Length - 3).Trim(), out _firmwareVer);

                    if (_firmwareVer < 2.7 && model.IndexOf("R2") < 0)
                        return ConnectDisconnectClockSensor265(disconnect, tryToConnect, baudrate);

                    return ConnectDisconnectClockSensor270(disconnect, baudrate);
                }
            }

            return false;
        }

        private bool SetUserReadPointer(int addr)
        {
            if (IsHdlcProtocol())
                throw new HardwareException(NotSupported);


            bool setUserPointerOk = false;
            int badRecordRetryCount = 0;
            while (badRecordRetryCount < this.MaxBadRecordRetryCount)
            {
                string response = cn.SendCommandAndGetResult("AUR=" + addr.ToString(), "\r");

                if (string.IsNullOrEmpty(response))
                    Thread.Sleep(50);
                else if (response.IndexOf("OK") >= 0)
                {
                    setUserPointerOk = true;
                    break;
                }
                badRecordRetryCount++;
            }

            if (!setUserPointerOk)
            {
                Logger.Log(TraceEventType.Error, "Clock::SetUserReadPointer Error setUserPointerOk = false");
            }

            return setUserPointerOk;
        }

        private bool SetClockSerialNumberParameter(HdlcParameters parameter, long value, int len)
        {
            byte[] val = Hdlc.Int64ToBytes(value);
            byte[] buffer = new byte[len];

            Array.Copy(val, 0, buffer, 0, len);

            return WriteHdlcParameter(parameter, buffer);
        }

        private bool SetClockParameter(HdlcParameters parameter, long value, int len)
        {
            byte[] val = Hdlc.Int64ToBytes(value);
            byte[] buffer = new byte[len];

            Array.Copy(val, 0, buffer, 0, len);

            return WriteHdlcParameter(parameter, buffer);
        }

        private int GetClockParameter(HdlcParameters parameter)
        {
            byte[] result = ReadHdlcParameter(parameter);
            return Hdlc.BytesToInt32(result);
        }

        private int GetClockParameter(HdlcParameters parameter, int index)
        {
            byte[] result = ReadHdlcParameter(parameter, index);
            return Hdlc.BytesToInt32(result);
        }

        private bool SetClockParameter(HdlcParameters parameter, int value, int len)
        {
            byte[] val = Hdlc.Int32ToBytes(value);
            byte[] buffer = new byte[len];

            Array.Copy(val, 0, buffer, 0, len);

            return WriteHdlcParameter(parameter, buffer);
        }

        private string ReadIOModeSetting()
        {
            byte[] readResult = cn.SendCommandAndGetHdlcResult(new byte[] { 0x65 });

            if (readResult == null || readResult.Length == 0)
                throw new InvalidRecordException(string.Empty);

            string result = Encoding.GetEncoding(1252).GetString(readResult);
            return result.ToString();
        }
        #endregion

        public bool SetDeviceReset(string dailyPass, bool bIsOldVersion = true)
        {
            if (IsHdlcProtocol())
            {
                if (bIsOldVersion)
                    return SetClockParameter(HdlcParameters.ClockReset, Convert.ToInt32(dailyPass), 4);
                else
                    return SetClockParameter(HdlcParameters.ClockReset, Convert.ToInt64(dailyPass), 8);
            }

            throw new HardwareException(NotSupported);
        }

        public int GetLogDataCount(int nItemType)
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);

            byte[] rCmd = new byte[6];
            byte[] tmp = Hdlc.Int64ToBytes(nItemType);
            int nItemCount = 0;

            try
            {
                rCmd[0] = 0xB9;

                Array.Copy(tmp, 0, rCmd, 1, 5);

                if (!cn.Connected)
                    cn.Connect();

                cn.ClearInputBuffer(false);

                for (int i = 0; i < cn.RetryCount; i++)
                {
                    Logger.Log(TraceEventType.Verbose, "GetLogDataCount Try=" + i);

                    byte[] result = cn.SendCommandAndGetHdlcResult(rCmd);

                    if (result == null || result.Length == 0)
                        continue;

                    int nshift = 0;
                    nItemCount = 0;
                    foreach (byte ch in result)
                    {
                        nItemCount |= ch << nshift;
                        nshift += 8;
                    }
                }
                return nItemCount;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public bool GetLogData(int nItemType, out MemoryStream picdata)
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);

            byte[] rCmd = new byte[6];
            byte[] tmp = Hdlc.Int64ToBytes(nItemType);
            bool isHdlcWithError = true;
            picdata = new MemoryStream();
            try
            {
                rCmd[0] = 0xB7;// Get log files

                Array.Copy(tmp, 0, rCmd, 1, 5);

                if (!cn.Connected)
                    cn.Connect();

                cn.ClearInputBuffer(false);

                for (int i = 0; i < cn.RetryCount; i++)
                {
                    Logger.Log(TraceEventType.Verbose, "Getting GetLogData Files Try=" + i);

                    if (!cn.SendCommand(rCmd))
                        continue;

                    bool? isDone = GetHdlcImage(ref picdata, out isHdlcWithError);

                    if (isDone.HasValue)
                        return isDone.Value;

                    if (!isHdlcWithError)
                        break;
                }

                Logger.Log(TraceEventType.Verbose, isHdlcWithError ? "Getting Clock Log Files Completed With Error" : "Getting Clock Log Files Completed Successfully");

                return !isHdlcWithError;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool SetDeviveVideoOutput(int state)
        {
            if (IsHdlcProtocol())
                return SetClockParameter(HdlcParameters.VideoOutput, state);
            throw new HardwareException(NotSupported);
        }

        public NetworkType GetNetworkType()
        {
            if (IsHdlcProtocol())
            {
                int nt = GetClockNumberParameter(HdlcParameters.NetworkType);
                return (NetworkType)nt;
            }
            throw new HardwareException("Unknown SoundMessages Type");
        }

        public string GetIOModeSetting()
        {
            if (IsHdlcProtocol())
                return ReadIOModeSetting();

            return string.Empty;
        }

        public bool GetClockStateParam(HdlcParameters hdlcParameters)
        {
            return GetClockStateParameter(hdlcParameters);
        }

        public int GetTouchKeys()
        {
            if (IsHdlcProtocol())
                return Hdlc.BytesToInt32(ReadHdlcParameter(HdlcParameters.TouchKey));

            throw new HardwareException(NotSupported);
        }

        public int GetSensorSetting(HdlcParameters param)
        {
            if (IsHdlcProtocol())
                return Hdlc.BytesToInt32(ReadHdlcParameter(param));
            throw new HardwareException(NotSupported);
        }

        public CardType GetCardType()
        {
            if (IsHdlcProtocol())
            {
                int ct = GetClockNumberParameter(HdlcParameters.CardType);
                return (CardType)ct;
            }

            throw new HardwareException("Unknown CardType Type");
        }

        public bool SetTouchKeys(string touchKeyCode)
        {
            if (IsHdlcProtocol())
                return SetClockParameter(HdlcParameters.TouchKey, Convert.ToInt32(touchKeyCode), 4);
            throw new HardwareException(NotSupported);
        }

        public bool GetDayLightSaving(bool isForSTVision = false)
        {
            if (IsHdlcProtocol())
                return GetClockStateParam(HdlcParameters.DaylightSaving);

            string dlsType = "ENABLE";
            if (!isForSTVision)
                dlsType = ReadParameter("RDLS");
            return dlsType == "ENABLE";
        }

        public bool SetNetworkPort(int value)
        {
            if (IsHdlcProtocol())
                return SetClockParameter(HdlcParameters.Port, value, 2);
            throw new HardwareException(NotSupported);
        }

        public bool SetFirewallStatus(string firewallParam, bool bIsOldVersion = true)
        {
            if (IsHdlcProtocol())
            {
                if (bIsOldVersion)
                    return SetClockParameter(HdlcParameters.FirewallStatus, Convert.ToInt32(firewallParam), 4);
                else
                    return SetClockParameter(HdlcParameters.FirewallStatus, Convert.ToInt64(firewallParam), 8);
            }

            throw new HardwareException(NotSupported);
        }

        public bool SetClockParameter(HdlcParameters param, int nValueIndex)
        {
            if(IsHdlcProtocol())
                return SetClockParameter(param, nValueIndex, 1);
            throw new HardwareException(NotSupported);
        }

        public bool SetDeviceSerial(long nDeviceSerialNo)
        {
            if (IsHdlcProtocol())
                return SetClockSerialNumberParameter(HdlcParameters.DeviceSerialNumber, nDeviceSerialNo, 8);
            throw new HardwareException(NotSupported);
        }

        public HdlcResults SendDataCommand(byte[] command)
        {
            if (!cn.Connected)
                cn.Connect();

            cn.ClearInputBuffer(false);

            if (this.cn is NewTcpipConnection)
                (this.cn as NewTcpipConnection).MaxPacketSize = Int32.MaxValue;
            else
                (this.cn as NewSerialConnection2).MaxPacketSize = Int32.MaxValue;

            byte[] response = cn.SendCommandAndGetHdlcResult(command);

            return Hdlc.GetResultType(response);
        }

        public IEnumerator<Record> GetEnumerator()
        {
            while (!IsEmpty())
                yield return GetRecord();
        }

        public override bool IsEmpty()
        {
            if (IsHdlcProtocol())
                return HdlcIsEmpty();
            else
            {
                int bufferSize = Protocol is RS232 ? 1 : 6;
                string response = cn.SendCommandAndGetResult("A", bufferSize);
                cn.LastReadData += response;

                response = Protocol.GetPacketData(response);
                if (string.IsNullOrEmpty(response))
                    throw new InvalidRecordException(response);

                return response == "1";
            }
        }

        public override void NextRecord()
        {
            if (IsHdlcProtocol())
            {
                HdlcNextRecord();
            }
            else
            {
                int bufferSize = Protocol is RS232 ? 1 : 6;
                string response = cn.SendCommandAndGetResult("I", bufferSize);
            }
        }

        public bool SwitchFPMBetweenMainboardAndPC(bool toPc)
        {
            if (IsHdlcProtocol())
                return HdlcSwitchFpmBetweenMainboardAndPc(toPc);

            bool result = false;

            if (toPc)
            {
                if (cn.SendCommandAndCheckResult("V", "G"))
                {
                    _pcToFpm = true;
                    result = true;
                }
            }
            else
            {
                if (Protocol is RS485)
                {
                    if (cn.SendCommandAndCheckResult("WREL", "G"))
                    {
                        _pcToFpm = false;
                        result = true;
                    }
                }
                else //Comap 232
                {
                    cn.SendCommand("G");
                    cn.SendCommand("WREL");
                    Thread.Sleep(200);
                    if (cn.SendCommandAndCheckResult("W", "G"))
                    {
                        _pcToFpm = false;
                        result = true;
                    }
                }
            }
            Thread.Sleep(500);

            if (result)
            {
                Logger.Log(TraceEventType.Verbose, toPc ? "Successfully switch FPM to PC mode in SwitchFPMBetweenMainboardAndPC method,Clock class" : "Successfully switch FPM to Mainboard mode in SwitchFPMBetweenMainboardAndPC method,Clock class");
            }
            else
            {
                Logger.Log(TraceEventType.Verbose, toPc ? "Switch FPM to PC mode failed in SwitchFPMBetweenMainboardAndPC method,Clock class" : "Switch FPM to Mainboard mode failed in SwitchFPMBetweenMainboardAndPC method,Clock class");
            }
            return result;
        }

        public override DateTime GetDateTime()
        {
            if (IsHdlcProtocol())
                return HdlcGetDateTime();

            string response = cn.SendCommandAndGetResult("E", 18);
            cn.LastReadData += response;
            if (response.StartsWith("") && RS485.IsValidPacket(response.Substring(3, response.Length - 4)))
                response = response.Substring(3, response.Length - 5);
            else response = string.Empty;

            if (string.IsNullOrEmpty(response))
                throw new InvalidRecordException(response);
            int year = Convert.ToInt16(response.Substring(0, 4));
            int month = Convert.ToInt16(response.Substring(4, 2));
            int day = Convert.ToInt16(response.Substring(6, 2));
            int weekDay = Convert.ToInt16(response.Substring(8, 1));
            int hour = Convert.ToInt16(response.Substring(9, 2));
            int minute = Convert.ToInt16(response.Substring(11, 2));
            DateTime val;
            if (year < 1500 && year > 70)
            {
                if (year < 1300)
                    year += 1300;
                PersianCalendar persianCalender = new PersianCalendar();
                val = persianCalender.ToDateTime(year, month, day, hour, minute, 0, 0);
                DateType = DateType.Solar;
            }
            else
            {
                val = new DateTime(year, month, day, hour, minute, 0, 0);
                DateType = DateType.Christian;
            }
            _lastReadDateTime = val;
            _isDateTimeRead = true;
            _lastReadDateTimeTickCount = Environment.TickCount;

            return val;
        }

        public override void SetDateTime(DateTime dateTime)
        {
            if (IsHdlcProtocol())
            {
                HdlcSetDateTime(dateTime);
                return;
            }

            if (!cn.SendCommandAndCheckResult("G", "!"))
                throw new HardwareException("Clock is not ready");
            string response = cn.SendCommandAndGetResult("T" + dateTime.ToString("yyyyMMdd") + ((int)dateTime.DayOfWeek + 1) + dateTime.ToString("HHmm"), "G");
            if (response.IndexOf('G') == -1)
                throw new HardwareException("Set date and time failed");
        }

        public override string GetFirmwareVersion()
        {
            if (IsHdlcProtocol())
                return HdlcGetFirmwareVersion();

            string response = cn.SendCommandAndGetResult("AFV?", "\r");
            return Protocol.GetPacketData(response);
        }
        public void PrepareSensor()
        {
            Sensor.Restart();
            Sensor.Prepare();
            Sensor.IsFreeScan = false;
            Sensor.ApplySettings();
        }
        public override string GetModel()
        {
            if (IsHdlcProtocol())
                return HdlcGetModel();

            string response = cn.SendCommandAndGetResult("X", "\r");
            if (!string.IsNullOrEmpty(response))
                response = (response[0] == 0x01) ? response.Substring(3, response.Length - 5) : response.Substring(0, response.Length - 1);
            return response;
        }

        public override Record GetRecord()
        {
            if (IsHdlcProtocol())
                return HdlcGetRecord();

            if (!_isDateTimeRead || MustReadDateTime())
                GetDateTime();

            string response = cn.SendCommandAndGetResult("C", "\r");
            cn.LastReadData += response;

            ClockRecord record;
            try
            {
                record = ProccessRecordData(response);
                _badRecordRetryCount = 0;
                var debuggingData = "Get Record in Clock class GetRecord method: " + Environment.NewLine
                  + "AbsenceType: " + record.AbsenceType.ToString() + Environment.NewLine
                  + "DateTime: " + record.DateTime.ToString() + Environment.NewLine
                  + "FingerPrint: " + record.FingerPrint.ToString() + Environment.NewLine
                  + "ID: " + record.ID.ToString() + Environment.NewLine
                  + "IOType: " + record.IOType.ToString() + Environment.NewLine
                  + "IsLeaveOfAbsence: " + record.IsLeaveOfAbsence.ToString() + Environment.NewLine
                  + "IsMission: " + record.IsMission.ToString() + Environment.NewLine;
                Logger.Log(TraceEventType.Verbose, debuggingData);
            }
            catch (InvalidDataInRecordException)
            {
                _badRecordRetryCount++;
                if (_badRecordRetryCount >= this.MaxBadRecordRetryCount)
                {
                    NextRecord();
                    _badRecordRetryCount = 0;
                }
                throw;
            }
            catch (InvalidRecordException)
            {
                _badRecordRetryCount++;
                if (_badRecordRetryCount >= this.MaxBadRecordRetryCount)
                {
                    NextRecord();
                    _badRecordRetryCount = 0;
                }
                throw;
            }
            catch (System.Exception ex)
            {
                record=null;
                Logger.Log(TraceEventType.Error, "Exception generated in Clock class, GetRecord method :" + Environment.NewLine + ex.Message);
            }
            return record;
        }

        public List<ClockRecord> Dump(int startAddress, int count, out List<string> badRecords,bool isMustCorrectAll)
        {
            if (IsHdlcProtocol())
                return HdlcDump(startAddress, count, out badRecords);


            if (_deviceModel == string.Empty)
            {
                _deviceModel = GetModel();

            }

            DateTime startTime = DateTime.Now;
            List<ClockRecord> lsRecord = new List<ClockRecord>();
            badRecords = new List<string>();
            int badRecordRetryCount = 0;
            int allEmtryReturnCount = 0;
            //چک کردن ساعت برای فهمیدن اینکه آیا کلاک در حالت پیام صوتی است یا خیر
            if (!_isDateTimeRead || MustReadDateTime())
            {
                for (int i = 0; i < MaxBadRecordRetryCount; i++)
                {
                    try
                    {
                        GetDateTime();
                    }
                    catch
                    {
                        if (i == MaxBadRecordRetryCount - 1)
                        {
                            badRecords.Add("can not read time");

                            return lsRecord;
                        }
                        continue;
                    }
                    break;
                }
            }
            bool setUserPointerOk = SetUserReadPointer(startAddress);
            if (!setUserPointerOk)
                throw new HardwareException("Error in Setting User Read Pointer");

            _operationCanceled = false;
            int i2 = 0;
            while (i2 < count)
            {
                cn.ClearInputBuffer(false);
                string record = cn.SendCommandAndGetResult("U", "\r");

                startAddress++;// فقط جهت محاسبه آدرس استفاده شده

                try
                {
                    ClockRecord item = ClockRecord.Parse(record, _lastReadDateTime, DateType);
                    i2++;//Read OK
                    badRecordRetryCount = 0;//Read OK

                    lsRecord.Add(item);
                }
                catch (Exception e1)
                {
                    if (e1 is InvalidRecordException || e1 is InvalidDataInRecordException)
                    {
                        badRecordRetryCount++;

                        bool storeBadRecord;
                        if (!string.IsNullOrEmpty(record))
                        {
                            Logger.Log(TraceEventType.Error, string.Format("Clock::Dump InvalidRecordException or InvalidDataInRecordException: isMustCorrectAll = false && data = {0}", record)
                                                              + Environment.NewLine + e1.Message);
                            storeBadRecord = isMustCorrectAll;
                        }
                        else
                        {
                            allEmtryReturnCount++;
                            storeBadRecord = true;
                        }

                        //Check if current record is bad
                        if (badRecordRetryCount >= MaxBadRecordRetryCount || !storeBadRecord)
                        {
                            badRecordRetryCount = 0;
                            i2++;//Read Bad
                            badRecords.Add(record);
                            Logger.Log(TraceEventType.Error, string.Format("Clock::Dump InvalidRecordException or InvalidDataInRecordException: badRecordRetryCount >= MaxBadRecordRetryCount record:{0}  allEmtryReturnCount:{1}", i2, allEmtryReturnCount)
                                                            + Environment.NewLine + e1.Message);
                        }
                        else
                        {
                            setUserPointerOk = false;
                            int clockAddress = GetUserReadPointer();
                            Logger.Log(TraceEventType.Error, string.Format("Clock::Dump clockAddress:{0} startAddress:{1}", clockAddress, startAddress));

                            //Comp++ firmware 2.65 bug ( NUR => startaddr + 1 )
                            if (startAddress == clockAddress + 1)
                            {
                                startAddress--;
                                setUserPointerOk = SetUserReadPointer(startAddress);
                                if (!setUserPointerOk)
                                {
                                    badRecordRetryCount = 0;
                                    i2++;//Read Bad
                                    badRecords.Add(record);
                                }

                                Logger.Log(TraceEventType.Error, string.Format("Clock::Dump InvalidRecordException or InvalidDataInRecordException clockAddress == startAddress + 1 record:{0} allEmtryReturnCount:{1} badRecordRetryCount:{2} setUserPointerOk:{3}", i2, allEmtryReturnCount, badRecordRetryCount, setUserPointerOk)
                                                                    + Environment.NewLine + e1.Message);
                            }
                            else if (clockAddress < 0)//شاید کلاک سری خاصی از پیامهای صوتی رو ندین. چون آدرس رکوردها منفی میشه و به مشکل میخوریم           واسه همین آدرس کلاک که منفی میشه همون بیاز که با بادیده گرفته میشه
                            {
                                badRecordRetryCount = 0;
                                i2++;//Read Bad
                                badRecords.Add(record);
                                Logger.Log(TraceEventType.Error, string.Format("Clock::Dump InvalidRecordException or InvalidDataInRecordException clockAddress < 0 record:{0} allEmtryReturnCount:{1} badRecordRetryCount:{2} setUserPointerOk:{3}", i2, allEmtryReturnCount, badRecordRetryCount, setUserPointerOk)
                                                                    + Environment.NewLine + e1.Message);
                            }
                            else
                            {
                                Logger.Log(TraceEventType.Error, string.Format("Clock::Dump InvalidRecordException or InvalidDataInRecordException record:{0} allEmtryReturnCount:{1}  badRecordRetryCount:{2} setUserPointerOk:{3} clockAddress:{4} startAddress{5}", i2, allEmtryReturnCount, badRecordRetryCount, setUserPointerOk, clockAddress, startAddress)
                                                               + Environment.NewLine + e1.Message);
                            }
                        }
                    }
                    else//خطاهای دیگه ( مثل خطای فریم دیتای کوتاه تر از حد مجاز)
                    {
                        badRecordRetryCount = 0;
                        i2++;//Read Bad
                        badRecords.Add(record);
                        Logger.Log(TraceEventType.Error, string.Format("Clock::Dump Exception record:{0} badRecords.Count:{1} allEmtryReturnCount:{2}", i2, badRecords.Count, allEmtryReturnCount)
                                                          + Environment.NewLine + e1.Message);
                    }
                }
                Application.DoEvents();
                if (_operationCanceled)
                    break;
            }
            DateTime endTime = DateTime.Now;
            Logger.Log(TraceEventType.Verbose, string.Format("Clock::Dump Exception badRecords.size:{0} allEmtryReturnCount:{1} Duration:{2}", badRecords.Count, allEmtryReturnCount, endTime - startTime));
            return lsRecord;
        }

        public List<ClockRecord> Dump(int capacity, DateTime fromDate, DateTime toDate, out List<string> badRecords)
        {
            if (IsHdlcProtocol())
                return HdlcDump(capacity, fromDate, toDate, out badRecords);


            DateTime startTime = DateTime.Now;
            int userPointer = GetWritePointer();
            List<ClockRecord> lsRecord = new List<ClockRecord>();
            badRecords = new List<string>();
            int badRecordRetryCount = 0;
            int allEmtryReturnCount = 0;
            int startAddress = 0;
            //چک کردن ساعت برای فهمیدن اینکه آیا کلاک در حالت پیام صوتی است یا خیر
            if (!_isDateTimeRead || MustReadDateTime())
            {
                for (int i = 0; i < MaxBadRecordRetryCount; i++)
                {
                    try
                    {
                        GetDateTime();
                    }
                    catch
                    {
                        if (i == MaxBadRecordRetryCount - 1)
                        {
                            badRecords.Add("can not read time");

                            return lsRecord;
                        }

                        continue;
                    }
                    break;
                }
            }

            //Adjust User Pointer
            bool stopReadingRecords = false;
            bool setUserPointerOk;
            // User pointer to first element
            int allReadRecords = 0;
            userPointer = userPointer - 1;
            while (!stopReadingRecords && allReadRecords < capacity)
            {
                int reverseReadCount;
                if (userPointer - 17 >= 0)
                {
                    setUserPointerOk = SetUserReadPointer(userPointer - 17);
                    if (!setUserPointerOk)
                        throw new HardwareException("Error in Setting User Read Pointer");

                    startAddress = userPointer - 17;

                    reverseReadCount = 18;
                    userPointer -= reverseReadCount;


                }
                else if (userPointer > 0)
                {
                    //Read First Record
                    setUserPointerOk = SetUserReadPointer(0);
                    if (!setUserPointerOk)
                        throw new HardwareException("Error in Setting User Read Pointer");
                    startAddress = 0;
                    reverseReadCount = userPointer + 1;

                    userPointer = userPointer - userPointer;
                }
                else
                {
                    setUserPointerOk = SetUserReadPointer(capacity - 18);
                    if (!setUserPointerOk)
                        throw new HardwareException("Error in Setting User Read Pointer");
                    startAddress = capacity - 18;
                    reverseReadCount = 18;
                    userPointer = capacity - reverseReadCount - 1;

                }

                allReadRecords += reverseReadCount;
                _operationCanceled = false;
                int i2 = 0;
                while (i2 < reverseReadCount)
                {

                    cn.ClearInputBuffer(false);
                    string record = cn.SendCommandAndGetResult("U", "\r");


                    startAddress++;// فقط جهت محاسبه آدرس استفاده شده

                    try
                    {
                        ClockRecord item = ClockRecord.Parse(record, _lastReadDateTime, DateType);

                        i2++;//Read OK
                        badRecordRetryCount = 0;//Read OK
                        if (item.DateTime >= fromDate && item.DateTime <= toDate)
                        {
                            lsRecord.Add(item);
                        }
                        if (lsRecord.Count > 0 && item.DateTime < fromDate)
                        {
                            stopReadingRecords = true;
                        }
                    }
                    catch (System.Exception e1)
                    {

                        if (e1 is InvalidRecordException || e1 is InvalidDataInRecordException)
                        {

                            badRecordRetryCount++;

                            bool storeBadRecord;
                            if (!string.IsNullOrEmpty(record))
                            {
                                Logger.Log(TraceEventType.Error, string.Format("Clock::Dump InvalidRecordException or InvalidDataInRecordException: isMustCorrectAll = false && data = {0}", record)
                                                              + Environment.NewLine + e1.Message);
                                storeBadRecord = false;
                            }
                            else
                            {
                                allEmtryReturnCount++;
                                storeBadRecord = true;
                            }


                            //Check if current record is bad
                            if (badRecordRetryCount >= MaxBadRecordRetryCount || !storeBadRecord)
                            {
                                badRecordRetryCount = 0;
                                i2++;//Read Bad
                                badRecords.Add(record);
                                Logger.Log(TraceEventType.Error, string.Format("Clock::Dump InvalidRecordException or InvalidDataInRecordException: badRecordRetryCount >= MaxBadRecordRetryCount record:{0}  allEmtryReturnCount:{1}", i2, allEmtryReturnCount)
                                                                + Environment.NewLine + e1.Message);

                            }
                            else
                            {
                                setUserPointerOk = false;
                                int clockAddress = GetUserReadPointer();

                                Logger.Log(TraceEventType.Error, string.Format("Clock::Dump clockAddress:{0} startAddress:{1}", clockAddress, startAddress));
                                //Comp++ firmware 2.65 bug ( NUR => startaddr + 1 )
                                if (startAddress == clockAddress + 1)
                                {
                                    startAddress--;
                                    setUserPointerOk = SetUserReadPointer(startAddress);
                                    if (!setUserPointerOk)
                                    {
                                        badRecordRetryCount = 0;
                                        i2++;//Read Bad
                                        badRecords.Add(record);
                                    }

                                    Logger.Log(TraceEventType.Error, string.Format("Clock::Dump InvalidRecordException or InvalidDataInRecordException clockAddress == startAddress + 1 record:{0} allEmtryReturnCount:{1} badRecordRetryCount:{2} setUserPointerOk:{3}", i2, allEmtryReturnCount, badRecordRetryCount, setUserPointerOk)
                                                                        + Environment.NewLine + e1.Message);
                                }
                                else if (clockAddress < 0)//شاید کلاک سری خاصی از پیامهای صوتی رو ندین. چون آدرس رکوردها منفی میشه و به مشکل میخوریم    واسه همین آدرس کلاک که منفی میشه همون بیاز که با بادیده گرفته میشه
                                {
                                    badRecordRetryCount = 0;
                                    i2++;//Read Bad
                                    badRecords.Add(record);
                                    Logger.Log(TraceEventType.Error, string.Format("Clock::Dump InvalidRecordException or InvalidDataInRecordException clockAddress < 0 record:{0} allEmtryReturnCount:{1} badRecordRetryCount:{2} setUserPointerOk:{3}", i2, allEmtryReturnCount, badRecordRetryCount, setUserPointerOk)
                                                                        + Environment.NewLine + e1.Message);
                                }
                                else
                                {
                                    Logger.Log(TraceEventType.Error, string.Format("Clock::Dump InvalidRecordException or InvalidDataInRecordException record:{0} allEmtryReturnCount:{1}  badRecordRetryCount:{2} setUserPointerOk:{3} clockAddress:{4} startAddress{5}", i2, allEmtryReturnCount, badRecordRetryCount, setUserPointerOk, clockAddress, startAddress)
                                                                    + Environment.NewLine + e1.Message);
                                }
                            }
                        }
                        else//خطاهای دیگه ( مثل خطای فریم دیتای کوتاه تر از حد مجاز)
                        {
                            badRecordRetryCount = 0;
                            i2++;//Read Bad
                            badRecords.Add(record);
                            Logger.Log(TraceEventType.Error, string.Format("Clock::Dump Exception record:{0} badRecords.Count:{1} allEmtryReturnCount:{2}", i2, badRecords.Count, allEmtryReturnCount)
                                                              + Environment.NewLine + e1.Message);
                        }
                    }
                    Application.DoEvents();
                    if (_operationCanceled)
                        break;
                }
            }
            DateTime endTime = DateTime.Now;
            Logger.Log(TraceEventType.Verbose, string.Format("Clock::Dump Exception badRecords.size:{0} allEmtryReturnCount:{1} Duration:{2}", badRecords.Count, allEmtryReturnCount, endTime - startTime));
            return lsRecord;
        }

        public List<ClockRecord> Dump(int startAddress, int count, out List<string> badRecords)
        {
            if (IsHdlcProtocol())
                return HdlcDump(startAddress, count, out badRecords);

            List<ClockRecord> lsRecord = new List<ClockRecord>();
            badRecords = new List<string>();

            //چک کردن ساعت برای فهمیدن اینکه آیا کلاک در حالت پیام صوتی است یا خیر

            for (int i = 0; i < cn.RetryCount; i++)
            {
                try
                {
                    GetDateTime();
                }
                catch { continue; }
                break;
            }

            bool setUserPointerOk = false;
            for (int i = 0; i < cn.RetryCount; i++)
            {
                string response = cn.SendCommandAndGetResult("AUR=" + startAddress.ToString(), "\r");
                if (response.IndexOf("OK") >= 0)
                {
                    setUserPointerOk = true;
                    break;
                }
            }
            if (!setUserPointerOk)
                throw new HardwareException("Error in Setting User Read Pointer");

            _operationCanceled = false;
            for (int i = 0; i < count; i++)
            {
                string record = cn.SendCommandAndGetResult("U", "\r");
                try
                {
                    ClockRecord item = ClockRecord.Parse(record, _lastReadDateTime, DateType);
                    lsRecord.Add(item);
                }
                catch
                {
                    badRecords.Add(record);
                }
                Application.DoEvents();
                if (_operationCanceled)
                    break;
            }
            return lsRecord;
        }
    }
}
