/*
 * Extends the Clock device with service, pointer, image, programming, schedule and PC-check
 * operations, all sent over the shared _connection. Most methods first call IsHdlcProtocol and
 * then either write binary HDLC parameters or send short ASCII commands whose replies are matched
 * against text such as "OK". Some operations exist only on one protocol and throw
 * HardwareException on the other. Read and write pointers index a circular record store, and
 * HdlcDump walks that store backward from the write pointer through Dump. State kept between calls
 * includes _isSensorConnected, the image-capability flags, the cached _deviceModel and the last
 * clock date and time used by GetPCCheck.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Globalization;
using System.Threading;
using System.Diagnostics;
using BrirariaCommon;

namespace TorleTor
{
    /// <summary>
    /// Provide access to Clock Functions
    /// </summary>
    public partial class Clock : Device
    {
        #region Service Functions

        /// <summary>
        /// Get Print 1 Receipt State
        /// </summary>
        /// <returns>0: Print1ReceiptState is Enable ,1:Print1ReceiptState is Disable ,-1: Invalid Response.</returns>
        public int GetPrint1ReceiptState()
        {
            // ReadParameter's reply is compared exactly, so a lowercase reply or one with extra
            // text maps to -1, the same as a failed read.
            var result = ReadParameter("RP1F");
            if (result == "YES")
                return 0;
            if (result == "NO")
                return 1;
            return -1;
        }

        /// <summary>
        /// Set Print 1 Receipt State
        /// </summary>
        /// <param name="enable">enable</param>
        /// <returns>true: Success.</returns>
        public bool SetPrint1ReceiptState(bool enable)
        {
            // The request is WP1F followed by Y or N, and success requires the reply to equal
            // "PR1FISH OK" exactly.
            var reply = WriteParameter("WP1F" + (enable ? "Y" : "N"));
            return reply == "PR1FISH OK";
        }

        /// <summary>
        /// Put FP Device to Progam Mode
        /// </summary>
        public void GotoProgramMode()
        {
            // The command is sent without reading a reply, so the caller gets no confirmation that
            // the device changed mode.
            _connection.SendCommand("APRG");
        }

        /// <summary>
        /// Reboot FP Device
        /// </summary>
        public void Reset()
        {
            // As with GotoProgramMode, the command is sent and no reply is read.
            _connection.SendCommand("WRST");
        }

        /// <summary>
        /// Get Free Scan State
        /// </summary>
        public bool GetFreeScanState()
        {
            // Only the exact reply "ENABLE" yields true, so a disabled state and a failed or
            // garbled read both give false.
            return (ReadParameter("RFSN") == "ENABLE");
        }

        /// <summary>
        /// Set Free Scan State
        /// </summary>
        public bool SetFreeScanState(bool enable)
        {
            var state = enable ? "Y" : "N";
            // The request is WFSN plus Y or N, and the reply must equal "FREES OK".
            var result = WriteParameter("WFSN" + state);
            return result == "FREES OK";
        }

        #endregion Service Functions

        #region Connect, Disconnect Sensor

        /// <summary>
        /// Connect to Sensor
        /// </summary>
        /// <returns>true: Connect successfull, false: Connect unsuccessfull</returns>
        public bool ConnectToSensor()
        {
            // The first argument is false here and true in DisconnectFromSensor. The result is
            // stored in _isSensorConnected, which DisconnectFromSensor later passes along.
            _isSensorConnected = ConnectDisconnectSensor(false);
            return _isSensorConnected;
        }

        /// <summary>
        /// Connect to Sensor
        /// </summary>
        /// <returns>true: Connect successfull, false: Connect unsuccessfull</returns>
        /// <param name="tryToConnect">Try To connect when disconnected</param>
        public bool ConnectToSensor(bool tryToConnect)
        {
            // Works like the parameterless overload, with tryToConnect passed through as the
            // second argument.
            _isSensorConnected = ConnectDisconnectSensor(false, tryToConnect);
            return _isSensorConnected;
        }

        /// <summary>
        /// Disconnect from Sensor
        /// </summary>
        public bool DisconnectFromSensor()
        {
            // The cached _isSensorConnected is passed as the second argument, and this method
            // leaves that cached flag unchanged.
            return ConnectDisconnectSensor(true, _isSensorConnected);
        }

        /// <summary>
        /// Set and Save Sensor Enroll Mode
        /// </summary>
        public bool SetAndSaveSensorEnrollMode(SensorEnrollMode enrollMode)
        {
            // The steps run in this order: restart, set the mode, persist it, then PrepareSensor.
            // The method returns true unconditionally, so a failure only shows up as an exception
            // from one of these calls.
            Sensor.Restart();
            Sensor.SetEnrollMode(enrollMode);
            Sensor.SaveSystemParameters();
            PrepareSensor();
            return true;
        }

        #endregion Connect, Disconnect Sensor 

        #region Read, Write Pointer

        /// <summary>
        /// Get Read Pointer
        /// </summary>
        /// <returns>-1: Invalid Respose</returns>
        public int GetReadPointer()
        {
            Logger.Log(TraceEventType.Verbose, "Getting Clock Read Pointer");
            // On HDLC the pointer comes from the ReadPointer parameter, decoded by
            // Hdlc.BytesToInt32, with no retry loop.
            if (IsHdlcProtocol())
                return Hdlc.BytesToInt32(ReadHdlcParameter(HdlcParameters.ReadPointer));

            // The text reply is read to a fixed length: 6 characters on RS232 and 10 on the other
            // text protocols.
            int expectedLength = Protocol is RS232 ? 6 : 10;
            var result = -1;
            // Up to RetryCount requests are made, and the loop stops at the first reply that
            // parses as an integer. If none parses, or RetryCount is zero, -1 is returned.
            for (int i = 0; i < _connection.RetryCount; i++)
            {
                var resData = _connection.SendCommandAndGetResult("ARI?", expectedLength);
                try
                {
                    result = Convert.ToInt32(Protocol.GetPacketData(resData));
                    Logger.Log(TraceEventType.Verbose, "Clock Read Pointer=" + result);
                }
                catch (Exception)
                {
                    Logger.Log(TraceEventType.Error, "Error Getting Clock Read Pointer:" + resData);
                    result = -1;
                    continue;
                }

                break;
            }

            return result;
        }

        /// <summary>
        /// Set Read Pointer
        /// </summary>
        /// <param name="newIndex">New Pointer Index</param>
        /// <returns>True: success</returns>
        public bool SetReadPointer(int newIndex)
        {
            Logger.Log(TraceEventType.Verbose, "Setting Clock Read Pointer to " + newIndex);
            if (IsHdlcProtocol())
            {
                var bytes = BitConverter.GetBytes(newIndex);
                var result = new byte[3];
		
				// BitConverter writes the int in machine order. On a little-endian machine the
				// first three bytes are the low-order bytes, least significant first, so 0x012345
				// becomes 45 23 01. On a big-endian machine bytes 1 to 3 are the same three
				// low-order bytes, most significant first. In both cases the top byte is dropped,
				// so only values up to 16,777,215 are kept whole.
				if(BitConverter.IsLittleEndian)
				 Buffer.BlockCopy(bytes, 0, result, 0, 3);
				else
                  Buffer.BlockCopy(bytes, 1, result, 0, 3);
                
                return WriteHdlcParameter(HdlcParameters.ReadPointer, result);
            }
            else
            {
                // The text path first sets the user read pointer and then sends AU2R. The reply
                // counts as success when it contains "OK" anywhere; an empty reply or a failed
                // first step gives false.
                if (SetUserReadPointer(newIndex))
                {
                    var resData = _connection.SendCommandAndGetResult("AU2R");
                    if (string.IsNullOrEmpty(resData)) return false;
                    if (resData.IndexOf("OK") >= 0)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Get User Read Pointer
        /// </summary>
        /// <returns>-1: Invalid Respose</returns>
        public int GetUserReadPointer()
        {
            Logger.Log(TraceEventType.Verbose, "Getting Clock Read Pointer");
            // There is no HDLC branch here, so the method throws rather than returning -1.
            if (IsHdlcProtocol())
                throw new HardwareException(NotSupported);

            var expectedLength = Protocol is RS232 ? 6 : 10;
            var result = -1;
            // Unlike GetReadPointer, this loop is bounded by MaxBadRecordRetryCount, and an empty
            // reply moves to the next try without being logged.
            for (var i = 0; i < MaxBadRecordRetryCount; i++)
            {
                // Pending input is cleared before each request so that bytes left from an earlier
                // exchange are not taken as this reply.
                _connection.ClearInputBuffer(false);
                var resData = _connection.SendCommandAndGetResult("AUR?", expectedLength);
                if (string.IsNullOrEmpty(resData))
                {
                    continue;
                }

                try
                {
                    result = Convert.ToInt32(Protocol.GetPacketData(resData));
                    Logger.Log(TraceEventType.Verbose, "Clock User Read Pointer=" + result.ToString());
                }
                catch (Exception)
                {
                    Logger.Log(TraceEventType.Error, "Error Getting Clock User Read Pointer:" + resData);
                    result = -1;
                    continue;
                }

                break;
            }
            // result is -1 here only when no try produced a parsable reply. The per-try log lines
            // carry the raw data, while this line marks the overall failure.
            if (result == -1)
            {
                Logger.Log(TraceEventType.Error, "Error Getting Clock User Read Pointer:");
            }
            return result;
        }

        /// <summary>
        /// Does the same job as SetReadPointer, but retries each text step and takes the HDLC bytes
        /// from Hdlc.Int32ToBytes rather than BitConverter.
        /// </summary>
        internal bool SetReaderPointer(int addr)
        {
            if (IsHdlcProtocol())
            {
                var bytes = Hdlc.Int32ToBytes(addr);

                var result = new byte[3];
                // Only the first three bytes of Hdlc.Int32ToBytes's output are sent.
                Array.Copy(bytes, 0, result, 0, 3);

                return WriteHdlcParameter(HdlcParameters.ReadPointer, result);
            }
            else
            {
                var setUserPointerOk = false;
                var setPointerOk = false;

                try
                {
                    // AUR=addr sets the user read pointer; for example, addr 1500 sends
                    // "AUR=1500". The reply is read up to a carriage return and must contain "OK",
                    // with up to RetryCount tries.
                    for (int i = 0; i < _connection.RetryCount; i++)
                    {
                        var resData = _connection.SendCommandAndGetResult("AUR=" + addr, "\r");
                        if (resData.IndexOf("OK") >= 0)
                        {
                            setUserPointerOk = true;
                            break;
                        }
                    }
                    if (!setUserPointerOk)
                    {
                        Logger.Log(TraceEventType.Error, "Clock::SetReaderPointer setUserPointerOk failed");
                        return false;
                    }

                    // AU2R is sent only after AUR= has succeeded, and it also gets up to
                    // RetryCount tries. If either step fails, the method logs it and returns
                    // false.
                    for (int i = 0; i < _connection.RetryCount; i++)
                    {
                        var resData = _connection.SendCommandAndGetResult("AU2R", "\r");
                        if (resData.IndexOf("OK") >= 0)
                        {
                            setPointerOk = true;
                            break;
                        }
                    }
                    if (!setPointerOk)
                    {
                        Logger.Log(TraceEventType.Error, "Clock::SetReaderPointer setPointer failed");
                        return false;
                    }
                    return true;
                }
                catch (Exception)
                {
                    // A null reply makes IndexOf throw, and that, like any send failure, ends up
                    // here as false.
                    return false;
                }
            }
        }
        /// <summary>
        /// Get Write Pointer
        /// </summary>
        /// <returns>-1: Invalid Respose</returns>
        public int GetWritePointer()
        {
            Logger.Log(TraceEventType.Verbose, "Getting Clock Write Pointer");
            // On HDLC the WritePointer parameter is read once. The text path sends AWI? with the
            // same fixed reply length as GetReadPointer.
            if (IsHdlcProtocol())
                return Hdlc.BytesToInt32(ReadHdlcParameter(HdlcParameters.WritePointer));
            var expectedLength = Protocol is RS232 ? 6 : 10;
            var result = -1;
            // Bounded by MaxBadRecordRetryCount, like GetUserReadPointer; a result of -1 means no
            // try parsed.
            for (var i = 0; i < MaxBadRecordRetryCount; i++)
            {
                var resData = _connection.SendCommandAndGetResult("AWI?", expectedLength);
                try
                {
                    result = Convert.ToInt32(Protocol.GetPacketData(resData));
                    Logger.Log(TraceEventType.Verbose, "Clock Write Pointer=" + result);
                }
                catch (Exception)
                {
                    Logger.Log(TraceEventType.Error, "Error Getting Clock Write Pointer:" + resData);
                    result = -1;
                    continue;
                }

                break;
            }

            return result;
        }

        #endregion Read, Write Pointer
        #region Read Data

        /// <summary>
        /// Get Record Image
        /// </summary>
        /// <param name="data">Must initialize by user</param>
        public bool GetRecordImage(int readPointer, MemoryStream data)
        {
            Logger.Log(TraceEventType.Verbose, "Getting Clock Record Image");
            // Only -1 is rejected, so other negative pointers pass this check.
            if (readPointer == -1)
                throw new ArgumentOutOfRangeException("readPointer");
            if (data == null)
                throw new ArgumentNullException("data");

            // The flag is cleared before the check, so the query is not repeated on later calls
            // even if it throws. After that, only the stored _clockHasCaptureImageCapability
            // decides.
            if (_mustCheckClockHasCaptureImageCapability)
            {
                _mustCheckClockHasCaptureImageCapability = false;
                CheckClockCaptureImageCapability();
            }
            if (!_clockHasCaptureImageCapability)
            {
                Logger.Log(TraceEventType.Verbose, "Clock has not Capture Image Capability->Return");
                return false;
            }

            data.Position = 0;
            data.Seek(0, SeekOrigin.Begin);
            if (IsHdlcProtocol())
            {
                // The model string is fetched the first time it is needed and cached in
                // _deviceModel. A model containing "ST_SHINE" (compared after ToUpper) goes to a
                // separate HDLC routine.
                if (_deviceModel == string.Empty) { _deviceModel = GetModel(); }
                if (_deviceModel.ToUpper().Contains("ST_SHINE"))
                    return GetHdlcRecordImageStShine(readPointer, data);

                return GetHdlcRecordImage(readPointer, data);
            }
            // The pointer becomes an address padded to six digits. For example, readPointer 5
            // gives 5 * 20 + 20000 = 20100 and the command "RDML=020100".
            readPointer = readPointer * 20 + 20000;
            var cmd = "RDML=" + readPointer.ToString().PadLeft(6, '0');
            var hasError = true;
            var packetNumber = new ByteArray(0, 0, 0);
            var payloadLength = new ByteArray(0, 0, 0);

            // Each try resends the command and empties the stream with SetLength(0), so only the
            // last try's bytes remain in data. If SendCommand fails, hasError keeps its previous
            // value, which starts as true, so failing every send returns false.
            for (int tryNo = 0; tryNo < _connection.RetryCount; tryNo++)
            {
                Logger.Log(TraceEventType.Verbose, "Getting Clock Record Image Try=" + tryNo);
                if (!_connection.SendCommand(cmd)) continue;
                var reading = true;
                hasError = false;
                data.SetLength(0);
                var hasPacketError = false;
                while (reading)
                {
                    byte[] resData;
                    // Each packet must be exactly 512 bytes: a 2-byte packet number, a 2-byte
                    // payload length, then the payload from offset 4. A shorter packet, or no data
                    // at all, counts as a framing error.
                    _connection.GetResultWithoutDecoding(out resData, 512);
                    if (resData != null && resData.Length == 512)
                    {
                        packetNumber.LowByte = resData[0];
                        packetNumber.HighByte = resData[1];
                        payloadLength.LowByte = resData[2];
                        payloadLength.HighByte = resData[3];
                        // Validity is checked against the payload length in bytes 2-3, and the
                        // payload is written to the stream before the check. So a bad packet's
                        // bytes still land in data until the next try drops them.
                        var packetInvalid = !IsValidImagePacket(resData, payloadLength.Int16Value);
                        data.Write(resData, 4, payloadLength.Int16Value);
                        if (packetInvalid)
                        {
                            hasPacketError = true;
                            Logger.Log(TraceEventType.Error, "Getting Clock Record Image Packet Error =" + packetNumber.Int16Value + Environment.NewLine +"Data="+Encoding.GetEncoding(1252).GetString(resData));
                        }
                        else
                            Logger.Log(TraceEventType.Verbose, "Getting Clock Record Image Packet OK =" + packetNumber.Int16Value);
                    }
                    else
                    {
                        hasError = true;
                        if(resData==null)
                            Logger.Log(TraceEventType.Error, "Getting Clock Record Image Packet Error : resData is null");
                        else
                            Logger.Log(TraceEventType.Error, "Getting Clock Record Image Packet Error Packet Len="+resData.Length + Environment.NewLine + "Data=" + Encoding.GetEncoding(1252).GetString(resData));
                    }
                    if (hasError)
                    {
                        // After a framing error the method waits 5 seconds and clears the input
                        // buffer before the next try, so late bytes from the broken transfer are
                        // not read as the next packet.
                        Thread.Sleep(5000);
                        _connection.ClearInputBuffer(true);
                        break;
                    }
                    // A payload shorter than MaxImagePacketSize marks the final packet, while
                    // full-size payloads mean more packets follow.
                    if (payloadLength.Int16Value < MaxImagePacketSize)
                        reading = false;
                }
                // A retry happens on a framing error or on a packet validity error. The return
                // value reflects the last try, so a validity error there also gives false.
                if (!hasError && !hasPacketError)
                {
                    break;
                }
                // Carrying a packet error into hasError makes the final return false if this was
                // the last try.
                if (hasPacketError) hasError = true;
            }
            if(hasError)
                Logger.Log(TraceEventType.Error, "Getting Clock Record Image Completed With Error");
            else
                Logger.Log(TraceEventType.Verbose, "Getting Clock Record Image Completed Successfully");
            return !hasError;
        }

        /// <summary>
        /// Program Device
        /// </summary>
        public bool ProgramDevice(string fileName, out int packetCount)
        {
            // The upload works only over HDLC. packetCount is set to 0 before any file access, so
            // it holds a value on each return.
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            packetCount = 0;

            try
            {
                using (var br = new BinaryReader(File.Open(fileName, FileMode.Open)))
                {
                    // An empty file sends nothing and returns false, leaving packetCount at 0.
                    if (br.BaseStream.Length == 0) return false;

                    br.BaseStream.Position = 0;
                    var fileprogress = 0;
                    var pkNumber = 0;
                    var isLastPacket = false;

                    while (!isLastPacket)
                    {
                        // For example, a 600-byte file is sent as 256 bytes numbered 0, 256 bytes
                        // numbered 1, and 88 bytes numbered 65535. packetCount ends at 3, and
                        // progress is reported as 42, 85 and 100.
                        var buffer = br.ReadBytes(256);
                        // isLastPacket becomes true when the chunk is short or when this chunk
                        // reaches the exact end of the file. That second test covers files whose
                        // length is a multiple of 256, which would otherwise send an empty trailing
                        // packet.
                        isLastPacket = (buffer.Length < 256 || fileprogress + buffer.Length == br.BaseStream.Length);
                        // The final chunk is numbered 65535 instead of its sequence number, and
                        // that number is what the echo check compares against.
                        var packetNumber = isLastPacket ? Hdlc.Int32ToBytes(65535) : Hdlc.Int32ToBytes(pkNumber);
                        // Each request is one leading byte 240, then two packet-number bytes taken
                        // from the start of Hdlc.Int32ToBytes's output, then the chunk.
                        var reqData = new byte[buffer.Length + 3];
                        reqData[0] = 240;
                        Array.Copy(packetNumber, 0, reqData, 1, 2);
                        Array.Copy(buffer, 0, reqData, 3, buffer.Length);

                        var notAcknowledged = true;
                        for (var i = 0; i < 3; i++)
                        {
                            var resData = _connection.SendCommandAndGetHdlcResult(reqData);
                            // The device acknowledges a packet by echoing its 2-byte number. Up to
                            // 3 sends are tried, and if none is echoed the whole programming run
                            // aborts with false.
                            if (resData[0] != packetNumber[0] || resData[1] != packetNumber[1])
                                continue;
                            notAcknowledged = false;
                            break;
                        }
                        if (notAcknowledged)
                            return false;

                        // A 10 ms pause follows each acknowledged packet before the next chunk is
                        // read from the file.
                        Thread.Sleep(10);
                        fileprogress += buffer.Length;
                        pkNumber++;
                        // packetCount counts acknowledged packets, so after a false return it
                        // shows how many got through.
                        packetCount = pkNumber;
                        OnProgressChanged((int)(fileprogress * 100L / br.BaseStream.Length));
                    }
                }
                return true;
            }
            catch (Exception)
            {
                // File errors and reply errors, such as a reply shorter than two bytes, end the
                // run here as false.
                return false;
            }
        }

        /// <summary>
        /// Open Gate Relay
        /// </summary>
        public bool OpenGate()
        {
            // HDLC uses HdlcOpenGate. The text path sends AOPN and reads up to a carriage return,
            // but the reply is not examined, and true is returned once the call completes.
            if (IsHdlcProtocol())
                return HdlcOpenGate();
            var resdata = _connection.SendCommandAndGetResult("AOPN", "\r");
            return true;
        }

        /// <summary>
        /// Write Mifer key
        /// </summary>
        /// <param name="sectorId">Number of the sector between 0 and 99 inclusive</param>
        /// <param name="keyType">Type of key. 0=‘A’ 1=‘B’</param>
        /// <param name="keyValue">Key value </param>
        public bool WriteMiferKey(uint sectorId, uint keyType, string keyValue)
        {
            if (IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            // These argument checks run outside the try, so their exceptions reach the caller,
            // while send failures inside the try become false.
            if (keyType != 0 && keyType != 1) throw new Briraria_OutOfRangeException("keyType must be 0 or 1");
            if (sectorId > 99) throw new Briraria_OutOfRangeException("SectorID must be in range of 0-99");
            long tmp;
            // AllowHexSpecifier accepts hex digits only, without a 0x prefix. The parsed number is
            // discarded and keyValue is sent as text.
            var result = long.TryParse(keyValue, NumberStyles.AllowHexSpecifier, null, out tmp);
            if (!result) throw new ArgumentException("keyValue must be Hex value");
            try
            {
                // For example, sector 5, key type 1 and key "FFFF" build "ASKR=05B00000000FFFF".
                // PadLeft does not shorten keys longer than 12 characters, and the device must
                // answer "MF OK".
                var sb = new StringBuilder();
                sb.Append("ASKR=");
                sb.AppendFormat("{0:D2}", sectorId);
                sb.Append(keyType == 0 ? "A" : "B");
                sb.Append(keyValue.PadLeft(12, '0'));
                return _connection.SendCommandAndCheckResult(sb.ToString(), "MF OK");
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Dump Hdlc
        /// </summary>
        public List<ClockRecord> HdlcDump(int capacity, DateTime fromDate, DateTime toDate, out List<string> badRecords)
        {
            // The scan starts from the newest record, one below the write pointer. A -1 from
            // GetWritePointer makes readP -2, which goes straight to the wrap branch.
            var readP = GetWritePointer();
            var filteredRecords = new List<ClockRecord>();

            var isDone = false;
            var i = 0;
            badRecords = new List<string>();
            readP -= 1;

            // The loop stops when a block shows a record older than fromDate after at least one
            // match, or when capacity records have been requested.
            while ((!isDone) && (i < capacity))
            {
                int count;
                // The scan walks backward in blocks of 90 records, each ending at readP; readP
                // then stands just before the block. When fewer than 90 remain before address 0,
                // it reads the remainder, readP + 1 records from 0. After reaching 0 it wraps to
                // the last 90 records of the circular buffer and walks down to the write pointer,
                // so one scan reads each address once. Example: readP 50 reads 51 records from 0.
                if ((readP - 72 - 17) >= 0)
                {
                    // With write pointer 200, readP starts at 199. The blocks read are then
                    // 110–199, then 20–109, then 0–19 with count 20, and then the wrap to capacity
                    // − 90 and upward.
                    count = 90;
                    readP -= count;
                }
                else if (readP >= 0)
                {
                    count = readP + 1;
                    readP = -1;
                }
                else
                {
                    count = 90;
                    readP = capacity - count - 1;
                }
                // i counts records requested, so the scan stops after one full pass of capacity
                // even when no record falls in the date range: the last block is cut at its bottom.
                if (i + count > capacity)
                {
                    // For example, capacity 1000 with i at 950 and count 90 gives readP += 40 and
                    // count 50, so the block keeps its top 50 addresses.
                    readP += i + count - capacity;
                    count = capacity - i;
                }
                i += count;

                // Bad records from each block are collected in badRecords, and the scan continues.
                var res = Dump(readP + 1, count, out var blockBadRecords, false);
                badRecords.AddRange(blockBadRecords);
                foreach (var item in res)
                {
                    // Both date bounds are inclusive. isDone only ends the outer loop, so the rest
                    // of the current block is still filtered and later matches in it are still
                    // added.
                    if (item.DateTime >= fromDate && item.DateTime <= toDate)
                    {
                        filteredRecords.Add(item);
                    }
                    if (filteredRecords.Count > 0 && item.DateTime < fromDate)
                    {
                        isDone = true;
                    }
                }
            }

            return filteredRecords;
        }

        /// <summary>
        /// Get SoundMessagesType
        /// </summary>
        public SoundMessagesType GetSoundMessagesType()
        {
            if (IsHdlcProtocol())
            {
                // The raw number is cast to the enum without checking that it names a member;
                // non-HDLC clocks throw below.
                return (SoundMessagesType)GetClockNumberParameter(HdlcParameters.SoundMessage);
            }

            throw new HardwareException("Unknown SoundMessages Type");
        }

        /// <summary>
        /// Get NetworkPort
        /// </summary>
        public int GetNetworkPort()
        {
            // HDLC reads Port through GetClockParameter, and other protocols throw.
            if (IsHdlcProtocol())
                return GetClockParameter(HdlcParameters.Port);

            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Get PowerManagementItems
        /// </summary>
        public int GetPowerManagementItems(PowerManagementItems pItems)
        {
            if (IsHdlcProtocol())
            {
                // The item's enum value selects which power-management entry is read, and the
                // input buffer is cleared afterwards. On a non-HDLC clock the method returns 0
                // instead of throwing.
                var powerManagementItemsActivation = GetClockNumberParameter(HdlcParameters.PowerManagement_R, (int)pItems);
                _connection.ClearInputBuffer();
                return powerManagementItemsActivation;
            }
            return 0;
        } 

        /// <summary>
        /// Get LoggingLevel
        /// </summary>
        public LoggingLevel GetLoggingLevel()
        {
            if (IsHdlcProtocol())
            {
                // As in GetSoundMessagesType, the number is cast unchecked, and non-HDLC clocks
                // throw.
                return (LoggingLevel)GetClockNumberParameter(HdlcParameters.LoggingLevel);
            }

            throw new HardwareException("Unknown LoggingLevel Type");
        }  

        /// <summary>
        /// Get CameraImageSize
        /// </summary>
        public CameraImageSize GetCameraImageSize()
        {
            if (IsHdlcProtocol())
            {
                // Same pattern again: an unchecked cast on HDLC, and an exception otherwise.
                return (CameraImageSize)GetClockNumberParameter(HdlcParameters.CameraImageSize);
            }

            throw new HardwareException("Unknown CameraImageSize ");
        }

        /// <summary>
        /// Remove Clock All Managers
        /// </summary>
        public bool RemoveClockAllManagers(string dailyPass, bool bIsOldVersion = true)
        {
            if (IsHdlcProtocol())
            {
                // The daily password is sent as a 4-byte Int32 for the old version or an 8-byte
                // Int64 otherwise, and the last argument is that width. A non-numeric or
                // out-of-range password makes Convert throw, and this method does not catch it.
                return SetClockParameter(HdlcParameters.RemoveALLManagers, bIsOldVersion ? Convert.ToInt32(dailyPass) : Convert.ToInt64(dailyPass), bIsOldVersion ? 4 : 8);
            }

            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Take Picture Activity
        /// </summary>
        public bool TakePictureActivity(string dailyPass, bool bTakePictureActivate, bool bIsOldVersion = true)
        {
            if (IsHdlcProtocol())
            {
                // The value sent is the daily password plus 1 to activate, or the password itself
                // to deactivate. For example, "1234" with activation and the old version sends
                // 1235 in 4 bytes.
                return SetClockParameter(HdlcParameters.TakePictuteActivity, bIsOldVersion ? (bTakePictureActivate) ? Convert.ToInt32(dailyPass) + 1 : Convert.ToInt32(dailyPass) : (bTakePictureActivate) ? Convert.ToInt64(dailyPass) + 1 : Convert.ToInt64(dailyPass), bIsOldVersion ? 4 : 8);
            }

            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Remove Personnel Cards Number
        /// </summary>
        public bool RemovePersonnelsCardNumber(string dailyPass, bool bALLCardRemove, bool bIsOldVersion = true)
        {
            if (IsHdlcProtocol())
            {
                // Uses the same encoding as TakePictureActivity: the password plus 1 removes all
                // cards, and the plain password is sent otherwise.
                return SetClockParameter(HdlcParameters.RemoveAllPersonelCardNumber, bIsOldVersion ? (bALLCardRemove) ? Convert.ToInt32(dailyPass) + 1 : Convert.ToInt32(dailyPass) : (bALLCardRemove) ? Convert.ToInt64(dailyPass) + 1 : Convert.ToInt64(dailyPass), bIsOldVersion ? 4 : 8);
            }

            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Set Clock Relay Activity
        /// </summary>
        public bool SetClockRelayActivity(string dailyPass, bool bIsRelayActivate, bool bIsOldVersion = true)
        {
            if (IsHdlcProtocol())
            {
                // Uses the same encoding again, with plus 1 meaning the relay is activated.
                return SetClockParameter(HdlcParameters.RelayActivity, bIsOldVersion ? (bIsRelayActivate) ? Convert.ToInt32(dailyPass) + 1 : Convert.ToInt32(dailyPass) : (bIsRelayActivate) ? Convert.ToInt64(dailyPass) + 1 : Convert.ToInt64(dailyPass), bIsOldVersion ? 4 : 8);
            }

            throw new HardwareException(NotSupported);
        }

        #endregion Read Data
        #region PC Check

        /// <summary>
        /// Get PCCheck
        /// </summary>
        public PCCheckRecord[] GetPCCheck()
        {
            List<PCCheckRecord> cards = null;
            // The read timeout and pre-read wait are saved and cut to 100 and 0, so the read only
            // drains what has already arrived; both are restored right after.
            var readTimeout = _connection.ReadTimeout;
            var waitBeforeRead = _connection.WaitBeforeRead;
            _connection.ReadTimeout = 100;
            _connection.WaitBeforeRead = 0;

            // Data held in LastReadData from an earlier read is placed in front of the new bytes
            // and then cleared, so it is parsed only once.
            var resdata = _connection.LastReadData + _connection.GetResultWithoutDecoding();
            _connection.LastReadData = string.Empty;
            _connection.ReadTimeout = readTimeout;
            _connection.WaitBeforeRead = waitBeforeRead;
            // The clock date is refreshed before parsing because Parse receives _lastReadDateTime
            // along with the address and DateType.
            if (!_isDateTimeRead || MustReadDateTime()) GetDateTime();
            if (!string.IsNullOrEmpty(resdata))
            {
                try
                {
                    cards = PCCheckRecord.Parse(TRTAdress, resdata, _lastReadDateTime, DateType);
                    Logger.Log(TraceEventType.Verbose, "cards recieved in GetPCCheck function :" + cards.Count);
                }
                catch (Exception ex)
                {
                    // A parse failure is logged and leaves cards null, so only the stored records
                    // are returned.
                    Logger.Log(TraceEventType.Error, "Exception generated in Clock class, GetPCCheck method :" + Environment.NewLine +ex.Message);
                }
            }

            // Records already held in the connection's PCCheckRecords for this TRTAdress form the
            // base of the result; without that store the result starts empty.
            var totalCards = _connection.PCCheckRecords != null ? _connection.PCCheckRecords.GetRecords(TRTAdress) : new List<PCCheckRecord>();

            if (cards != null)
            {
                // Only newly parsed cards whose TRTAddress matches are added to the result, but
                // AddRecords receives the whole parsed list together with TRTAdress.
                for (var i = 0; i < cards.Count; i++)
                    if (cards[i].TRTAddress == TRTAdress)
                        totalCards.Add(cards[i]);
                if (_connection.PCCheckRecords != null) _connection.PCCheckRecords.AddRecords(cards, TRTAdress);
            }
            return totalCards.ToArray();
        }

        /// <summary>
        /// Set PcCheck
        /// </summary>
        protected bool SetPcCheck(bool isOk, string message1, string message2, bool isReserve, byte reserveCode)
        {
            message1 = PCCheckFunctions.ReadyMessage(message1);
            message2 = PCCheckFunctions.ReadyMessage(message2);
            var allMessage = message1 + message2;
            allMessage = PCCheckFunctions.WinToIran(allMessage);
            // The two messages form a 32-character display, padded with spaces. Each 16-character
            // line is put in the display's order on its own, so that no left-to-right run reaches
            // from one line into the other.
            allMessage = allMessage.PadRight(32, ' ');
            allMessage = PCCheckFunctions.HighLow(allMessage.Substring(0, 16), false) + PCCheckFunctions.HighLow(allMessage.Substring(16, 16), false);
            // On RS232 only O or D is sent, and the prepared messages are not used.
            if (Protocol is RS232)
                return _connection.SendCommandAndCheckResult(isOk ? "O" : "D", "G");
            // Other text protocols prefix the 32 characters with OR plus the reserve code as one
            // character, OM for an accepted card, or DM for a denied one. The reply is checked
            // against G.
            if (isOk)
            {
                if (isReserve)
                    allMessage = "OR" + (char)reserveCode + allMessage;
                else
                    allMessage = "OM" + allMessage;
            }
            else
                allMessage = "DM" + allMessage;

            /*Add Command (Reserve Or PcCheck)*/
            return _connection.SendCommandAndCheckResult(allMessage, "G");
        }

        /// <summary>
        /// SetPCCheck
        /// </summary>
        public bool SetPCCheck(bool isOK, string message1, string message2)
        {
            // The public form sends no reservation: the reserve flag is false and the code is 0.
            return SetPcCheck(isOK, message1, message2, false, 0);
        }
        #endregion PC Check
        #region Alarm
        /// <summary>
        /// Send Alarms
        /// </summary>
        /// <param name="enableAlarms">Enable or Disable alarms</param>
        /// <param name="alarms">Alarms Info</param>
        /// <returns>Return True if Success</returns>
        public bool SendAlarms(bool enableAlarms, Alarms alarms)
        {
            // DayOfWeek must be between 1 and 7. The caller's Times list is then padded in place
            // with empty strings up to 8 entries.
            if (alarms.DayOfWeek == 0 || alarms.DayOfWeek > 7) throw new Briraria_OutOfRangeException("Day of week must be in range of 1-7");
            while (alarms.Times.Count < 8) alarms.Times.Add("");
            if (IsHdlcProtocol())
                return HdlcSendAlarms(enableAlarms, alarms);

            // The text sequence is ALAR to open alarm entry, eight AT times when enabled, AD for
            // the day, AL for the duration and AWAL to write. Any step not answered OK returns
            // false, and the later steps are not sent.
            if (!_connection.SendCommandAndCheckResult("ALAR", "OK"))
                return false;
            Logger.Log(TraceEventType.Verbose, "Successfully transport clock to 'recieved alarms mode' in SendAlarms method,Clock class");

            string cmd;
            if (enableAlarms)
            {
                for (var i = 1; i <= 8; i++)
                {
                    cmd = FormatTime(alarms.Times[i - 1]);
                    // For example, day 3 and slot 2 give "AT32=" followed by FormatTime's output
                    // for Times[1].
                    cmd = "AT" + alarms.DayOfWeek + i + "=" + cmd;
                    if (!_connection.SendCommandAndCheckResult(cmd, "OK"))
                        return false;
                    Logger.Log(TraceEventType.Verbose, "Successfully send AlarmTime in SendAlarms method,Clock class");
                }
            }

            cmd = "AD" + alarms.DayOfWeek + "=";
            // "*" enables and "-" disables the day's alarms, and the times are sent only when
            // enabling.
            if (enableAlarms) cmd += "*"; else cmd += "-";

            if (!_connection.SendCommandAndCheckResult(cmd, "OK")) return false;
            Logger.Log(TraceEventType.Verbose, "Successfully send DayOfWeek in SendAlarms method,Clock class");

            // The duration is sent as at least two digits, so 5 becomes "AL=05".
            cmd = "AL=" + alarms.Duration.ToString("00");

            if (!_connection.SendCommandAndCheckResult(cmd, "OK")) return false;
            Logger.Log(TraceEventType.Verbose, "Successfully send Duration in SendAlarms method,Clock class");

            cmd = "AWAL";
            if (!_connection.SendCommandAndCheckResult(cmd, "OK")) return false;
            Logger.Log(TraceEventType.Verbose, "Successfully finished sending alarms in SendAlarms method,Clock class");
            return true;
        }

        /// <summary>
        /// Send Alarms in Hdlc Protocol
        /// </summary>
        /// <param name="enableAlarms">Enable or Disable alarms</param>
        /// <param name="alarms">Alarms Info</param>
        /// <returns>Return True if Success</returns>
        private bool HdlcSendAlarms(bool enableAlarms, Alarms alarms)
        {
            var success = true;
            var data = new byte[4];
            // HDLC numbers the seventh day 0, and this change is written into the caller's Alarms
            // object.
            if (alarms.DayOfWeek == 7)
                alarms.DayOfWeek = 0;
            for (var i = 0; i < 8; i++)
            {
                // A disabled day, or a duration of zero or less, writes all-zero data for each of
                // the eight slots.
                if ((!enableAlarms) || (alarms.Duration <= 0))
                    for (var j = 0; j < data.Length; j++)
                        data[j] = 0;
                else
                {
                    // The 4 bytes are duration, day, hour and minute, each the first byte of
                    // Hdlc.Int32ToBytes. Times are read from characters 0–1 and 3–4, so "07:30"
                    // gives 7 and 30. An empty or short time goes to the catch and sends hour and
                    // minute as 0.
                    data[0] = Hdlc.Int32ToBytes(alarms.Duration)[0];
                    data[1] = Hdlc.Int32ToBytes(alarms.DayOfWeek)[0];
                    try
                    {
                        data[2] = Hdlc.Int32ToBytes(int.Parse(alarms.Times[i].Substring(0, 2)))[0];
                        data[3] = Hdlc.Int32ToBytes(int.Parse(alarms.Times[i].Substring(3, 2)))[0];
                    }
                    catch (Exception)
                    {
                        data[2] = data[3] = 0;
                    }
                }

                // Each slot is written with its index and the results are ANDed, so all eight
                // writes are attempted even after one fails, with a 50 ms pause between them.
                success &= WriteHdlcParameter(HdlcParameters.Alarm, i, data);
                Thread.Sleep(50);
            }
            return success;
        }
        #endregion Alarm
        #region ReaderRanges

        /// <summary>
        /// Send Enable Reader Ranges
        /// </summary>
        /// <param name="enableReaderRanges">Reader Ranges</param>
        /// <returns>Return True if Success</returns>
        public bool SendEnableReaderRanges(List<TimeRangeString> enableReaderRanges)
        {
            // The padding entries are one shared TimeRangeString instance, added to the caller's
            // list until it holds 8.
            var emptyRange = new TimeRangeString(string.Empty, string.Empty);
            while (enableReaderRanges.Count < 8) enableReaderRanges.Add(emptyRange);

            if (IsHdlcProtocol())
                return HdlcSendEnableReaderRanges(enableReaderRanges);

            if (!_connection.SendCommandAndCheckResult("ARCS", "OK"))
                return false;
            Logger.Log(TraceEventType.Verbose, "Successfully transport clock to 'recieved EnableReaderRanges mode' in SendEnableReaderRanges method,Clock class");
            // After ARCS opens the mode, the text command is "AR=" followed by eight begin-end
            // pairs joined by "-", and the reply must be OK.
            var cmd = "AR=";
            for (var i = 1; i <= 8; i++)
            {
                if (i > 1) cmd += "-";
                cmd += FormatTime(enableReaderRanges[i - 1].BeginTime) + FormatTime(enableReaderRanges[i - 1].EndTime);
            }

            if (!_connection.SendCommandAndCheckResult(cmd, "OK")) return false;
            Logger.Log(TraceEventType.Verbose, "Successfully finished sending EnableReaderRanges in SendEnableReaderRanges method,Clock class");
            return true;
        }

        /// <summary>
        /// Send Enable Reader Ranges in Hdlc Protocol
        /// </summary>
        /// <param name="enableReaderRanges">Reader Ranges</param>
        /// <returns>Return True if Success</returns>
        private bool HdlcSendEnableReaderRanges(IList<TimeRangeString> enableReaderRanges)
        {
            var success = true;
            var data = new byte[5];
            for (var i = 0; i < 8; i++)
            {
                // A range missing either time is sent as zeros, and its Enable is set to false on
                // the caller's object, so data[0] is also 0.
                if (string.IsNullOrEmpty(enableReaderRanges[i].BeginTime) || string.IsNullOrEmpty(enableReaderRanges[i].EndTime))
                {
                    for (var j = 0; j < data.Length; j++)
                        data[j] = 0;

                    enableReaderRanges[i].Enable = false;
                }
                else
                {
                    // Bytes 1–4 are begin hour, begin minute, end hour and end minute, taken from
                    // characters 0–1 and 3–4 of each time. Unlike the alarm code, parse errors
                    // here are not caught and propagate to the caller.
                    data[1] = Hdlc.Int32ToBytes(int.Parse(enableReaderRanges[i].BeginTime.Substring(0, 2)))[0];
                    data[2] = Hdlc.Int32ToBytes(int.Parse(enableReaderRanges[i].BeginTime.Substring(3, 2)))[0];
                    data[3] = Hdlc.Int32ToBytes(int.Parse(enableReaderRanges[i].EndTime.Substring(0, 2)))[0];
                    data[4] = Hdlc.Int32ToBytes(int.Parse(enableReaderRanges[i].EndTime.Substring(3, 2)))[0];
                }

                // Byte 0 is the range's own Enable flag, so a filled range with Enable false is
                // stored but switched off.
                data[0] = (byte)(enableReaderRanges[i].Enable ? 1 : 0);
                // Each of the 8 ranges is written to ReaderSchedule at index i, with the results
                // ANDed and a 50 ms pause between writes.
                success &= WriteHdlcParameter(HdlcParameters.ReaderSchedule, i, data);
                Thread.Sleep(50);
            }
            return success;
        }
        #endregion ReaderRanges
        #region InOutRanges

        /// <summary>
        /// Send In Out Ranges
        /// </summary>
        /// <param name="inOutRanges">Reader In Out</param>
        /// <returns>Return True if Success</returns>
        public bool SendInOutRanges(List<TimeRangeString> inOutRanges)
        {
            while (inOutRanges.Count < 4) inOutRanges.Add(new TimeRangeString(string.Empty, string.Empty));
            // This method handles four ranges instead of eight, and pads the caller's list in
            // place with new empty ranges.
            if (IsHdlcProtocol())
                return HdlcSendInOutRanges(inOutRanges);

            if (!_connection.SendCommandAndCheckResult("AIOS", "OK"))
                return false;

            Logger.Log(TraceEventType.Verbose, "Successfully transport clock to 'recieved InOutRanges mode' in SendInOutRanges method,Clock class");
            // After AIOS, the text format matches the reader ranges: "AS=" plus four begin-end
            // pairs joined by "-".
            var cmd = "AS=";
            for (var i = 1; i <= 4; i++)
            {
                if (i > 1) cmd += "-";
                cmd += FormatTime(inOutRanges[i - 1].BeginTime) + FormatTime(inOutRanges[i - 1].EndTime);
            }
            if (!_connection.SendCommandAndCheckResult(cmd, "OK")) return false;
            Logger.Log(TraceEventType.Verbose, "Successfully finished sending InOutRanges in SendInOutRanges method,Clock class");
            return true;
        }

        /// <summary>
        /// Send In Out Ranges in Hdlc Protocol
        /// </summary>
        /// <param name="inOutRanges">Reader In Out</param>
        /// <returns>Return True if Success</returns>
        private bool HdlcSendInOutRanges(IList<TimeRangeString> inOutRanges)
        {
            var success = true;
            var data = new byte[5];
            for (var i = 0; i < 4; i++)
            {
                // Uses the same 5-byte layout and empty-range rule as HdlcSendEnableReaderRanges,
                // but writes to the Displacement parameter at indexes 0 to 3.
                if (string.IsNullOrEmpty(inOutRanges[i].BeginTime) || string.IsNullOrEmpty(inOutRanges[i].EndTime))
                {
                    for (var j = 0; j < data.Length; j++)
                        data[j] = 0;
                    inOutRanges[i].Enable = false;
                }
                else
                {
                    data[1] = Hdlc.Int32ToBytes(int.Parse(inOutRanges[i].BeginTime.Substring(0, 2)))[0];
                    data[2] = Hdlc.Int32ToBytes(int.Parse(inOutRanges[i].BeginTime.Substring(3, 2)))[0];
                    data[3] = Hdlc.Int32ToBytes(int.Parse(inOutRanges[i].EndTime.Substring(0, 2)))[0];
                    data[4] = Hdlc.Int32ToBytes(int.Parse(inOutRanges[i].EndTime.Substring(3, 2)))[0];
                }

                data[0] = (byte)(inOutRanges[i].Enable ? 1 : 0);
                success &= WriteHdlcParameter(HdlcParameters.Displacement, i, data);
                Thread.Sleep(50);
            }
            return success;
        }
        #endregion InOutRanges
        #region ValidCards

        /// <summary>
        /// Replaces the clock's list of valid cards, one line a card (as the clock kind formats it), over the text
        /// protocol: AVLS opens the list, each line goes as AV=line, AWVL writes it; each answered OK.
        /// </summary>
        public override bool SendValidCards(List<string> validList)
        {
            // There is no HDLC branch for the valid-card list, so the method throws instead.
            if (IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            if (!_connection.SendCommandAndCheckResult("AVLS", "OK"))
                return false;
            // If a line is not answered OK, the method returns false at once and AWVL is not sent.
            foreach (var line in validList)
                if (!_connection.SendCommandAndCheckResult("AV=" + line, "OK"))
                    return false;
            Logger.Log(TraceEventType.Verbose, "Successfully send valid cards in SendValidCards method,Clock class");
            return _connection.SendCommandAndCheckResult("AWVL", "OK");
        }
        #endregion ValidCards
    }
}
