/*
 * Reads and writes a clock device: switching the fingerprint module (FPM) between mainboard and
 * PC, reading and setting the date and time, and reading the model, firmware version and
 * attendance records. Every method except PrepareSensor first checks IsHdlcProtocol and, if it
 * holds, hands off to an Hdlc counterpart; otherwise it sends short text commands through
 * _connection and parses the reply. GetDateTime caches the device time in _lastReadDateTime,
 * DateType and _isDateTimeRead, and GetRecord and the Dump overloads read it before parsing
 * records, because ClockRecord.Parse and ProccessRecordData need it. The Dump loops call
 * Application.DoEvents after each record and stop once _operationCanceled becomes true.
 */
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
    public partial class Clock : Device
    {
        /// <summary>
        /// Returns true only when the device answered the switch command as expected, and _pcToFpm
        /// is updated only in that case. Both success and failure wait 500 ms before returning.
        /// </summary>
        public bool SwitchFPMBetweenMainboardAndPC(bool toPc)
        {
            if (IsHdlcProtocol())
                return HdlcSwitchFpmBetweenMainboardAndPc(toPc);

            bool result = false;

            // To PC: command "V" must be answered with "G".
            if (toPc)
            {
                if (_connection.SendCommandAndCheckResult("V", "G"))
                {
                    _pcToFpm = true;
                    result = true;
                }
            }
            else
            {
                // Over RS485 a single "WREL" answered with "G" returns the module to the
                // mainboard. Any other protocol takes the three-command sequence below.
                if (Protocol is RS485)
                {
                    if (_connection.SendCommandAndCheckResult("WREL", "G"))
                    {
                        _pcToFpm = false;
                        result = true;
                    }
                }
                else //Comap 232
                {
                    // The replies to "G" and "WREL" are not checked. Only the final "W" must be
                    // answered with "G", after a 200 ms pause.
                    _connection.SendCommand("G");
                    _connection.SendCommand("WREL");
                    Thread.Sleep(200);
                    if (_connection.SendCommandAndCheckResult("W", "G"))
                    {
                        _pcToFpm = false;
                        result = true;
                    }
                }
            }
            // The 500 ms wait runs on both success and failure, so every call blocks for at least
            // half a second.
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

        /// <summary>
        /// Parses the device clock into a DateTime and caches it, along with whether the device
        /// counts years on the solar or the Christian calendar. Throws InvalidRecordException when
        /// the reply is not a valid framed packet.
        /// </summary>
        public override DateTime GetDateTime()
        {
            if (IsHdlcProtocol())
                return HdlcGetDateTime();

            // The reply is appended to _connection.LastReadData, so that buffer collects the raw
            // traffic.
            string response = _connection.SendCommandAndGetResult("E", 18);
            _connection.LastReadData += response;
            // A valid reply starts with 0x01 and passes RS485.IsValidPacket. The 3 leading and 5
            // trailing characters are then cut off, and anything else becomes empty.
            if (response.StartsWith("\x01") && RS485.IsValidPacket(response.Substring(3, response.Length - 4)))
                response = response.Substring(3, response.Length - 5);
            else response = string.Empty;

            if (string.IsNullOrEmpty(response))
                throw new InvalidRecordException(response);
            // The payload is fixed-width: year 4 digits, month 2, day 2, weekday 1, hour 2, minute
            // 2. For example "1402031521430" gives year 1402, month 3, day 15, weekday 2, 14:30.
            // Non-digit text makes Convert.ToInt16 throw a FormatException.
            int year = Convert.ToInt16(response.Substring(0, 4));
            int month = Convert.ToInt16(response.Substring(4, 2));
            int day = Convert.ToInt16(response.Substring(6, 2));
            int weekDay = Convert.ToInt16(response.Substring(8, 1));
            int hour = Convert.ToInt16(response.Substring(9, 2));
            int minute = Convert.ToInt16(response.Substring(11, 2));
            DateTime val;
            // A year from 71 to 1499 is read as solar (Persian) and anything else as Christian. A
            // two- or three-digit solar year is raised by 1300: 99 becomes 1399, while 1402 stays
            // as it is.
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
            // These cached values decide in GetRecord and Dump whether the time has to be read
            // again, and they give Parse its reference date and calendar.
            _lastReadDateTime = val;
            _isDateTimeRead = true;
            _lastReadDateTimeTickCount = Environment.TickCount;

            return val;
        }

        /// <summary>
        /// Needs the clock to answer "G" with "!" before the time command. The device must then
        /// answer with a reply that contains "G", or HardwareException is thrown.
        /// </summary>
        public override void SetDateTime(DateTime dateTime)
        {
            if (IsHdlcProtocol())
            {
                HdlcSetDateTime(dateTime);
                return;
            }

            if (!_connection.SendCommandAndCheckResult("G", "!"))
                throw new HardwareException("Clock is not ready");
            // Command layout: "T", then yyyyMMdd, then a weekday digit from 1 (Sunday) to 7
            // (Saturday), then HHmm. A Monday at 08:05 therefore ends in "20805". The date text
            // follows the current culture's calendar, because ToString is called without a
            // culture.
            string response = _connection.SendCommandAndGetResult("T" + dateTime.ToString("yyyyMMdd") + ((int)dateTime.DayOfWeek + 1) + dateTime.ToString("HHmm"), "G");
            if (response.IndexOf('G') == -1)
                throw new HardwareException("Set date and time failed");
        }

        /// <summary>
        /// Sends "AFV?", reads up to a carriage return and lets the active Protocol strip the
        /// packet framing.
        /// </summary>
        public override string GetFirmwareVersion()
        {
            if (IsHdlcProtocol())
                return HdlcGetFirmwareVersion();

            string response = _connection.SendCommandAndGetResult("AFV?", "\r");
            return Protocol.GetPacketData(response);
        }
        /// <summary>
        /// The steps run in a fixed order: restart, prepare, switch off free scan, then
        /// ApplySettings, so the free-scan change is set before the settings are applied.
        /// </summary>
        public void PrepareSensor()
        {
            Sensor.Restart();
            Sensor.Prepare();
            Sensor.IsFreeScan = false;
            Sensor.ApplySettings();
        }
        /// <summary>
        /// The reply to "X" is read up to a carriage return. A null or empty reply is returned
        /// unchanged.
        /// </summary>
        public override string GetModel()
        {
            if (IsHdlcProtocol())
                return HdlcGetModel();

            string response = _connection.SendCommandAndGetResult("X", "\r");
            // Framed replies start with 0x01 and lose 3 leading and 2 trailing characters.
            // Unframed replies lose only their final character, the carriage return.
            if (!string.IsNullOrEmpty(response))
                response = (response[0] == 0x01) ? response.Substring(3, response.Length - 5) : response.Substring(0, response.Length - 1);
            return response;
        }

        /// <summary>
        /// Reads the current record with "C". The device time is read first if it is not cached or
        /// MustReadDateTime asks for it. Invalid records rethrow to the caller. Any other exception
        /// is logged and gives null.
        /// </summary>
        public override Record GetRecord()
        {
            if (IsHdlcProtocol())
                return HdlcGetRecord();

            // The time is refreshed before the record is parsed because ProccessRecordData works
            // from the cached date and calendar.
            if (!_isDateTimeRead || MustReadDateTime())
                GetDateTime();

            string response = _connection.SendCommandAndGetResult("C", "\r");
            _connection.LastReadData += response;

            ClockRecord record;
            try
            {
                record = ProccessRecordData(response);
                // A successful parse resets the run of consecutive bad reads.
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
                // After MaxBadRecordRetryCount consecutive invalid reads, NextRecord moves past
                // the record and the counter restarts. The exception is still rethrown, so the
                // caller sees every failure.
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
                // Errors other than the two invalid-record types are swallowed, and the caller
                // receives null instead of an exception.
                record=null;
                Logger.Log(TraceEventType.Error, "Exception generated in Clock class, GetRecord method :" + Environment.NewLine + ex.Message);
            }
            return record;
        }

        /// <summary>
        /// Reads count records in order starting at startAddress, using "U" for each one, and
        /// returns the parsed ones. Records it gives up on go into badRecords as raw text.
        /// isMustCorrectAll chooses whether a non-empty but invalid reply is retried (true) or
        /// given up at once (false). The HDLC path ignores this flag.
        /// </summary>
        public List<ClockRecord> Dump(int startAddress, int count, out List<string> badRecords,bool isMustCorrectAll)
        {
            if (IsHdlcProtocol())
                return HdlcDump(startAddress, count, out badRecords);


            // The model is fetched once and kept in _deviceModel for later calls.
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
                // Tries to read the time up to MaxBadRecordRetryCount times. If every try fails,
                // the method returns an empty list whose badRecords holds only "can not read
                // time", and no record is read.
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
            // SetUserReadPointer failing here throws HardwareException before any record is read.
            bool setUserPointerOk = SetUserReadPointer(startAddress);
            if (!setUserPointerOk)
                throw new HardwareException("Error in Setting User Read Pointer");

            _operationCanceled = false;
            int handledCount = 0;
            // handledCount counts every address that is finished, whether good or given up. The
            // loop therefore ends after count addresses unless it is cancelled. A record being
            // retried does not advance it.
            while (handledCount < count)
            {
                // Stale bytes are dropped before each "U" so that a late reply is not read as the
                // next record.
                _connection.ClearInputBuffer(false);
                string record = _connection.SendCommandAndGetResult("U", "\r");

                startAddress++;// فقط جهت محاسبه آدرس استفاده شده

                try
                {
                    // startAddress now points one past the address just read. The retry logic
                    // below compares it with the device's pointer.
                    ClockRecord item = ClockRecord.Parse(record, _lastReadDateTime, DateType);
                    handledCount++;//Read OK
                    badRecordRetryCount = 0;//Read OK

                    lsRecord.Add(item);
                }
                catch (Exception e1)
                {
                    // Only the two invalid-record exceptions are retried. Every other exception
                    // gives up the address at once.
                    if (e1 is InvalidRecordException || e1 is InvalidDataInRecordException)
                    {
                        badRecordRetryCount++;

                        bool storeBadRecord;
                        // A non-empty reply is retried only when isMustCorrectAll is true. An
                        // empty reply is always retried and is counted in allEmtryReturnCount.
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
                            // The address is given up here. This happens after
                            // MaxBadRecordRetryCount consecutive failures, or at once for a
                            // non-empty reply when retrying is off. The raw reply is stored and
                            // the retry counter resets for the next address.
                            badRecordRetryCount = 0;
                            handledCount++;//Read Bad
                            badRecords.Add(record);
                            Logger.Log(TraceEventType.Error, string.Format("Clock::Dump InvalidRecordException or InvalidDataInRecordException: badRecordRetryCount >= MaxBadRecordRetryCount record:{0}  allEmtryReturnCount:{1}", handledCount, allEmtryReturnCount)
                                                            + Environment.NewLine + e1.Message);
                        }
                        else
                        {
                            // When retrying, the device's own read pointer is fetched and compared
                            // with the locally tracked address.
                            setUserPointerOk = false;
                            int clockAddress = GetUserReadPointer();
                            Logger.Log(TraceEventType.Error, string.Format("Clock::Dump clockAddress:{0} startAddress:{1}", clockAddress, startAddress));

                            //Comp++ firmware 2.65 bug ( NUR => startaddr + 1 )
                            if (startAddress == clockAddress + 1)
                            {
                                // If the device reports the address just read, the local address
                                // steps back and the pointer is set there, so the next "U" reads
                                // it again. For example, reading 100 leaves startAddress at 101. A
                                // device pointer of 100 makes it 100 again. If this reset fails,
                                // the address is given up instead.
                                startAddress--;
                                setUserPointerOk = SetUserReadPointer(startAddress);
                                if (!setUserPointerOk)
                                {
                                    badRecordRetryCount = 0;
                                    handledCount++;//Read Bad
                                    badRecords.Add(record);
                                }

                                Logger.Log(TraceEventType.Error, string.Format("Clock::Dump InvalidRecordException or InvalidDataInRecordException clockAddress == startAddress + 1 record:{0} allEmtryReturnCount:{1} badRecordRetryCount:{2} setUserPointerOk:{3}", handledCount, allEmtryReturnCount, badRecordRetryCount, setUserPointerOk)
                                                                    + Environment.NewLine + e1.Message);
                            }
                            else if (clockAddress < 0)//شاید کلاک سری خاصی از پیامهای صوتی رو ندین. چون آدرس رکوردها منفی میشه و به مشکل میخوریم           واسه همین آدرس کلاک که منفی میشه همون بیاز که با بادیده گرفته میشه
                            {
                                // A negative device pointer cannot be used for re-reading, so the
                                // address is given up.
                                badRecordRetryCount = 0;
                                handledCount++;//Read Bad
                                badRecords.Add(record);
                                Logger.Log(TraceEventType.Error, string.Format("Clock::Dump InvalidRecordException or InvalidDataInRecordException clockAddress < 0 record:{0} allEmtryReturnCount:{1} badRecordRetryCount:{2} setUserPointerOk:{3}", handledCount, allEmtryReturnCount, badRecordRetryCount, setUserPointerOk)
                                                                    + Environment.NewLine + e1.Message);
                            }
                            else
                            {
                                // In every other case the pointer is left alone. The next "U"
                                // reads from wherever the device now points, and retries continue
                                // until the counter reaches its limit.
                                Logger.Log(TraceEventType.Error, string.Format("Clock::Dump InvalidRecordException or InvalidDataInRecordException record:{0} allEmtryReturnCount:{1}  badRecordRetryCount:{2} setUserPointerOk:{3} clockAddress:{4} startAddress{5}", handledCount, allEmtryReturnCount, badRecordRetryCount, setUserPointerOk, clockAddress, startAddress)
                                                               + Environment.NewLine + e1.Message);
                            }
                        }
                    }
                    else//خطاهای دیگه ( مثل خطای فریم دیتای کوتاه تر از حد مجاز)
                    {
                        badRecordRetryCount = 0;
                        handledCount++;//Read Bad
                        badRecords.Add(record);
                        Logger.Log(TraceEventType.Error, string.Format("Clock::Dump Exception record:{0} badRecords.Count:{1} allEmtryReturnCount:{2}", handledCount, badRecords.Count, allEmtryReturnCount)
                                                          + Environment.NewLine + e1.Message);
                    }
                }
                // Pumps pending UI messages so that a handler setting _operationCanceled can stop
                // the dump between records.
                Application.DoEvents();
                if (_operationCanceled)
                    break;
            }
            DateTime endTime = DateTime.Now;
            Logger.Log(TraceEventType.Verbose, string.Format("Clock::Dump Exception badRecords.size:{0} allEmtryReturnCount:{1} Duration:{2}", badRecords.Count, allEmtryReturnCount, endTime - startTime));
            return lsRecord;
        }

        /// <summary>
        /// Reads backwards from the newest record in blocks of up to 18 addresses and keeps records
        /// dated between fromDate and toDate inclusive. Once any record has been kept and an older
        /// one appears, it stops after the current block. It reads at most capacity addresses in
        /// all. Within each block records are read in ascending order, so the list is ascending
        /// inside each block but descending from one block to the next.
        /// </summary>
        public List<ClockRecord> Dump(int capacity, DateTime fromDate, DateTime toDate, out List<string> badRecords)
        {
            if (IsHdlcProtocol())
                return HdlcDump(capacity, fromDate, toDate, out badRecords);


            DateTime startTime = DateTime.Now;
            // The write pointer is the next free address, so the newest record is one below it.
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
            _operationCanceled = false;
            while (!stopReadingRecords && !_operationCanceled && allReadRecords < capacity)
            {
                int reverseReadCount;
                // Example with write pointer 40: the first block reads 22..39 and leaves
                // userPointer at 21, and the next block reads 4..21 and leaves it at 3.
                if (userPointer - 17 >= 0)
                {
                    startAddress = userPointer - 17;

                    reverseReadCount = 18;
                    userPointer -= reverseReadCount;


                }
                else if (userPointer >= 0)
                {
                    //Read First Record
                    startAddress = 0;
                    // Fewer than 18 addresses remain below the pointer, so the block is
                    // 0..userPointer. With userPointer 3 that is 4 records, and userPointer
                    // becomes -1 so that the next pass wraps.
                    reverseReadCount = userPointer + 1;

                    userPointer = -1;
                }
                else
                {
                    // Wrapping: the memory is treated as circular, and reading continues from the
                    // top block, capacity-18 to capacity-1.
                    startAddress = capacity - 18;
                    reverseReadCount = 18;
                    userPointer = capacity - reverseReadCount - 1;

                }
                // After the wrap the scan walks down to the write pointer: one pass reads each address once.
                if (allReadRecords + reverseReadCount > capacity)
                {
                    // Example with capacity 100 and write pointer 40: after 94 reads the block
                    // 28..45 would make 112, so it is cut to 40..45 (6 records), for exactly 100.
                    startAddress += allReadRecords + reverseReadCount - capacity;
                    reverseReadCount = capacity - allReadRecords;
                }
                setUserPointerOk = SetUserReadPointer(startAddress);
                if (!setUserPointerOk)
                    throw new HardwareException("Error in Setting User Read Pointer");

                // The full block size is counted here before reading, so the capacity limit
                // applies even if some records are given up.
                allReadRecords += reverseReadCount;
                int handledCount = 0;
                while (handledCount < reverseReadCount)
                {

                    _connection.ClearInputBuffer(false);
                    string record = _connection.SendCommandAndGetResult("U", "\r");


                    startAddress++;// فقط جهت محاسبه آدرس استفاده شده

                    try
                    {
                        ClockRecord item = ClockRecord.Parse(record, _lastReadDateTime, DateType);

                        handledCount++;//Read OK
                        badRecordRetryCount = 0;//Read OK
                        // Both ends of the date range are inclusive.
                        if (item.DateTime >= fromDate && item.DateTime <= toDate)
                        {
                            lsRecord.Add(item);
                        }
                        // The stop flag is checked only by the outer loop, so the rest of the
                        // current block is still read.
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
                                // In this overload a non-empty invalid reply is never retried.
                                // Only empty replies go through the pointer-check retry path
                                // below.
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
                                handledCount++;//Read Bad
                                badRecords.Add(record);
                                Logger.Log(TraceEventType.Error, string.Format("Clock::Dump InvalidRecordException or InvalidDataInRecordException: badRecordRetryCount >= MaxBadRecordRetryCount record:{0}  allEmtryReturnCount:{1}", handledCount, allEmtryReturnCount)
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
                                        handledCount++;//Read Bad
                                        badRecords.Add(record);
                                    }

                                    Logger.Log(TraceEventType.Error, string.Format("Clock::Dump InvalidRecordException or InvalidDataInRecordException clockAddress == startAddress + 1 record:{0} allEmtryReturnCount:{1} badRecordRetryCount:{2} setUserPointerOk:{3}", handledCount, allEmtryReturnCount, badRecordRetryCount, setUserPointerOk)
                                                                        + Environment.NewLine + e1.Message);
                                }
                                else if (clockAddress < 0)//شاید کلاک سری خاصی از پیامهای صوتی رو ندین. چون آدرس رکوردها منفی میشه و به مشکل میخوریم    واسه همین آدرس کلاک که منفی میشه همون بیاز که با بادیده گرفته میشه
                                {
                                    badRecordRetryCount = 0;
                                    handledCount++;//Read Bad
                                    badRecords.Add(record);
                                    Logger.Log(TraceEventType.Error, string.Format("Clock::Dump InvalidRecordException or InvalidDataInRecordException clockAddress < 0 record:{0} allEmtryReturnCount:{1} badRecordRetryCount:{2} setUserPointerOk:{3}", handledCount, allEmtryReturnCount, badRecordRetryCount, setUserPointerOk)
                                                                        + Environment.NewLine + e1.Message);
                                }
                                else
                                {
                                    Logger.Log(TraceEventType.Error, string.Format("Clock::Dump InvalidRecordException or InvalidDataInRecordException record:{0} allEmtryReturnCount:{1}  badRecordRetryCount:{2} setUserPointerOk:{3} clockAddress:{4} startAddress{5}", handledCount, allEmtryReturnCount, badRecordRetryCount, setUserPointerOk, clockAddress, startAddress)
                                                                    + Environment.NewLine + e1.Message);
                                }
                            }
                        }
                        else//خطاهای دیگه ( مثل خطای فریم دیتای کوتاه تر از حد مجاز)
                        {
                            badRecordRetryCount = 0;
                            handledCount++;//Read Bad
                            badRecords.Add(record);
                            Logger.Log(TraceEventType.Error, string.Format("Clock::Dump Exception record:{0} badRecords.Count:{1} allEmtryReturnCount:{2}", handledCount, badRecords.Count, allEmtryReturnCount)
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

        /// <summary>
        /// Reads count records from startAddress with no retrying: every reply that fails to parse
        /// goes straight into badRecords, and only cancellation cuts the loop short.
        /// </summary>
        public List<ClockRecord> Dump(int startAddress, int count, out List<string> badRecords)
        {
            if (IsHdlcProtocol())
                return HdlcDump(startAddress, count, out badRecords);

            List<ClockRecord> lsRecord = new List<ClockRecord>();
            badRecords = new List<string>();

            //چک کردن ساعت برای فهمیدن اینکه آیا کلاک در حالت پیام صوتی است یا خیر

            for (int i = 0; i < _connection.RetryCount; i++)
            {
                try
                {
                    // Up to _connection.RetryCount tries are made. If all of them fail, the method
                    // goes on with whatever time and calendar are already cached.
                    GetDateTime();
                }
                catch { continue; }
                break;
            }

            bool setUserPointerOk = false;
            for (int i = 0; i < _connection.RetryCount; i++)
            {
                // The read pointer is set here directly with "AUR=" plus the address. Any reply
                // containing "OK" counts as success, and after RetryCount failures
                // HardwareException is thrown.
                string response = _connection.SendCommandAndGetResult("AUR=" + startAddress.ToString(), "\r");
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
                // Unlike the other overloads, the input buffer is not cleared before each "U".
                string record = _connection.SendCommandAndGetResult("U", "\r");
                try
                {
                    ClockRecord item = ClockRecord.Parse(record, _lastReadDateTime, DateType);
                    lsRecord.Add(item);
                }
                catch
                {
                    // The raw reply is kept as it is, and may be null or empty.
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
