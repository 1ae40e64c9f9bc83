/*
 * Drives a fingerprint module through a Connection. It sends command strings built from hex digits
 * and parses the 13-byte replies with ZkSensorRecord. Simple operations are one command and one
 * reply. Bulk data such as images, templates and user lists goes through paged transfer loops:
 * they read an announcement, then a count reply, then request each packet by index and copy its
 * payload into one buffer. The connection's ReadTimeout is shared state that user-input waits
 * raise and put back afterwards. Module parameters are read and written by number. The cached
 * enroll mode and the extended-mode switch change how later calls behave.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TorleTor.Enum;
using System.Drawing;
using System.ComponentModel;
using System.Globalization;
using System.Text;

namespace TorleTor
{
    /// <summary>
    /// Overrides the Sensor operations for this module family. Operations the module does not offer
    /// throw NotSupportedException rather than returning a default, so callers of the optional
    /// settings must be ready for that exception.
    /// </summary>
    public class ZkSensor : Sensor
    {

        #region Members

        /// <summary>
        /// Length of every short reply and status frame. The transfer loops also use it as the size
        /// of the header frames they strip from data packets, and as extra bytes added to a packet
        /// read length.
        /// </summary>
        private const int SensorPacketSize = 13;
        /// <summary>
        /// Assigned to the connection's ReadInCompleteTimeOut in the constructor. It is not the
        /// value held in _userInputTimeout, which starts at 30.
        /// </summary>
        private const int DefaultUserInputTimeout = 10;
        /// <summary>
        /// Packet size that the public overloads hand down as maxPacketSize to the extended image,
        /// template and user-list readers.
        /// </summary>
        private const int ExCommandPacketSize = 512;
        /// <summary>
        /// Length of one template in the fixed-size read. A full reply is SensorPacketSize +
        /// TemplateSize = 13 + 1664 = 1677 bytes. A template of this length grows to 1668 bytes
        /// once EnrollByTemplateEx appends its checksum.
        /// </summary>
        public const int TemplateSize = 1664;

        #endregion

        #region Fields

        /// <summary>
        /// Seconds the module may wait for a finger, turned into milliseconds by
        /// GetUserInputTimeout. It changes only through SetUserInputTimeout, which accepts 1 to 20,
        /// so the starting value of 30 is kept until that call succeeds.
        /// </summary>
        private int _userInputTimeout = 30;

        /// <summary>
        /// Cached copy of module parameter 101. UnKnown means it has not been read yet.
        /// EnrollByScan fills it on first use, and SetEnrollMode resets it so the module is asked
        /// again.
        /// </summary>
        private SensorEnrollModeZk _enrollMode;
        /// <summary>
        /// Set by GetUserTemplates after the first failed legacy read over a serial link. Nothing
        /// in this class clears it, so every later call on this instance goes straight to the
        /// extended read.
        /// </summary>
        private bool _useExtendedMode;
        /// <summary>
        /// Firmware text that LoadVersion builds from two reply characters, for example "1.2".
        /// </summary>
        private string _firmwareVer;

        #endregion

        #region Constructor

        /// <summary>
        /// Only the connection copy, its timeouts and the protocol are set up here. The sensor type
        /// and version are loaded by separate calls, and the enroll mode is read lazily on the
        /// first scan enrolment.
        /// </summary>
        public ZkSensor(Connection connection, ProtocolType protocolType)
            : base()
        {
            #region Create new connection

            // Each sensor gets its own connection built from the one passed in, so settings below
            // do not change the caller's object.
            _connection = ConnectionFactory.CreateConnection(connection);
            _connection.Owner = this;
            // A read normally waits 1000 ms. User-input waits add _userInputTimeout seconds on top
            // of this.
            _connection.ReadTimeout = 1000;
            // The incomplete-read limit takes the constant 10. This is separate from the 30-second
            // finger wait held in _userInputTimeout.
            _connection.ReadInCompleteTimeOut = DefaultUserInputTimeout;

            base.SetProtocol(protocolType, 1);

            #endregion

            // UnKnown forces EnrollByScan to read parameter 101 before its first enrolment.
            _enrollMode = SensorEnrollModeZk.UnKnown;

        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Sends a command and waits up to the user-input timeout for a scan result. The normal
        /// ReadTimeout is restored on both the success and the failure path.
        /// </summary>
        private byte[] SendCommandAndGetResultWithUserInputTimeout(string command, int resultLength)
        {
            try
            {
                // The flag stays true for the whole call, including the cancel handshake in the
                // catch block below.
                _isInSendCommandAndGetResultWithUserInputTimeout = true;

                // The normal timeout is captured before it is raised, so both exit paths can put
                // back exactly what the caller had, for example 1000 ms.
                int readTimeout = this._connection.ReadTimeout;
                // With the defaults the read now waits 30 * 1000 + 1000 = 31000 ms for the finger.
                this._connection.ReadTimeout = GetUserInputTimeout();

                byte[] result;

                try
                {
                    // The raised timeout is already in place when the command goes out, so a slow
                    // finger does not time out the first read.
                    _connection.SendCommand(command);
                    // The raw reply bytes go back to the caller, which does the parsing. The
                    // string form returned here is not used.
                    var resultStr = this._connection.GetResult(out result);

                    this._connection.ReadTimeout = readTimeout;
                }
                catch (Exception ex)
                {
                    this._connection.ReadTimeout = readTimeout;

                    // On cancellation the module is told to stop (0x78 is the same code
                    // CancelCommand sends). If it confirms Canceled, its pending result is read so
                    // it does not show up as the reply to the next command. The exception is
                    // always rethrown.
                    if (ex is OperationCanceledException)
                    {
                        // The cancel exchange runs after the timeout was restored, so its reply is
                        // read with the normal ReadTimeout, not the long user-input one.
                        var res = this._connection.SendCommandAndGetResult("78000000000000000000", SensorPacketSize);

                        var record = ZkSensorRecord.Parse(res);

                        // Only a Canceled confirmation leads to the extra read. Any other reply to
                        // the cancel leaves the input as it is before the rethrow.
                        if (record.ScanStateZk == ScanStateZk.Canceled)
                        {
                            byte[] mybytes;
                            res = this._connection.GetResult(out mybytes);
                            record = ZkSensorRecord.Parse(res);

                            if (record.ScanStateZk == ScanStateZk.Success)
                                throw;
                        }
                    }
                    throw;
                }

                // Reached only when the send and the read both returned. Every failure leaves
                // through a throw instead.
                return result;
            }
            finally
            {
                // Cleared in finally so the flag cannot stay set after an exception.
                _isInSendCommandAndGetResultWithUserInputTimeout = false;
            }

        }

        /// <summary>
        /// Same pattern as SendCommandAndGetResultWithUserInputTimeout but only reads. It cancels
        /// with code 0x60 and drains a 13-byte reply.
        /// </summary>
        private byte[] GetResultWithUserInputTimeout(int resultLength)
        {
            try
            {
                // Same flag as the send-and-read variant, and likewise cleared in the finally
                // block.
                _isInSendCommandAndGetResultWithUserInputTimeout = true;

                int readTimeout = this._connection.ReadTimeout;
                this._connection.ReadTimeout = GetUserInputTimeout();

                byte[] result;

                try
                {
                    // No command is sent here, so the caller must already have issued the request
                    // whose reply this waits for. The read asks for exactly resultLength bytes.
                    var resultStr = this._connection.GetResult(out result, resultLength);

                    this._connection.ReadTimeout = readTimeout;
                }
                catch (Exception ex)
                {
                    this._connection.ReadTimeout = readTimeout;

                    if (ex is OperationCanceledException)
                    {
                        // 0x60 is the cancel code on this read-only path. When this class sent the
                        // command itself, it uses 0x78 instead.
                        var res = this._connection.SendCommandAndGetResult("60000000000000000000", SensorPacketSize);

                        var record = ZkSensorRecord.Parse(res);

                        if (record.ScanStateZk == ScanStateZk.Canceled)
                        {
                            // After a Canceled confirmation, exactly SensorPacketSize bytes are
                            // drained.
                            res = this._connection.GetResult(SensorPacketSize);
                            record = ZkSensorRecord.Parse(res);

                            if (record.ScanStateZk == ScanStateZk.Success)
                                throw;
                        }
                    }
                    throw;
                }

                return result;
            }
            finally
            {
                _isInSendCommandAndGetResultWithUserInputTimeout = false;
            }
        }


        /// <summary>
        /// Image download in packets. The first reply announces the transfer. The second gives the
        /// packet count (Param) and first packet size. Each packet is then requested by index with
        /// end flag "83". Any maxPacketSize passed in is replaced by 4096.
        /// </summary>
        private byte[] SendCommandAndGetResultExtendedGetImage(byte command, int maxPacketSize, int flag,
            ProgressBar progressBar, bool CalculateDataSizeInExMode, out int ExModePacketSize, int retryCount = 0)
        {
            maxPacketSize = 4096;
            // A retryCount of 0 means "use the sensor's default RetryCount".
            if (retryCount == 0) retryCount = RetryCount;

            // The first request is the command byte in hex, offset 0, size 4096 and flag 0. For
            // 0x84 that is "84" + "00000000" + "00100000" + the flag. Convert.ToString adds no
            // leading zero, so a command byte below 0x10 would give only one digit.
            string cmdString = Convert.ToString(command, 16) + FormatID(0) + FormatID(maxPacketSize) + FormatFlag(0);

            // i counts failed attempts across both catch levels. A failure in the announcement and
            // one in the packet loop therefore count against the same retry limit.
            int i = 0;
            // Kept outside the retry loop so the progress bar maximum is set only once, from the
            // first count reply that arrives.
            bool firstTime = true;
            // Cleared at the start so that only a cancel requested during this transfer stops the
            // packet loop.
            this._operationCanceled = false;
            ExModePacketSize = 0;

            while (true)
            {
                try
                {
                    // The announcement is read as one 13-byte frame, and its Size gives the total
                    // data length.
                    var result = this._connection.SendCommandAndGetResult(cmdString, SensorPacketSize);
                    var record = ZkSensorRecord.Parse(result);

                    // A non-Success announcement throws inside the outer try. The bare catch at
                    // the bottom then counts it as an attempt and resends the command, rather than
                    // reporting the failure at once.
                    if (record.ScanStateZk == ScanStateZk.Success)
                    {
                        // Size 0 means the module has nothing to send, so null is returned with no
                        // further reads.
                        if (record.Size == 0)
                        {
                            return null;
                        }
                        else
                        {
                            // The bar is reset here, but its maximum waits for the count reply
                            // below.
                            if (progressBar != null)
                            {
                                progressBar.Value = 0;
                                progressBar.Minimum = 0;
                            }

                            byte[] templateData;

                            // In this mode Size packs the packet count in the high 16 bits and the
                            // packet size in the low 16 bits. For example, 0x00040800 means 4
                            // packets of 2048 bytes, an 8192-byte buffer.
                            if (CalculateDataSizeInExMode)
                            {
                                ExModePacketSize = (int)record.Size & 0xFFFF;
                                templateData = new byte[(record.Size >> 16) * ExModePacketSize];
                            }
                            else
                                templateData = new byte[record.Size];

                            // templateDataIndex is the write position in the output buffer, and
                            // index is the packet number placed in the next request.
                            int templateDataIndex = 0;
                            int index = 0;
                            var templateDataTemp = new byte[0];


                            try
                            {
                                // The count reply is a second 13-byte frame. Its Param holds the
                                // number of packets and its Size the size of the first packet.
                                result = this._connection.GetResult(out var cmdResult, SensorPacketSize);
                                record = ZkSensorRecord.Parse(result);

                                if (firstTime == true && progressBar != null)
                                {
                                    progressBar.Maximum = Convert.ToInt32(record.Param);
                                    firstTime = false;
                                }

                                // packetSize is used only in the first packet request. Later
                                // requests ask for maxPacketSize, which is 4096 here.
                                int packetCount = Convert.ToInt32(record.Param);
                                int packetSize = Convert.ToInt32(record.Size);

                                // The 32 bytes read here are skipped and never copied into the
                                // image.
                                result = this._connection.GetResult(out cmdResult, 32);

                                var endFlag = "83";

                                // Only the low 16 bits of the count and the index are sent. With
                                // 18 packets FormatID gives "12000000", and Substring(0, 4) keeps
                                // "1200".
                                cmdString = Convert.ToString(command, 16) + this.FormatID(packetCount).Substring(0, 4) +
                                            this.FormatID(index).Substring(0, 4) + this.FormatID(packetSize) + endFlag;

                                // The first packet is requested before the loop, so each pass
                                // reads the packet asked for by the previous request.
                                this._connection.SendCommand(cmdString);

                                uint chksum = 1;

                                uint f = 2;

                                while (true)
                                {
                                    // The loop ends after packetCount - 1 packets. The one at index
                                    // packetCount - 2 is read without a length, because it may be
                                    // shorter than a full 4096 + 13 + 4 bytes.
                                    if (index > packetCount - 2)
                                        break;

                                    if (index == packetCount - 2)
                                        this._connection.GetResult(out cmdResult);
                                    else
                                        this._connection.GetResult(out cmdResult, maxPacketSize + SensorPacketSize + 4);

                                    // An empty read leaves templateDataTemp empty from the
                                    // previous pass, so nothing is copied. The index still
                                    // advances and the next packet is requested.
                                    if (cmdResult.Length != 0)
                                    {
                                        // A 58-byte reply well before the end (more than ten
                                        // packets left) is treated as an error frame rather than
                                        // image data.
                                        if (cmdResult.Length == 58 && index < packetCount - 10)
                                            throw new InvalidRecordException(string.Empty);

                                        // A packet may be preceded by one or two 13-byte status
                                        // frames, each starting 0x70 and ending 0x0A at byte 12.
                                        // They are stripped so only image bytes are copied.
                                        int indexbase = 0;
                                        if (cmdResult[0] == 0x70 && cmdResult[12] == 0x0A)
                                            indexbase++;
                                        // This check reads byte 25, so a packet shorter than 26
                                        // bytes throws IndexOutOfRangeException here. The general
                                        // handler below counts that as a failed attempt.
                                        if (cmdResult[SensorPacketSize] == 0x70 && cmdResult[25] == 0x0A)
                                            indexbase++;

                                        // With one leading frame, a 4113-byte packet keeps 4113 -
                                        // 13 = 4100 bytes. With two frames it keeps 4087.
                                        Array.Resize<byte>(ref templateDataTemp, cmdResult.Length - (indexbase * SensorPacketSize));
                                        Array.Copy(cmdResult, indexbase * SensorPacketSize,
                                            templateDataTemp, 0, cmdResult.Length - (indexbase * SensorPacketSize));
                                    }

                                    endFlag = "83";

                                    // Cancellation is checked after the packet is read and before
                                    // it is stored, so a cancelled transfer returns no buffer at
                                    // all.
                                    if (this._operationCanceled)
                                        throw new OperationCanceledException();

                                    // The copy is clipped to the buffer so a final packet longer
                                    // than the announced size cannot overrun it.
                                    if (templateDataTemp.Length + templateDataIndex > templateData.Length)
                                        Array.Copy(templateDataTemp, 0, templateData, templateDataIndex, templateData.Length - templateDataIndex);
                                    else
                                        Array.Copy(templateDataTemp, 0, templateData, templateDataIndex, templateDataTemp.Length);

                                    templateDataIndex += templateDataTemp.Length;
                                    templateDataTemp = new byte[0];

                                    // The bar value is the index of the packet just stored.
                                    if (progressBar != null)
                                        progressBar.Value = index;

                                    // Later requests carry the next index and the fixed 4096 size.
                                    // For packet 3 of 18 the index part is "0300".
                                    cmdString = Convert.ToString(command, 16) + this.FormatID(packetCount).Substring(0, 4) +
                                        this.FormatID(++index).Substring(0, 4) + this.FormatID(maxPacketSize) + endFlag;

                                    this._connection.SendCommand(cmdString);

                                    if (endFlag == "82")
                                        throw new InvalidRecordException(string.Empty);
                                }
                            }
                            catch (InvalidRecordException)
                            {
                                // Rethrown past the retry logic here. The outer bare catch still
                                // counts it as a failed attempt, and then resends whatever command
                                // string is current.
                                throw;
                            }
                            catch (OperationCanceledException)
                            {
                                // Cancellation skips every retry and reaches the caller, because
                                // the outer handler rethrows it too.
                                throw;
                            }
                            catch (Exception ex)
                            {
                                // A non-cancel failure mid-transfer counts as one retry. Below the
                                // limit, stale input is flushed and the whole transfer is
                                // requested again.
                                i++;
                                if (i >= retryCount)
                                    throw new InvalidDataInRecordException("");
                                // The first request is rebuilt so the next pass starts again from
                                // the announcement. Data already copied is discarded, because the
                                // buffer is allocated afresh on that pass.
                                cmdString = Convert.ToString(command, 16) + FormatID(0) + FormatID(maxPacketSize) + FormatFlag(0);
                                this._connection.ClearInputBuffer();
                                continue;
                            }

                            // Reached when the loop passes its last index. The buffer is returned
                            // even if fewer bytes arrived than it holds.
                            return templateData;
                        }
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
                    // A failure before or around the announcement counts a retry and flushes stale
                    // input before the command is resent.
                    i++;
                    // Once the limit is reached, every failure is reported as
                    // InvalidDataInRecordException, whatever its cause.
                    if (i >= retryCount)
                        throw new InvalidDataInRecordException("");
                    else
                        this._connection.ClearInputBuffer();
                }
            }
        }

        /// <summary>
        /// Packet transfer variant that requests packet 0 first. Each reply carries a 13-byte
        /// header and a 4-byte tail, so 17 bytes are dropped per packet.
        /// </summary>
        private byte[] SendCommandAndGetResultExtended(byte command, int maxPacketSize, int flag, ProgressBar progressBar,
            bool CalculateDataSizeInExMode, out int exModePacketSize, int retryCount = 0)
        {
            // This variant sends size 0 in its first request, so the first command is the command
            // byte, two zero fields and flag 0.
            maxPacketSize = 0;
            // A retryCount of 0 falls back to RetryCount, as in the other transfers.
            if (retryCount == 0) retryCount = RetryCount;

            string cmdString = Convert.ToString(command, 16) + FormatID(0) + FormatID(maxPacketSize) + FormatFlag(0);

            int i = 0;
            bool firstTime = true;
            this._operationCanceled = false;
            exModePacketSize = 0;

            while (true)
            {
                try
                {
                    // The announcement is a 13-byte frame whose Size sets the length of the output
                    // buffer.
                    var result = this._connection.SendCommandAndGetResult(cmdString, SensorPacketSize);
                    var record = ZkSensorRecord.Parse(result);

                    if (record.ScanStateZk == ScanStateZk.Success)
                    {
                        if (record.Size == 0)
                        {
                            return null;
                        }
                        else
                        {
                            if (progressBar != null)
                            {
                                progressBar.Value = 0;
                                progressBar.Minimum = 0;
                            }

                            var templateDataTemp = new byte[0];
                            int templateDataIndex = 0;
                            int index = 0;
                            // The buffer holds exactly the announced Size, with no spare bytes.
                            var templateData = new byte[record.Size];


                            try
                            {
                                // The count reply also carries the first data packet, which is
                                // consumed at the top of the loop before any packet is requested.
                                result = this._connection.GetResult(out var cmdResult);
                                // The parsed count reply supplies the packet count. cmdResult
                                // keeps the raw bytes, including the first packet, for the loop.
                                record = ZkSensorRecord.Parse(result);

                                if (firstTime == true && progressBar != null)
                                {
                                    progressBar.Maximum = Convert.ToInt32(record.Param);
                                    firstTime = false;
                                }

                                int packetCount = Convert.ToInt32(record.Param);
                                int packetSize = Convert.ToInt32(record.Size);

                                var endFlag = "83";

                                uint chksum = 1;
                                uint f = 2;

                                while (true)
                                {
                                    index++;
                                    // index runs from 1 to packetCount, and one reply is stored
                                    // per pass. With packetCount 3, three replies are stored and
                                    // requests go out for indexes 0, 1 and 2.
                                    if (index > packetCount) break;

                                    if (cmdResult.Length != 0)
                                    {
                                        // Dropping 13 header bytes and 4 tail bytes turns a
                                        // 4113-byte reply into 4096 bytes of payload. A reply
                                        // shorter than 17 bytes gives a negative size and throws.
                                        Array.Resize<byte>(ref templateDataTemp, cmdResult.Length - 17);
                                        Array.Copy(cmdResult, SensorPacketSize, templateDataTemp, 0, cmdResult.Length - 17);
                                    }

                                    if (endFlag == "82")
                                        throw new InvalidRecordException(string.Empty);

                                    // The copy is not clipped, so payloads beyond the announced
                                    // Size throw rather than being cut.
                                    Array.Copy(templateDataTemp, 0, templateData, templateDataIndex, templateDataTemp.Length);
                                    templateDataIndex += templateDataTemp.Length;
                                    templateDataTemp = new byte[0];

                                    if (progressBar != null)
                                        progressBar.Value = index;

                                    // The index sent is index - 1 because index was already
                                    // advanced for the packet just stored.
                                    cmdString = Convert.ToString(command, 16) + this.FormatID(packetCount).Substring(0, 4) +
                                        this.FormatID(index - 1).Substring(0, 4) + this.FormatID(packetSize) + endFlag;

                                    this._connection.SendCommand(cmdString);
                                    // The reply read here is what the next pass stores, if the
                                    // index check lets that pass run.
                                    result = this._connection.GetResult(out cmdResult);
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
                                i++;
                                if (i >= retryCount)
                                    throw new InvalidDataInRecordException("");
                            }

                            return templateData;
                        }
                    }
                    else
                        throw new InvalidDataInRecordException("");

                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Announcement failures flush the input, and then the same first command is
                    // sent again.
                    i++;
                    if (i >= retryCount)
                        throw new InvalidDataInRecordException("");
                    else
                        this._connection.ClearInputBuffer();
                }
            }
        }

        /// <summary>
        /// Transfer used for lists. The buffer has 4 spare bytes for a trailing checksum, which is
        /// cut off at the end by copying only record.Size bytes.
        /// </summary>
        private byte[] SendCommandAndGetResultExtendedTemplateList(byte command, int maxPacketSize, int flag, ProgressBar progressBar,
            bool CalculateDataSizeInExMode, out int exModePacketSize, int retryCount = 0)
        {
            // The caller's size is replaced by 4096. The later packet requests carry this value.
            maxPacketSize = 4096;
            if (retryCount == 0) retryCount = RetryCount;

            // The first request is the command, offset 0, size 4096 and flag 0, as in the image
            // transfer.
            string cmdString = Convert.ToString(command, 16) + FormatID(0) + FormatID(maxPacketSize) + FormatFlag(0);

            int i = 0;
            bool firstTime = true;
            this._operationCanceled = false;
            exModePacketSize = 0;

            while (true)
            {
                try
                {
                    var result = this._connection.SendCommandAndGetResult(cmdString, SensorPacketSize);
                    var record = ZkSensorRecord.Parse(result);

                    if (record.ScanStateZk == ScanStateZk.Success)
                    {
                        if (record.Size == 0)
                        {
                            return null;
                        }
                        else
                        {
                            if (progressBar != null)
                            {
                                progressBar.Value = 0;
                                progressBar.Minimum = 0;
                            }

                            var templateDataTemp = new byte[0];
                            int templateDataIndex = 0;
                            int index = 0;
                            // Four bytes beyond the announced Size leave room for the trailing
                            // checksum.
                            var templateData = new byte[record.Size + 4];

                            try
                            {

                                // Read without a length. If the count reply arrives together with
                                // the first packet, the frame-stripping test below removes its
                                // 13-byte frame before the payload is stored.
                                result = this._connection.GetResult(out var cmdResult);
                                record = ZkSensorRecord.Parse(result);

                                if (firstTime == true && progressBar != null)
                                {
                                    progressBar.Maximum = Convert.ToInt32(record.Param);
                                    firstTime = false;
                                }

                                // Param of the count reply is the number of packets. Unlike the
                                // image transfer, no first-packet size is taken.
                                int packetCount = Convert.ToInt32(record.Param);

                                var endFlag = "83";

                                uint chksum = 1;
                                uint f = 2;

                                while (true)
                                {
                                    // One reply is stored per pass, and the loop stops after
                                    // packetCount replies. The requests carry indexes 1 through
                                    // packetCount.
                                    if (index == packetCount) break;

                                    if (cmdResult.Length != 0)
                                    {
                                        int indexbase = 0;
                                        if (cmdResult[0] == 0x70 && cmdResult[12] == 0x0A)
                                            indexbase++;
                                        if (cmdResult[SensorPacketSize] == 0x70 && cmdResult[25] == 0x0A)
                                            indexbase++;

                                        Array.Resize<byte>(ref templateDataTemp, cmdResult.Length - (indexbase * SensorPacketSize));
                                        Array.Copy(cmdResult, indexbase * SensorPacketSize,
                                            templateDataTemp, 0, cmdResult.Length - (indexbase * SensorPacketSize));
                                    }

                                    if (endFlag == "82")
                                        throw new InvalidRecordException(string.Empty);

                                    // Each payload goes straight after the previous one. The four
                                    // spare bytes take a trailing checksum, and anything longer
                                    // than Size + 4 throws.
                                    Array.Copy(templateDataTemp, 0, templateData, templateDataIndex, templateDataTemp.Length);
                                    templateDataIndex += templateDataTemp.Length;
                                    templateDataTemp = new byte[0];

                                    if (progressBar != null)
                                        progressBar.Value = index;

                                    cmdString = Convert.ToString(command, 16) + this.FormatID(packetCount).Substring(0, 4) +
                                        this.FormatID(++index).Substring(0, 4) + this.FormatID(maxPacketSize) + endFlag;

                                    this._connection.SendCommand(cmdString);
                                    result = this._connection.GetResult(out cmdResult);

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
                                i++;
                                if (i >= retryCount)
                                    throw new InvalidDataInRecordException("");
                            }

                            // record here is the count reply, so its Size governs the trimmed
                            // length.
                            byte[] temp = new byte[record.Size];
                            Array.Copy(templateData, 0, temp, 0, temp.Length);
                            return temp;
                        }
                    }
                    else
                        throw new InvalidDataInRecordException("");

                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Failures before the packet loop flush the input and resend the first command
                    // until the limit is reached.
                    i++;
                    if (i >= retryCount)
                        throw new InvalidDataInRecordException("");
                    else
                        this._connection.ClearInputBuffer();
                }
            }
        }

        /// <summary>
        /// General packet transfer with a caller-built first command. A packet exactly the size of
        /// the buffer replaces the buffer contents instead of being appended, so a single-packet
        /// reply lands at offset 0.
        /// </summary>
        private byte[] SendCommandAndGetResultExtended(byte command, string commandString, int maxPacketSize, int flag, ProgressBar progressBar,
            bool CalculateDataSizeInExMode, out int exModePacketSize, int retryCount = 0)
        {
            // The caller's size is replaced by 4096, which is used for every packet after the
            // first.
            maxPacketSize = 4096;
            if (retryCount == 0) retryCount = RetryCount;

            // A copy of the caller's first command. It is restored after a general failure in the
            // packet loop, so the transfer restarts from the announcement.
            string firstCommandString = commandString;
            int i = 0;
            bool firstTime = true;
            this._operationCanceled = false;
            exModePacketSize = 0;

            while (true)
            {
                try
                {
                    // On the first pass this sends the caller-built request. After a general
                    // failure in the packet loop, it sends that request again.
                    var result = this._connection.SendCommandAndGetResult(commandString, SensorPacketSize);
                    var record = ZkSensorRecord.Parse(result);

                    if (record.ScanStateZk == ScanStateZk.Success)
                    {
                        if (record.Size == 0)
                        {
                            return null;
                        }
                        else
                        {
                            if (progressBar != null)
                            {
                                progressBar.Value = 0;
                                progressBar.Minimum = 0;
                            }

                            int templateDataIndex = 0;
                            int index = 0;
                            var templateDataTemp = new byte[0];
                            // The buffer is Size + 4 bytes, for example 104 for an announced Size
                            // of 100.
                            var templateData = new byte[record.Size + 4];

                            try
                            {
                                // The count reply is read without a length, so its bytes may also
                                // carry the first packet.
                                result = this._connection.GetResult(out var cmdResult);
                                record = ZkSensorRecord.Parse(result);

                                if (firstTime == true && progressBar != null)
                                {
                                    progressBar.Maximum = Convert.ToInt32(record.Param);
                                    firstTime = false;
                                }

                                // Param is the packet count. Size, kept next as packetSize, is
                                // sent only in the request for packet 0.
                                int packetCount = Convert.ToInt32(record.Param);
                                int packetSize = Convert.ToInt32(record.Size);

                                var endFlag = "83";

                                uint chksum = 1;
                                uint f = 2;

                                while (true)
                                {
                                    // One reply is stored per pass, and the loop ends after
                                    // packetCount passes.
                                    if (index == packetCount) break;

                                    if (cmdResult.Length != 0)
                                    {
                                        int indexbase = 0;
                                        if (cmdResult[0] == 0x70 && cmdResult[12] == 0x0A)
                                            indexbase++;
                                        // As in the other loops, byte 25 is read here. A reply
                                        // under 26 bytes therefore throws and counts as a failed
                                        // attempt.
                                        if (cmdResult[SensorPacketSize] == 0x70 && cmdResult[25] == 0x0A)
                                            indexbase++;

                                        Array.Resize<byte>(ref templateDataTemp, cmdResult.Length - (indexbase * SensorPacketSize));
                                        Array.Copy(cmdResult, indexbase * SensorPacketSize,
                                            templateDataTemp, 0, cmdResult.Length - (indexbase * SensorPacketSize));
                                    }

                                    if (endFlag == "82")
                                        throw new InvalidRecordException(string.Empty);

                                    // With Size 100 the buffer is 104 bytes, and a 104-byte
                                    // payload is written at offset 0 whatever was stored before.
                                    if (templateDataTemp.Length == templateData.Length)
                                    {
                                        Array.Copy(templateDataTemp, 0, templateData, 0, templateDataTemp.Length);
                                        templateDataIndex = templateDataTemp.Length;
                                    }
                                    else
                                    {
                                        Array.Copy(templateDataTemp, 0, templateData, templateDataIndex, templateDataTemp.Length);
                                        templateDataIndex += templateDataTemp.Length;
                                    }
                                    templateDataTemp = new byte[0];

                                    if (progressBar != null)
                                        progressBar.Value = index;

                                    // Packet 0 is requested with the announced size and later
                                    // packets with 4096. Index is advanced only after the request
                                    // string is built.
                                    if (index == 0)
                                        commandString = Convert.ToString(command, 16) + this.FormatID(packetCount).Substring(0, 4) +
                                            this.FormatID(index).Substring(0, 4) + this.FormatID(packetSize) + endFlag;
                                    else
                                        commandString = Convert.ToString(command, 16) + this.FormatID(packetCount).Substring(0, 4)
                                            + this.FormatID(index).Substring(0, 4) + this.FormatID(maxPacketSize) + endFlag;

                                    index++;

                                    this._connection.SendCommand(commandString);

                                    // The reply read here is stored on the next pass.
                                    result = this._connection.GetResult(out cmdResult);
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
                                i++;
                                if (i >= retryCount)
                                    throw new InvalidDataInRecordException("");
                                // The first request is restored and stale input is flushed. Then
                                // continue restarts the outer loop with a fresh announcement.
                                commandString = firstCommandString;
                                this._connection.ClearInputBuffer();
                                continue;
                            }

                            // The 4 extra bytes reserved for the checksum are dropped. Only the
                            // announced Size is returned.
                            byte[] temp = new byte[templateData.Length - 4];
                            // temp is Size bytes long, for example 100 bytes taken from a 104-byte
                            // buffer.
                            Array.Copy(templateData, 0, temp, 0, temp.Length);
                            return temp;
                        }
                    }
                    else
                        throw new InvalidDataInRecordException("");

                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    i++;
                    if (i >= retryCount)
                        throw new InvalidDataInRecordException("");
                    else
                        this._connection.ClearInputBuffer();
                }
            }
        }

        /// <summary>
        /// Template download. Each packet ends with 4 bytes that are dropped. For a full 4096-byte
        /// packet, the byte sum is compared against a little-endian 32-bit value.
        /// </summary>
        private byte[] SendCommandAndGetResultExtendedGetTemplate(byte command, int userId, int fingerIndex, int maxPacketSize, int flag,
            ProgressBar progressBar, bool CalculateDataSizeInExMode, out int ExModePacketSize, int retryCount = 0)
        {
            maxPacketSize = 4096;
            if (retryCount == 0) retryCount = RetryCount;

            // The user ID fills eight hex digits. Next come the low 16 bits of the finger index
            // and of 4096 ("0010"), then flag 0. For finger 1 the middle part is "0100" + "0010".
            string cmdString = Convert.ToString(command, 16) + FormatID(userId) +
                FormatID(fingerIndex).Substring(0, 4) + FormatID(maxPacketSize).Substring(0, 4) + FormatFlag(0);

            int i = 0;
            bool firstTime = true;
            this._operationCanceled = false;
            ExModePacketSize = 0;

            // Declared outside the retry loop. Each successful count reply replaces it with a new
            // buffer.
            var templateData = new byte[0];

            while (true)
            {
                try
                {
                    var result = this._connection.SendCommandAndGetResult(cmdString, SensorPacketSize);
                    var record = ZkSensorRecord.Parse(result);

                    if (record.ScanStateZk == ScanStateZk.Success)
                    {
                        if (record.Size == 0)
                        {
                            return null;
                        }
                        else
                        {
                            if (progressBar != null)
                            {
                                progressBar.Value = 0;
                                progressBar.Minimum = 0;
                            }

                            int templateDataIndex = 0;
                            int index = 0;
                            var templateDataTemp = new byte[0];

                            try
                            {
                                // The count reply gives Param as the packet count. Its Size is
                                // either the total length or, in the packed mode, the count and
                                // the packet size.
                                result = this._connection.GetResult(out var cmdResult);
                                record = ZkSensorRecord.Parse(result);

                                if (firstTime == true && progressBar != null)
                                {
                                    progressBar.Maximum = Convert.ToInt32(record.Param);
                                    firstTime = false;
                                }

                                if (CalculateDataSizeInExMode)
                                {
                                    ExModePacketSize = (int)record.Size & 0xFFFF;
                                    // Same packed count/size decoding as in the image transfer,
                                    // taken from the second reply.
                                    templateData = new byte[(record.Size >> 16) * ExModePacketSize];
                                }
                                else
                                    templateData = new byte[record.Size];

                                int packetCount = Convert.ToInt32(record.Param);

                                var endFlag = "83";

                                uint chksum = 1;
                                uint f = 2;

                                while (true)
                                {
                                    // Passes run for index 1 to packetCount. Each pass reads one
                                    // packet, stores it, then acknowledges that index.
                                    index++;
                                    if (index > packetCount) break;

                                    // No request is sent before the first packet is read. Each
                                    // later packet is read after the acknowledgement of the one
                                    // before it.
                                    result = this._connection.GetResult(out cmdResult);

                                    if (cmdResult.Length != 0)
                                    {
                                        // The 4 tail bytes are dropped, so a 4100-byte reply keeps
                                        // 4096. A reply of fewer than 4 bytes gives a negative
                                        // size and throws.
                                        Array.Resize<byte>(ref templateDataTemp, cmdResult.Length - 4);
                                        Array.Copy(cmdResult, 0, templateDataTemp, 0, cmdResult.Length - 4);

                                        // The byte sum is taken only for a full 4096-byte payload.
                                        // Shorter packets skip it.
                                        if (templateDataTemp.Length == maxPacketSize)
                                        {
                                            var chkdata = new byte[4];
                                            // chkdata is the last 4 bytes of the payload that was
                                            // kept, not the tail dropped above.
                                            Array.Copy(templateDataTemp, templateDataTemp.Length - 4, chkdata, 0, 4);

                                            if (chkdata.Length == 4)
                                            {
                                                // The four bytes are read as a little-endian uint.
                                                // For example, 10 27 00 00 gives 0x2710.
                                                chksum = (((uint)chkdata[0]) | ((uint)chkdata[1] << 8) | ((uint)chkdata[2] << 16) | ((uint)chkdata[3] << 24));
                                                f = 0;

                                                // f is the wrapping uint sum of all 4096 payload
                                                // bytes.
                                                for (int j = 0; j < maxPacketSize; j++)
                                                    f += templateDataTemp[j];
                                            }
                                        }
                                    }

                                    if (endFlag == "82")
                                        throw new InvalidRecordException(string.Empty);

                                    Array.Copy(templateDataTemp, 0, templateData, templateDataIndex, templateDataTemp.Length);
                                    templateDataIndex += templateDataTemp.Length;
                                    templateDataTemp = new byte[0];

                                    if (progressBar != null)
                                        progressBar.Value = index;

                                    // The acknowledgement names the packet just stored: the low 16
                                    // bits of the count, then of index, then 4096 and end flag
                                    // "83".
                                    cmdString = Convert.ToString(command, 16) + this.FormatID(packetCount).Substring(0, 4) +
                                        this.FormatID(index).Substring(0, 4) + this.FormatID(maxPacketSize) + endFlag;

                                    // The acknowledgement for each packet is read and discarded
                                    // before the next packet is awaited.
                                    this._connection.SendCommandAndGetResult(cmdString, SensorPacketSize);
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
                                i++;
                                if (i >= retryCount)
                                    throw new InvalidDataInRecordException("");
                            }

                            return templateData;
                        }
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
                    i++;
                    if (i >= retryCount)
                        throw new InvalidDataInRecordException("");
                    else
                        this._connection.ClearInputBuffer();
                }
            }
        }

        /// <summary>
        /// Reads each template in one fixed reply of 1677 bytes: a 13-byte header plus the
        /// 1664-byte TemplateSize. More than two parts are fetched by index with flag 1.
        /// </summary>
        private List<byte[]> SendCommandAndGetResultExtendedJustForTemplate(string command, int fingerIndex, int maxPacketSize, int flag,
            ProgressBar progressBar, bool CalculateDataSizeInExMode, out int ExModePacketSize)
        {
            // Each fixed-size reply adds one template to this list, first part first.
            List<byte[]> sensorTemplates = new List<byte[]>();

            // The request is the caller's command text, the literal "0008", the low 16 bits of the
            // finger index and the flag. For finger 2 the index part is "0200".
            string cmdString = command +
                "0008" + FormatID(fingerIndex).Substring(0, 4) + FormatFlag(flag);

            // Despite its name, this counts failed attempts. The limit it is checked against is
            // the connection's RetryCount.
            int retryCount = 0;
            bool firstTime = true;
            this._operationCanceled = false;
            ExModePacketSize = 0;


            while (true)
            {
                try
                {
                    // Each read asks for 13 + 1664 = 1677 bytes: one header and one template.
                    var result = this._connection.SendCommandAndGetResult(cmdString, SensorPacketSize + TemplateSize);
                    // The header parse supplies ScanStateZk, Size and the part count
                    // HelperForTwoPartFields used below.
                    var record = ZkSensorRecord.ParseJustForReadTemplate(result);

                    if (record.ScanStateZk == ScanStateZk.Success)
                    {
                        if (record.Size == 0)
                        {
                            // Size 0 returns null, not an empty list.
                            return null;
                        }
                        else
                        {
                            if (progressBar != null)
                            {
                                progressBar.Value = 0;
                                progressBar.Minimum = 0;
                            }

                            // ParseTemplate takes the template bytes from the same reply.
                            byte[] template = ZkSensorRecord.ParseTemplate(result);
                            sensorTemplates.Add(template);

                            // Parts beyond the first are fetched only when the count is above 2.
                            // With a count of 3, parts 1 and 2 are requested and the list ends
                            // with three templates. With a count of 2, only the first template is
                            // returned.
                            if (record.HelperForTwoPartFields > 2)
                            {
                                flag = 1;
                                for (int i = 1; i < record.HelperForTwoPartFields; i++)
                                {
                                    // FormatIndex gives "0" + the decimal index + "00", so part 1
                                    // is sent as "0100".
                                    cmdString = command +
                                        "0008" + FormatIndex(i) + FormatFlag(flag);

                                    // Follow-up replies are not status-checked. ParseTemplate is
                                    // applied to them directly.
                                    string returnStr = this._connection.SendCommandAndGetResult(cmdString, SensorPacketSize + TemplateSize);

                                    template = ZkSensorRecord.ParseTemplate(returnStr);
                                    sensorTemplates.Add(template);
                                }
                            }

                            return sensorTemplates;
                        }
                    }
                    else
                        throw new InvalidDataInRecordException("");

                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    retryCount++;
                    // Here the limit is the connection's own RetryCount, not the sensor default
                    // used elsewhere.
                    if (retryCount >= this._connection.RetryCount)
                        throw new InvalidDataInRecordException("");
                    else
                        this._connection.ClearInputBuffer();
                }
            }
        }

        /// <summary>
        /// Legacy list. The reply holds Param IDs of 4 little-endian bytes each, followed by a
        /// single 0x0A. Three IDs are read as 13 bytes.
        /// </summary>
        public List<int> GetUserIDs()
        {
            // Command 0x28, with all other fields zero, asks for the legacy ID list.
            string getUserIDCmd = "28000000000000000000";
            var result = _connection.SendCommandAndGetResult(getUserIDCmd, SensorPacketSize);
            var record = ZkSensorRecord.Parse(result);
            byte[] userIDData;
            // Param is the ID count. For 3 IDs the read asks for 3 * 4 + 1 = 13 bytes, the last of
            // them the 0x0A terminator.
            result = _connection.GetResult(out userIDData, (int)record.Param * 4 + 1);

            // The whole payload is shown in code page 1252 when the terminator is missing, to help
            // diagnose the bad frame.
            if (userIDData[userIDData.Length - 1] != 0x0A)
                throw new InvalidRecordException(Encoding.GetEncoding(1252).GetString(userIDData));

            // The terminator is removed, leaving Param * 4 bytes of IDs.
            Array.Resize<byte>(ref userIDData, userIDData.Length - 1);

            var IDs = new List<int>((int)record.Param);

            // The loop steps 4 bytes at a time. For 12 bytes it reads the groups at 0, 4 and 8.
            for (int i = 0; i < userIDData.Length - 1; i += 4)
            {
                // The helper is given the offset of the last byte in each group, and the hex text
                // it returns is parsed as an int.
                IDs.Add(int.Parse(ZkSensorRecord.ReverseBytesOrderAndConvertToHexString(userIDData, i + 3), NumberStyles.AllowHexSpecifier));
            }

            return IDs;
        }

        /// <summary>
        /// Each user entry is 8 bytes. Bytes 0 to 3 are the little-endian ID and byte 4 is the
        /// sub-ID. The rest are not read. A null transfer (Size 0) yields an empty list.
        /// </summary>
        private List<SensorUser> GetUserIDsEx(int maxPacketSize, ProgressBar progressBar)
        {
            int exModePacketSize;

            // The list request is 0x86 with offset 0, size 4096 and flag 0: "86" + "00000000" +
            // "00100000" + the flag.
            string cmdString = Convert.ToString(0x86, 16) + FormatID(0) + FormatID(4096) + FormatFlag(0);

            // A retry count of 1 makes this a single attempt. Any failure surfaces as
            // InvalidDataInRecordException.
            var data = this.SendCommandAndGetResultExtended(0x86, cmdString, maxPacketSize, 0,
                progressBar, false, out exModePacketSize, 1);

            if (data == null)
                return new List<SensorUser>();
            else
            {
                // Capacity is one entry per 8 bytes, for example 10 users in 80 bytes.
                var userIDs = new List<SensorUser>(data.Length / 8);

                // Entries are read at offsets 0, 8, 16 and so on. For 16 bytes they start at 0 and
                // 8.
                for (int i = 0; i < data.Length - 1; i += 8)
                {
                    var sensorUser = new SensorUser();
                    var userIDHex = ZkSensorRecord.ReverseBytesOrderAndConvertToHexString(data, i + 3);
                    // The hex text is parsed as a long, so values up to FFFFFFFF parse before the
                    // int conversion.
                    var longValue = long.Parse(userIDHex, NumberStyles.HexNumber);
                    // Convert.ToInt32 throws OverflowException if the 4 bytes exceed int.MaxValue.
                    sensorUser.UserId = Convert.ToInt32(longValue);

                    // The sub-ID is the raw byte at offset 4, a value from 0 to 255.
                    sensorUser.SubID = data[i + 4];

                    userIDs.Add(sensorUser);
                }

                return userIDs;
            }
        }

        private List<SensorUser> GetUserIDsEx(int maxPacketSize)
        {
            // This overload runs the transfer without progress updates.
            return this.GetUserIDsEx(maxPacketSize, null);
        }

        public List<SensorUser> GetUserIDsEx(ProgressBar progressBar)
        {
            // Public entry points pass ExCommandPacketSize, which is 512.
            return this.GetUserIDsEx(ExCommandPacketSize, progressBar);
        }

        public List<SensorUser> GetUserIDsEx()
        {
            return this.GetUserIDsEx(ExCommandPacketSize);
        }

        /// <summary>
        /// Legacy template read over the serial link. Chunks are accumulated until one ends in
        /// 0x0A, with up to 10 reads 50 ms apart. Templates keep coming until the status turns
        /// Success. Not_Found returns null.
        /// </summary>
        private List<byte[]> GetTemplates(int id, int fingerIndex)
        {
            var flag = FormatFlag(fingerIndex);
            // Legacy read request 0x24: the 8-digit ID, nine zeros and the finger index in
            // decimal. A single-digit index makes the command 20 characters long.
            var cmdString = "24" + FormatID(id) + "000000000" + fingerIndex.ToString();
            // The first 13-byte status decides whether any templates follow.
            var result = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);
            var record = ZkSensorRecord.Parse(result);

            // Any status other than Not_Found starts the read loop, not only Success.
            if (record.ScanStateZk != ScanStateZk.Not_Found)
            {
                var templates = new List<byte[]>();

                while (true)
                {
                    // Each template is gathered in its own buffer, which grows with every chunk.
                    var template = new byte[0];

                    // At most ten chunk reads are made per template, stopping early at the 0x0A
                    // terminator.
                    for (int i = 0; i < 10; i++)
                    {
                        _connection.GetResult(out var cmdResult);

                        if (cmdResult.Length != 0)
                        {
                            // The buffer grows by the chunk length, and the chunk is copied to its
                            // end. Chunks of 900 and 768 bytes give 1668 bytes.
                            Array.Resize<byte>(ref template, template.Length + cmdResult.Length);
                            Array.Copy(cmdResult, 0, template, template.Length - cmdResult.Length, cmdResult.Length);

                            if (template[template.Length - 1] == 0x0A)
                                break;
                        }

                        // The 50 ms pause follows every read that did not end the template,
                        // whether it was empty or not.
                        System.Threading.Thread.Sleep(50);
                    }

                    // After ten reads with no terminator, the partial data is reported as invalid.
                    if (template[template.Length - 1] != 0x0A)
                        throw new InvalidRecordException(Encoding.GetEncoding(1252).GetString(template));

                    // The terminator is dropped before the template is stored.
                    Array.Resize<byte>(ref template, template.Length - 1);

                    templates.Add(template);

                    // The status read before this template decides what follows. Success marks it
                    // as the last; otherwise a new 13-byte status is read and another template
                    // follows.
                    if (record.ScanStateZk == ScanStateZk.Success)
                        break;

                    result = _connection.GetResult(SensorPacketSize);
                    record = ZkSensorRecord.Parse(result);
                }


                return templates;
            }

            // Not_Found returns null, not an empty list.
            return null;
        }

        /// <summary>
        /// The flag argument is always overridden to 1. The result list holds exactly one entry,
        /// which is null when the module reports Size 0.
        /// </summary>
        private List<byte[]> GetTemplatesEx(int id, int fingerIndex, int maxPacketSize, int flag, ProgressBar progressBar)
        {
            flag = 1;

            int ExModePacketSize;
            List<byte[]> sensorTemplates = new List<byte[]>();

            // The request is GetTemplateEx, the 8-digit ID, "0010" for 4096, the low 16 bits of
            // the finger index and flag 1. Here the size comes before the finger index, the
            // reverse of the GetTemplate transfer.
            string cmdString = Convert.ToString((int)CommandType.GetTemplateEx, 16) + FormatID(id) +
                FormatID(4096).Substring(0, 4) + FormatID(fingerIndex).Substring(0, 4) + FormatFlag(flag);

            // The general transfer runs with the default retry count. It returns null when the
            // module announces Size 0.
            var template = this.SendCommandAndGetResultExtended((byte)CommandType.GetTemplateEx, cmdString, ExCommandPacketSize, 1,
                null, false, out ExModePacketSize);

            sensorTemplates.Add(template);

            return sensorTemplates;
        }

        private List<byte[]> GetTemplatesEx(int id, int maxPacketSize)
        {
            // These overloads fix the finger index at 0 and the flag at 1.
            return this.GetTemplatesEx(id, 0, maxPacketSize, 1, null);
        }

        private List<byte[]> GetTemplatesEx(int id, ProgressBar progressBar)
        {
            return this.GetTemplatesEx(id, 0, ExCommandPacketSize, 1, progressBar);
        }

        private List<byte[]> GetTemplatesEx(int id)
        {
            return this.GetTemplatesEx(id, ExCommandPacketSize);
        }

        private byte[] GetImage(ProgressBar progressBar)
        {
            return null;
        }

        public byte[] GetImage()
        {
            return this.GetImage(null);
        }

        private byte[] GetImageEx(int maxPacketSize, ProgressBar progressBar)
        {
            int ExModePacketSize;

            // Image fetch is tried once (retryCount 1). ScanImageEx passes 0, meaning the default
            // retry count.
            return this.SendCommandAndGetResultExtendedGetImage((byte)0x84, maxPacketSize, 0, progressBar, false, out ExModePacketSize, 1);
        }

        public override byte[] ScanImage(ProgressBar progressBar = null)
        {
            // ScanImage goes through the extended image reader with ExCommandPacketSize.
            return ScanImageEx(ExCommandPacketSize, progressBar);
        }

        public byte[] ScanImageEx(int maxPacketSize, ProgressBar progressBar)
        {
            int ExModePacketSize;

            // CommandType.ScanImage is sent as the command byte. A retry count of 0 picks the
            // sensor default.
            return this.SendCommandAndGetResultExtendedGetImage((byte)CommandType.ScanImage, maxPacketSize, 0, progressBar, false, out ExModePacketSize, 0);
        }

        private byte[] GetImageEx(int maxPacketSize)
        {
            return this.GetImageEx(maxPacketSize, null);
        }

        private byte[] GetImageEx(ProgressBar progressBar)
        {
            return this.GetImageEx(ExCommandPacketSize, progressBar);
        }

        public byte[] GetImageEx()
        {
            // The no-argument form uses ExCommandPacketSize and no progress bar.
            return this.GetImageEx(ExCommandPacketSize);
        }

        /// <summary>
        /// Turns each pair of hex digits into one byte, in string order. An odd trailing digit is
        /// ignored. "2c010000" gives { 0x2C, 0x01, 0x00, 0x00 }.
        /// </summary>
        private byte[] ConvertLittleEndianToDecimalByteArray(string value)
        {
            byte[] byteArray = new byte[value.Length / 2];
            int arrayIndex = 0;

            for (int i = 0; i < value.Length - 1; i += 2)
            {
                // Each pair is parsed as base 16, so a non-hex pair throws FormatException.
                byteArray[arrayIndex] = Convert.ToByte(value.Substring(i, 2), 16);
                arrayIndex++;
            }

            return byteArray;
        }

        /// <summary>
        /// Builds the raw image upload. It has a 28-byte header of seven little-endian 32-bit
        /// fields, then pixel data, and the last byte is always 0x0A. For a 256x288 binary image,
        /// size is 73728 pixels and the buffer is 73728 / 8 + 30 = 9246 bytes.
        /// </summary>
        private byte[] ConvertToImageData(Bitmap bitmap, ImageFormat imageFormat)
        {
            // pixelCount sets both the buffer size and the pixel-count header field. A 256x288
            // image has 73728 pixels.
            int pixelCount = bitmap.Width * bitmap.Height;
            byte[] imageData;
            switch (imageFormat)
            {
                case ImageFormat.Binary:
                    // Binary uses one bit per pixel plus 30 bytes. For 256x288 the data fills
                    // offsets 28 to 9243, offset 9244 stays 0 and offset 9245 holds the
                    // terminator.
                    imageData = new byte[pixelCount / 8 + 30];
                    break;
                case ImageFormat.Gray:
                    // Gray uses one byte per pixel, plus 28 header bytes and the terminator: 73757
                    // bytes for 256x288.
                    imageData = new byte[pixelCount + 29];
                    break;
                case ImageFormat.Gray4Bit:
                    // Gray4Bit packs two pixels per byte: 36864 + 29 = 36893 bytes for 256x288.
                    imageData = new byte[pixelCount / 2 + 29];
                    break;
                default:
                    // Any other format is sized like Gray. No pixel loop below writes data for it,
                    // so only the header and the terminator are set.
                    imageData = new byte[pixelCount + 29];
                    break;
            }
            byte[] fieldBytes = new byte[4];
            // Format's text must convert to at least four bytes, that is eight hex digits, or the
            // 4-byte copy below throws.
            string input = this.Format(bitmap.Width);
            fieldBytes = ConvertLittleEndianToDecimalByteArray(input);
            // Offset 0 holds the width and offset 4 the height. Offsets 8 and 12 are zero.
            Array.Copy(fieldBytes, 0, imageData, 0, 4);
            input = this.Format(bitmap.Height);
            fieldBytes = ConvertLittleEndianToDecimalByteArray(input);
            Array.Copy(fieldBytes, 0, imageData, 4, 4);
            input = this.Format(0);
            fieldBytes = ConvertLittleEndianToDecimalByteArray(input);
            Array.Copy(fieldBytes, 0, imageData, 8, 4);
            input = this.Format(0);
            fieldBytes = ConvertLittleEndianToDecimalByteArray(input);
            Array.Copy(fieldBytes, 0, imageData, 0xc, 4);
            // The format field carries the ImageFormat value minus 0x30, so a format whose value
            // is 0x31 is sent as 1.
            input = this.Format((int)imageFormat - 48);
            fieldBytes = ConvertLittleEndianToDecimalByteArray(input);
            // The format value goes at offset 16.
            Array.Copy(fieldBytes, 0, imageData, 0x10, 4);
            // This header field holds the pixel count (width * height), not the byte count of the
            // data.
            input = this.Format(pixelCount);
            fieldBytes = ConvertLittleEndianToDecimalByteArray(input);
            // Offset 20 holds the pixel count, 73728 for 256x288. Offset 24 is the last zero
            // field.
            Array.Copy(fieldBytes, 0, imageData, 20, 4);
            input = this.Format(0);
            fieldBytes = ConvertLittleEndianToDecimalByteArray(input);
            Array.Copy(fieldBytes, 0, imageData, 0x18, 4);

            // Pixel data starts right after the seven 4-byte fields, at offset 28.
            int index = 28;
            switch (imageFormat)
            {
                case ImageFormat.Binary:


                    // Rows are written top to bottom, and each row's bytes left to right.
                    for (int i = 0; i < bitmap.Height; i++)
                    {
                        // Eight pixels are packed per byte, leftmost pixel in the high bit, and
                        // black gives a set bit. Only exact Color.Black matches. Columns beyond
                        // the last full group of eight are not encoded.
                        for (int j = 0; j + 8 <= bitmap.Width; j += 8)
                        {
                            byte packed = 0;
                            for (int k = 0; k < 8; k++)
                            {
                                // The shift comes before each test, so after eight steps the first
                                // pixel sits in the top bit. Pixels black, white, black, then five
                                // white give 0xA0.
                                packed = (byte)(packed << 1);
                                if (bitmap.GetPixel(j + k, i) == System.Drawing.Color.Black)
                                {
                                    packed = (byte)(packed | 1);
                                }
                            }
                            imageData[index] = packed;
                            index++;
                        }
                    }
                    break;
                case ImageFormat.Gray:


                    for (int i = 0; i < bitmap.Height; i++)
                    {
                        // Gray writes width * height bytes in row order.
                        for (int j = 0; j < bitmap.Width; j++)
                        {
                            // Only the blue channel is taken as the gray level, so the input
                            // bitmap is expected to be grayscale.
                            imageData[index] = bitmap.GetPixel(j, i).B;
                            index++;
                        }
                    }
                    break;
                case ImageFormat.Gray4Bit:


                    for (int i = 0; i < bitmap.Height; i++)
                    {
                        // x is the left pixel of the current pair and steps by 2.
                        int x = 0;
                        // Two neighbouring pixels share one byte: the left pixel's top nibble goes
                        // high and the right pixel's top nibble goes low. For example, blue values
                        // 0xA7 and 0x3F give 0xA3.
                        for (int j = 0; j < bitmap.Width / 2; j++)
                        {
                            byte packed = (byte)(bitmap.GetPixel(x, i).B & 240);
                            packed = (byte)(packed | (byte)((bitmap.GetPixel(x + 1, i).B & 240) >> 4));
                            imageData[index] = packed;
                            // An odd width leaves its last column unencoded, because only Width /
                            // 2 pairs are read. Width 5 gives 2 bytes per row.
                            x += 2;
                            index++;
                        }
                    }
                    break;
            }
            // The terminator overwrites the final byte whatever the format wrote there.
            // EnrollByImage sends length - 1 so the terminator is not counted.
            imageData[imageData.Length - 1] = 0x0A;
            return imageData;
        }

        /// <summary>
        /// Builds a four-character index field for single-digit values, so 1 becomes "0100". The
        /// value is written in decimal, not hex.
        /// </summary>
        private string FormatIndex(int input)
        {
            var str = string.Empty;

            str = "0";
            str += input.ToString();
            str += "00";
            return str;
        }

        /// <summary>
        /// Builds the 8-hex-digit little-endian field used in command strings. For example, 300 is
        /// "12c", which becomes "2c01" and is then padded to "2c010000". Values above 0xFFFF are
        /// rejected, so only the low two bytes ever carry data.
        /// </summary>
        protected override string FormatID(int input)
        {
            var str = string.Empty;

            str = input.ToString();

            // Convert.ToString with base 16 gives lowercase digits with no leading zeros, so 5
            // becomes "5" and 4660 becomes "1234".
            var hex = Convert.ToString(input, 16);

            long val = int.Parse("FFFF", System.Globalization.NumberStyles.HexNumber);
            long intHex = int.Parse(hex, NumberStyles.HexNumber);

            // Negative input passes this check. -1 gives "ffffffff", which int.Parse reads as -1,
            // and its eight digits skip every branch and the padding, so it is returned as is.
            if (intHex > val)
                throw new ArgumentException("Template Id Is Greater Than FFFF");

            // Each branch puts the low byte first and the high byte second. A 3-digit value gets
            // its lone high nibble zero-padded, so "12c" becomes "2c" + "0" + "1".
            if (hex.Length == 1)
            {
                // One digit: 5 becomes "0500", low byte 05 then high byte 00.
                hex = "0" + hex + "00";
            }
            else if (hex.Length == 2)
            {
                // Two digits: 0x2c becomes "2c00".
                hex += "00";
            }
            else if (hex.Length == 3)
            {
                string temp = hex;
                hex = temp.Substring(1, 2) + "0" + temp.Substring(0, 1);
            }
            else if (hex.Length == 4)
            {
                string temp = hex;
                // Four digits: "1234" becomes "3412".
                hex = temp.Substring(2, 2) + temp.Substring(0, 2);
            }

            // Right-padding with zeros fills the upper two bytes. A caller taking Substring(0, 4)
            // therefore gets exactly the 16-bit little-endian part.
            if (hex.Length < 8)
            {
                // Padding brings every value up to 0xFFFF to eight digits, so "3412" becomes
                // "34120000".
                for (int i = hex.Length, index = 0; index < 8 - i; index++)
                {
                    hex += "0";
                }
            }

            str = MakeLittleEndian(hex);

            return hex;
        }

        /// <summary>
        /// Same byte swap as FormatID but with no 0xFFFF limit. A hex string of five or more digits
        /// passes through unswapped and unpadded.
        /// </summary>
        protected string FormatIdWithoutCheckLength(int input)
        {
            var str = string.Empty;

            str = input.ToString();

            var hex = Convert.ToString(input, 16);

            long intHex = int.Parse(hex, NumberStyles.HexNumber);

            // The same branches as in FormatID apply, so 300 still gives "2c010000".
            if (hex.Length == 1)
            {
                hex = "0" + hex + "00";
            }
            else if (hex.Length == 2)
            {
                hex += "00";
            }
            else if (hex.Length == 3)
            {
                string temp = hex;
                hex = temp.Substring(1, 2) + "0" + temp.Substring(0, 1);
            }
            else if (hex.Length == 4)
            {
                string temp = hex;
                hex = temp.Substring(2, 2) + temp.Substring(0, 2);
            }

            if (hex.Length < 8)
            {
                for (int i = hex.Length, index = 0; index < 8 - i; index++)
                {
                    hex += "0";
                }
            }

            str = MakeLittleEndian(hex);

            return hex;
        }

        /// <summary>
        /// Layout is year - 2000, month and day (2 digits each), "00", hour, minute and second (2
        /// digits each), then "00".
        /// </summary>
        private string FormatDateTime(DateTime dateTime)
        {
            // The year is written as two digits after subtracting 2000. Years outside 2000 to 2099
            // give a different length.
            var year = (dateTime.Year - 2000).ToString("00");

            var month = dateTime.Month.ToString();


            var day = dateTime.Day.ToString();

            var hour = dateTime.Hour.ToString();

            var minute = dateTime.Minute.ToString();

            var second = dateTime.Second.ToString();

            // The result is 16 digits. A time of 9:05:07 contributes "090507" after the "00"
            // separator.
            return year + month.PadLeft(2, '0') + day.PadLeft(2, '0') + "00" + hour.PadLeft(2, '0') + minute.PadLeft(2, '0') + second.PadLeft(2, '0') + "00";
        }


        /// <summary>
        /// A written parameter is only committed with SaveSystemParameters when the write itself
        /// succeeded.
        /// </summary>
        private bool SaveParameter(int id, int value)
        {
            // The status returned by SaveSystemParameters is not checked, so true only means the
            // write was accepted.
            if (this.WriteParameter(id, value) == ScanStateZk.Success)
            {
                SaveSystemParameters();
                return true;
            }

            return false;
        }

        private ScanStateZk WriteParameter(int id, int value)
        {
            // The value goes in the middle field and the parameter number in the flag field, for
            // example 113 for the baud rate.
            var cmdString = Convert.ToString((int)CommandType.SetModuleParameter, 16) + "00000000" + this.Format(value) + FormatFlag(id);

            // One 13-byte reply is read, and its status is returned unchanged for the caller to
            // judge.
            var result = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);
            var record = ZkSensorRecord.Parse(result);

            return record.ScanStateZk;
        }

        /// <summary>
        /// Code 19 (0x13) reads parameter id. The value returns in the Size field of the 13-byte
        /// reply.
        /// </summary>
        protected override int ReadParameter(int id)
        {
            int commandCode = (int)CommandType.GetModuleParameter;

            // The command is the code, two zero fields and the parameter number as the flag, for
            // example 115 for the enrolled template count.
            var cmdString = Convert.ToString(commandCode, 16) + FormatID(0) + FormatID(0) + FormatFlag(id);

            var result = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);

            var record = ZkSensorRecord.Parse(result);

            // Size is cast straight to int. Callers give it meaning, for example as a SensorType
            // or an ImageFormat.
            return (int)record.Size;
        }

        /// <summary>
        /// With checkResult set, success is judged by Scan_Success, not Success. Without it, no
        /// reply is read at all.
        /// </summary>
        private bool ResetModule(bool checkResult)
        {
            string cmdString = "D000000000000000000000";

            if (checkResult)
            {
                string result = this._connection.SendCommandAndGetResult(cmdString, SensorPacketSize);
                return (ZkSensorRecord.Parse(result).ScanStateZk == ScanStateZk.Scan_Success);
            }

            // No reply is awaited here. SetBaudRate relies on this because it switches the port
            // rate right after the reset.
            this._connection.SendCommand(cmdString);
            return true;
        }

        /// <summary>
        /// Polls IsBusy until one call succeeds or ReadTimeout ms pass, repeating that window up to
        /// RetryCount times. Returns false if every window times out.
        /// </summary>
        private bool WaitForSensorToBeReady()
        {
            bool res = false;
            // The outer loop gives RetryCount windows of ReadTimeout ms each. With a RetryCount of
            // 3 and 1000 ms, the wait lasts about 3 s at most.
            for (int j = 0; j < this._connection.RetryCount; j++)
            {
                int start = Environment.TickCount;
                while (true)
                {
                    try
                    {
                        // Only whether IsBusy throws matters, so a busy answer still ends the wait
                        // as ready.
                        this.IsBusy();
                        res = true;
                        break;
                    }
                    catch (Exception ex)
                    {
                    }

                    bool timedOut = false;
                    int ticks = Environment.TickCount;
                    // Environment.TickCount wraps to a negative value after int.MaxValue ms. The
                    // second branch measures elapsed time across that wrap so the loop does not
                    // stop early or wait forever.
                    if (ticks > start)
                    {
                        timedOut = (ticks - start) >= this._connection.ReadTimeout;
                    }
                    else if (ticks < start)
                    {
                        timedOut = (((int.MaxValue - start) + ticks) >= this._connection.ReadTimeout);
                    }


                    if (timedOut)
                    {
                        break;
                    }
                    System.Threading.Thread.Sleep(50);
                }
                if (res)
                {
                    break;
                }
            }
            return res;
        }

        /// <summary>
        /// Milliseconds to wait for a finger. It is the user timeout in seconds plus the normal
        /// read timeout. With the defaults that is 30 * 1000 + 1000 = 31000 ms.
        /// </summary>
        private int GetUserInputTimeout()
        {
            return (this._userInputTimeout * 1000) + this._connection.ReadTimeout;
        }

        #endregion

        #region Public Methods

        private void LoadSensorType()
        {
            // Parameter 104 is cast directly to SensorType.
            this.SensorType = (SensorType)ReadParameter(104);

        }

        /// <summary>
        /// Builds a name from characters in the raw reply: byte 9 selects the series, byte 6 the
        /// model and bytes 8 and 7 the firmware. An unmatched character adds nothing.
        /// </summary>
        private void LoadVersion()
        {
            // Code 0x13 reads parameter 110. The characters of the raw reply then describe the
            // model.
            var cmdString = "130000000000000000" + FormatFlag(110);

            var result = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);

            var record = ZkSensorRecord.Parse(result);

            if (record.ScanStateZk == ScanStateZk.Success)
            {
                string version = "SFM";

                // For example, byte 9 'A', byte 6 'C', byte 8 '1' and byte 7 '2' give "SFM3020
                // V1.2".
                if (result[9] == 'A')
                    version = version + "30";
                else if (result[9] == 'B')
                    version = version + "35";

                if (result[6] == 'A')
                    version = version + "00";
                else if (result[6] == 'B')
                    version = version + "10";
                else if (result[6] == 'C')
                    version = version + "20";
                else if (result[6] == 'D')
                    version = version + "30";
                else if (result[6] == 'E')
                    version = version + "40";
                else if (result[6] == 'F')
                    version = version + "50";

                // Both characters are copied as text, so the firmware reads as one character, a
                // dot and one character.
                _firmwareVer = result[8] + "." + result[7];
                version = version + " V" + _firmwareVer;

                this.SensorVersion = version;
            }
            else
                this.SensorVersion = string.Empty;
        }

        public override SensorRecord CancelCommand()
        {
            var commandCode = (int)CommandType.CancelCommand;

            // The cancel code is sent with two zero fields and flag 0.
            var cmdString = Convert.ToString(commandCode, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);

            var result = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);

            // The reply is parsed by the base SensorRecord parser, not by ZkSensorRecord as
            // elsewhere in this class.
            return SensorRecord.Parse(result);
        }

        public override bool IsBusy()
        {
            byte commandCode = (byte)CommandType.IsBusy;

            // The flag is the literal "00" rather than a FormatFlag call.
            var cmdString = Convert.ToString(commandCode, 16) + FormatID(0) + FormatID(0) + "00";

            var result = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);
            var record = ZkSensorRecord.Parse(result);

            if (record.ScanStateZk != ScanStateZk.Success)
            {
                result = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);
                record = ZkSensorRecord.Parse(result);
            }
            // The module reports busy by returning the character '4' (52) in Param. A non-success
            // reply is queried once more before deciding.
            return record.Param == 52;//'4'
        }

        /// <summary>
        /// The enroll mode is read from the module and cached. SetEnrollMode clears the cache so
        /// the next enrolment reads it again.
        /// </summary>
        public override SensorRecord EnrollByScan(int id, EnrollOptions enrollOption)
        {
            var enrollOptions = enrollOption.ToEnrollOptionsZk();

            // The mode is read only once per cache reset, so later enrolments skip the parameter
            // read.
            if (_enrollMode == SensorEnrollModeZk.UnKnown)
                _enrollMode = GetRegistrationMode();

            string enrollFlag;
            switch (enrollOptions)
            {
                case EnrollOptionsZk.Add_New:
                    enrollFlag = "71";
                    break;
                case EnrollOptionsZk.Auto_ID:
                    enrollFlag = "79";
                    break;
                case EnrollOptionsZk.CHECK_FINGER:
                    enrollFlag = "84";
                    break;
                case EnrollOptionsZk.Check_ID:
                    enrollFlag = "70";
                    break;
                case EnrollOptionsZk.CHECK_FINGER_AUTO_ID:
                    enrollFlag = "85";
                    break;
                case EnrollOptionsZk.ADD_DURESS:
                    enrollFlag = "92";
                    break;
                // Continue ("74") is handled here. The image and template enrol methods have no
                // case for it and send "00".
                case EnrollOptionsZk.Continue:
                    enrollFlag = "74";
                    break;
                default:
                    enrollFlag = "00";
                    break;
            }


            int commandCode = (int)CommandType.EnrollByScan;

            // FormatID throws for IDs above 0xFFFF, before anything is sent.
            var userId = FormatID(id);

            // The command is the code, the ID, an empty size field and the enroll flag. For
            // Add_New the flag is "71".
            var cmdString = Convert.ToString(commandCode, 16) + userId + "00000000" + enrollFlag;

            // The prompt goes out before the command, so the user is asked to scan while the long
            // read is pending.
            SendNotification(SensorNotification.PunchSensor);

            ZkSensorRecord record;

            // The first scan waits with the user-input timeout. On cancellation the cancel
            // handshake runs there before the exception is rethrown.
            var result = SendCommandAndGetResultWithUserInputTimeout(cmdString, SensorPacketSize);
            record = ZkSensorRecord.Parse(result);

            // Both Success and Scan_Success count as a good first scan. Anything else is returned
            // without further scans.
            if (record.ScanStateZk == ScanStateZk.Success
                    || record.ScanStateZk == ScanStateZk.Scan_Success)
            {
                // In this mode the module returns the remaining scans on its own, so two more
                // replies are read, the second only after the first succeeds.
                if (_enrollMode == SensorEnrollModeZk.ThreeTimes_I)
                {
                    // These reads run after the user-input timeout has been restored, so they use
                    // the normal ReadTimeout.
                    var resultData1 = _connection.GetResult(out var resultData);
                    record = ZkSensorRecord.Parse(resultData1);

                    if (record.ScanStateZk == ScanStateZk.Success
                        || record.ScanStateZk == ScanStateZk.Scan_Success)
                        record = ZkSensorRecord.Parse(_connection.GetResult(out resultData));
                }
                else if (_enrollMode == SensorEnrollModeZk.ThreeTimes_II)
                {

                    // In this mode each further scan is requested again with flag "74" (Continue),
                    // with a 1 s pause for the finger to be lifted.
                    SendNotification(SensorNotification.GetYourHandAndPunchAgain);

                    // The Continue request reuses the same ID, and flag "74" replaces the original
                    // enroll flag.
                    cmdString = Convert.ToString(commandCode, 16) + userId + "0000000074";

                    // Second scan. A failed reply here is returned as the final result.
                    result = SendCommandAndGetResultWithUserInputTimeout(cmdString, SensorPacketSize);
                    record = ZkSensorRecord.Parse(result);

                    if (record.ScanStateZk == ScanStateZk.Success
                        || record.ScanStateZk == ScanStateZk.Scan_Success)
                    {
                        SendNotification(SensorNotification.GetYourHandFromSensor);
                        System.Threading.Thread.Sleep(1000);

                        SendNotification(SensorNotification.PunchSensor);
                        // Third scan, using the same Continue command.
                        result = SendCommandAndGetResultWithUserInputTimeout(cmdString, SensorPacketSize);
                        record = ZkSensorRecord.Parse(result);
                    }

                }
            }

            // The last record read decides the outcome, whichever mode ran.
            var res = record.ConvertToSensorRecord();

            // The lift-finger prompt is sent on every normal return, success or failure, but not
            // when an exception escapes.
            SendNotification(SensorNotification.GetYourHandFromSensor);

            return res;
        }



        public override SensorRecord EnrollByImage(int id, EnrollOptions enrollOption, Bitmap bitmap, ImageFormat imageFormat)
        {
            // The bitmap is encoded with its header and trailing 0x0A before it is sent.
            byte[] imageData = this.ConvertToImageData(bitmap, imageFormat);
            return this.EnrollByImage(id, enrollOption, imageData);
        }

        public override SensorRecord EnrollByImage(int id, EnrollOptions enrollOption, byte[] imageData)
        {
            var enrollOptions = enrollOption.ToEnrollOptionsZk();

            string enrollFlag = string.Empty;

            switch (enrollOptions)
            {
                case EnrollOptionsZk.Add_New:
                    enrollFlag = "71";
                    break;
                case EnrollOptionsZk.Auto_ID:
                    enrollFlag = "79";
                    break;
                case EnrollOptionsZk.CHECK_FINGER:
                    enrollFlag = "84";
                    break;
                case EnrollOptionsZk.Check_ID:
                    enrollFlag = "70";
                    break;
                case EnrollOptionsZk.CHECK_FINGER_AUTO_ID:
                    enrollFlag = "85";
                    break;
                case EnrollOptionsZk.ADD_DURESS:
                    enrollFlag = "92";
                    break;
                default:
                    enrollFlag = "00";
                    break;
            }


            string userId = FormatID(id);

            // The length field excludes the trailing 0x0A that ConvertToImageData appends.
            string cmdString = "80" + userId + Format(imageData.Length - 1) + enrollFlag;

            this._connection.SendCommand(cmdString);
            // The image bytes follow the header as a separate send, terminator included. Raw data
            // passed in directly must already end with its own terminator byte, because the length
            // sent is one less than the array length.
            this._connection.SendData(imageData);

            int readTimeout = this._connection.ReadTimeout;
            // The enroll waits as long as a user scan may take, and the normal timeout is restored
            // whether the read succeeds or throws.
            this._connection.ReadTimeout = this.GetUserInputTimeout();

            byte[] result;

            try
            {
                // Only one 13-byte reply is read, under the raised timeout.
                var resultStr = this._connection.GetResult(out result, SensorPacketSize);

                this._connection.ReadTimeout = readTimeout;
            }
            catch
            {
                this._connection.ReadTimeout = readTimeout;
                throw;
            }

            var record = ZkSensorRecord.Parse(result);

            return record.ConvertToSensorRecord();
        }

        public override SensorRecord Identify()
        {
            int commandCode = (int)CommandType.Match1ToN;

            // No ID is sent: the command is the code followed by zero fields and flag 0.
            var cmdString = Convert.ToString(commandCode, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);

            SendNotification(SensorNotification.PunchSensor);

            // The finger wait uses the user-input timeout and its cancel handshake.
            var result = SendCommandAndGetResultWithUserInputTimeout(cmdString, SensorPacketSize);

            var record = ZkSensorRecord.Parse(result);
            return record.ConvertToSensorRecord();
        }

        public override SensorRecord Verify(int id)
        {
            string userId = this.FormatID(id);

            // Command 0x18 takes the ID, then ten zeros for size and flag. IDs above 0xFFFF throw
            // before sending.
            var cmdString = "18" + userId + "0000000000";

            SendNotification(SensorNotification.PunchSensor);

            var result = SendCommandAndGetResultWithUserInputTimeout(cmdString, SensorPacketSize);

            return ZkSensorRecord.Parse(result).ConvertToSensorRecord();
        }

        public override SensorRecord DeleteByScan()
        {
            // Command 0x2E is read with the normal ReadTimeout, not the longer user-input wait
            // used by Identify and Verify.
            var cmdString = "2E000000000000000000";
            var result = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);

            var record = ZkSensorRecord.Parse(result);

            return record.ConvertToSensorRecord();
        }

        public override SensorRecord DeleteByID(int id)
        {
            var userId = FormatID(id);

            // Command 0xF3 takes the ID followed by ten zeros.
            var cmdString = "F3" + userId + "0000000000";
            var result = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);

            var record = ZkSensorRecord.Parse(result);

            return record.ConvertToSensorRecord();
        }

        public override SensorRecord DeleteTemplate(int id, int index)
        {
            const string cmdZkTrail = "77";
            const int deleteTempCmd = (int)CommandType.DelTemplate;

            // The index is formatted as a full 8-digit field, not cut to 4 digits as in the
            // transfers, so index 2 gives "02000000". The trailing "77" fills the flag position.
            var cmdString = Convert.ToString(deleteTempCmd, 16) +
                this.FormatID(id) + this.FormatID(index) + cmdZkTrail;

            var result = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);

            return ZkSensorRecord.Parse(result).ConvertToSensorRecord();
        }

        /// <summary>
        /// The template is first matched to find its slot. The slot index comes back in Size and is
        /// then deleted. A failed match is returned unchanged.
        /// </summary>
        public override SensorRecord DeleteTemplate(int id, byte[] template)
        {
            var verifyResult = this.VerifybyTemplate(id, template);
            if (verifyResult.ScanState.ToScanStateZk() == ScanStateZk.Success)
            {
                verifyResult = this.DeleteTemplate(id, verifyResult.Size);
                return verifyResult;
            }

            return verifyResult;
        }

        public override SensorRecord DeleteAllTemplates()
        {
            const int commandCode = (int)CommandType.DelAllTemplates;
            // Only the command code differs between this, DeleteAllUsers and DeleteDb. All three
            // send zero fields and flag 0.
            var cmdString = Convert.ToString(commandCode, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            var result = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);
            return ZkSensorRecord.Parse(result).ConvertToSensorRecord();
        }

        public override SensorRecord DeleteAllUsers()
        {
            const int commandCode = (int)CommandType.DeleteAllUsers;
            var cmdString = Convert.ToString(commandCode, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            var result = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);
            return ZkSensorRecord.Parse(result).ConvertToSensorRecord();
        }

        public ZkSensorRecord DeleteDb()
        {
            const int commandCode = (int)CommandType.DeleteTemplateDB;
            var cmdString = Convert.ToString(commandCode, 16) + this.FormatID(0) + this.FormatID(0) + this.FormatFlag(0);
            var result = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);
            // Returns the raw ZkSensorRecord instead of a converted SensorRecord.
            return ZkSensorRecord.Parse(result);
        }

        public override List<SensorUser> GetUserIDList(ProgressBar progressBar)
        {
            throw new NotSupportedException();
        }

        public override List<SensorUser> GetUserIDList()
        {
            // Uses the extended 0x86 list with ExCommandPacketSize and no progress bar.
            return GetUserIDsEx();
        }

        public override bool GetUserIdListAsync(out List<SensorUser> users)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Over a serial link the legacy read is tried first. One failure switches this instance to
        /// extended mode for good. Other connections always use the extended read.
        /// </summary>
        public override List<byte[]> GetUserTemplates(int id, ProgressBar progressBar)
        {
            if (this._connection is SerialConnection && !_useExtendedMode)
            {
                try
                {
                    // The legacy read uses finger index 0.
                    return GetTemplates(id, 0);
                }
                catch
                {
                    // Any exception, not only a protocol error, sets the switch. This call then
                    // falls through to the extended read.
                    _useExtendedMode = true;
                }
            }

            // The extended read returns a one-entry list. The legacy read can return several
            // templates or null.
            return GetTemplatesEx(id, progressBar);
        }

        public override List<byte[]> GetUserTemplates(int id)
        {
            return GetUserTemplates(id, null);
        }

        public override int GetEnrolledFingerprintTemplatesCount()
        {
            // Parameter 115 holds the enrolled template count. IsEmpty treats 0 as an empty store.
            return ReadParameter(115);
        }

        public override int GetAvailableFingerprintTemplatesCount()
        {
            // Parameter 116 holds the available template count.
            return ReadParameter(116);
        }

        public override int GetUserTemplatesCount(int id)
        {
            var userId = FormatID(id);
            // Command 0xF2 takes the ID followed by ten zeros.
            var cmdString = "F2" + userId + "0000000000";

            // An empty first reply is retried once before parsing.
            var result = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);
            // An empty string from the first exchange triggers one resend of the same command.
            if (string.IsNullOrEmpty(result))
                result = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);

            ZkSensorRecord.Parse(result);

            // The user entry comes in a second read after the status frame, and the count is taken
            // from it.
            _connection.GetResult(out var userData);

            var users = SensorUserZk.GetUsers(userData);
            if (users != null && users.Count > 0)
                return users[0].TemplateCount;
            // -1 means the data held no user entry.
            return -1;
        }

        /// <summary>
        /// Array.Resize gives this method its own larger copy, so the caller's array keeps its
        /// length. The sent length excludes the appended 0x0A.
        /// </summary>
        public override int GetFingerPrintIndex(int userId, byte[] template)
        {
            var user = FormatID(userId);
            Array.Resize<byte>(ref template, template.Length + 1);
            template[template.Length - 1] = 0x0A;

            // This is the same 0x20 command that VerifybyTemplate sends. Only the reply field
            // taken differs.
            var cmdString = "20" + user + Format(template.Length - 1) + "00";

            this._connection.SendCommand(cmdString);
            this._connection.SendData(template);
            var result = this._connection.GetResult(SensorPacketSize);
            // An empty first reply is read once more.
            if (string.IsNullOrEmpty(result))
                result = _connection.GetResult(SensorPacketSize);

            var record = ZkSensorRecord.Parse(result);

            // The matched finger index comes back in the first half of the Size field.
            return (int)record.SizeFirstHalf;
        }

        public override SensorRecord EnrollByTemplate(int id, byte[] template, EnrollOptions enrollOption)
        {
            var enrollOptions = enrollOption.ToEnrollOptionsZk();
            string enrollFlag = string.Empty;
            switch (enrollOptions)
            {
                case EnrollOptionsZk.Add_New:
                    enrollFlag = "71";
                    break;
                case EnrollOptionsZk.Auto_ID:
                    enrollFlag = "79";
                    break;
                case EnrollOptionsZk.CHECK_FINGER:
                    enrollFlag = "84";
                    break;
                case EnrollOptionsZk.Check_ID:
                    enrollFlag = "70";
                    break;
                case EnrollOptionsZk.CHECK_FINGER_AUTO_ID:
                    enrollFlag = "85";
                    break;
                case EnrollOptionsZk.ADD_DURESS:
                    enrollFlag = "92";
                    break;
                default:
                    enrollFlag = "00";
                    break;
            }



            // data starts as the caller's array, but the resize below creates a new one, so the
            // caller's template keeps its length.
            var data = template;
            var userId = FormatID(id);

            // The length is taken before the terminator byte is appended, so it excludes the 0x0A.
            var templateSize = Format(data.Length);

            // Command 0x17, then the ID, the template length and the flag. A 1664-byte template is
            // announced as 1664, one less than the 1665 bytes sent.
            var cmdString = "17" + userId + templateSize + enrollFlag;

            Array.Resize<byte>(ref data, data.Length + 1);
            data[data.Length - 1] = 0x0A;

            this._connection.SendCommand(cmdString);
            this._connection.SendData(data);

            byte[] result;
            // The reply is read without a fixed length, and read once more if nothing came back.
            var resultStr = _connection.GetResult(out result);
            // An empty first reply is read once more before parsing.
            if (result == null || result.Length == 0)
                resultStr = _connection.GetResult(out result);

            var record = ZkSensorRecord.Parse(result);

            return record.ConvertToSensorRecord();
        }

        public override SensorRecord EnrollByTemplateEx(int id, byte[] template, EnrollOptions enrollOption)
        {
            var enrollOptions = enrollOption.ToEnrollOptionsZk();

            string enrollFlag;

            switch (enrollOptions)
            {
                case EnrollOptionsZk.Add_New:
                    enrollFlag = "71";
                    break;
                case EnrollOptionsZk.Auto_ID:
                    enrollFlag = "79";
                    break;
                case EnrollOptionsZk.CHECK_FINGER:
                    enrollFlag = "84";
                    break;
                case EnrollOptionsZk.Check_ID:
                    enrollFlag = "70";
                    break;
                case EnrollOptionsZk.CHECK_FINGER_AUTO_ID:
                    enrollFlag = "85";
                    break;
                case EnrollOptionsZk.ADD_DURESS:
                    enrollFlag = "92";
                    break;
                default:
                    enrollFlag = "00";
                    break;
            }

            var data = template;

            // 135 is 0x87.
            const int commandCode = 135;

            // The header announces the length including the 4-byte checksum. The data packet
            // header then gives data.Length - 4, the template alone.
            data = this.CalculateCheckSumAndAttachToArray(data);

            // The first header announces the template plus its checksum. For a 1664-byte template
            // that is 1668, or 0x684, which FormatID turns into "84060000".
            var cmdString = Convert.ToString(commandCode, 16) + this.FormatID(id) + this.FormatID(data.Length) + enrollFlag;

            // The module must accept this header before any data goes out.
            var result = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);

            var scanState = ZkSensorRecord.Parse(result).ScanStateZk;

            if (scanState == ScanStateZk.Success || scanState == ScanStateZk.Scan_Success)
            {
                // The second header has index fields "0000" and "0100", then the template length
                // without the checksum. For 1664 (0x680) that field is "80060000".
                cmdString = Convert.ToString(commandCode, 16) + FormatID(0).Substring(0, 4) + FormatID(1).Substring(0, 4)
                    + FormatID(data.Length - 4) + "00";

                this._connection.SendCommand(cmdString);
                // The data sent includes the 4 checksum bytes.
                this._connection.SendData(data);

                // Two replies follow the data. The first is discarded and the second carries the
                // enroll status. Returns null if the header is refused.
                result = this._connection.GetResult(out var cmdResult);
                result = this._connection.GetResult(out cmdResult);
                var record = ZkSensorRecord.Parse(result);

                return record.ConvertToSensorRecord();
            }

            return null;
        }

        /// <summary>
        /// Appends the byte sum as a little-endian uint, wrapping past uint.MaxValue. For example,
        /// bytes { 1, 2, 3 } sum to 6 and gain 06 00 00 00.
        /// </summary>
        private byte[] CalculateCheckSumAndAttachToArray(byte[] inputArray)
        {
            var checksum = (uint)0;

            for (var i = 0; i < inputArray.Length; i++)
                checksum += inputArray[i];

            // BitConverter follows the machine's byte order, which is little-endian on common
            // platforms.
            var checksumBytes = BitConverter.GetBytes(checksum);

            // Resizing creates a new array, so the caller's array is not extended.
            Array.Resize<byte>(ref inputArray, inputArray.Length + 4);
            Array.Copy(checksumBytes, 0, inputArray, inputArray.Length - 4, 4);

            return inputArray;
        }

        public override byte[] GetFingerPrintImage(ProgressBar progressBar)
        {
            var succeed = false;
            byte[] result = null;
            if (!succeed)
            {
                // GetImageEx is called once. Its null result, given when the module announces no
                // data, is passed straight back.
                result = this.GetImageEx(progressBar);
                succeed = true;
            }
            if (succeed && (result != null))
                return result;
            return null;
        }

        public override byte[] GetFingerPrintImage()
        {
            return this.GetFingerPrintImage(null);
        }

        public override ImageFormat GetImageFormat()
        {
            // Parameter 108 is cast straight to ImageFormat.
            return (ImageFormat)ReadParameter(108);
        }

        public override bool SetImageFormat(ImageFormat format)
        {
            // Unlike SaveParameter, the write is not followed by SaveSystemParameters.
            return WriteParameter(108, (int)format) == ScanStateZk.Success;
        }

        /// <summary>
        /// Requested rates are rounded down to the nearest supported rate. Anything under 19200
        /// falls to 9600. Flags 49 to 53 map to 9600 through 115200, the same table GetBaudRate
        /// reads back.
        /// </summary>
        public override bool SetBaudRate(int baudRate)
        {
            byte commandFlag = (int)BaudRateParameter.Baud9600;

            // For example, 50000 is below 57600 but at least 38400, so it becomes 38400 with the
            // matching flag.
            if (baudRate >= (int)BaudRate.Baud115200)
            {
                baudRate = (int)BaudRate.Baud115200;
                commandFlag = (int)BaudRateParameter.Baud115200;
            }
            else if (baudRate >= (int)BaudRate.Baud57600)
            {
                baudRate = (int)BaudRate.Baud57600;
                commandFlag = (int)BaudRateParameter.Baud57600;
            }
            else if (baudRate >= (int)BaudRate.Baud38400)
            {
                baudRate = (int)BaudRate.Baud38400;
                commandFlag = (int)BaudRateParameter.Baud38400;
            }
            else if (baudRate >= (int)BaudRate.Baud19200)
            {
                baudRate = (int)BaudRate.Baud19200;
                commandFlag = (int)BaudRateParameter.Baud19200;
            }
            else
            {
                baudRate = (int)BaudRate.Baud9600;
                commandFlag = (int)BaudRateParameter.Baud9600;
            }

            // The order matters. The new rate is committed first. The module is then reset without
            // waiting for a reply, because the reply would come at the new rate. Only then is the
            // port switched and the module polled until it answers.
            if (SaveParameter((int)ModuleParameter.Baudrate, commandFlag))
            {
                ResetModule(false);
                this._connection.BaudRate = baudRate;
                // The wait's result is not checked, so true is returned once the save has
                // succeeded.
                WaitForSensorToBeReady();
                return true;
            }

            // false means the write or save step failed. The port rate is left unchanged in that
            // case.
            return false;
        }

        public int GetBaudRate()
        {
            int baudRate = 0;
            // The stored flag is mapped back to a rate. An unknown flag gives 0.
            switch (ReadParameter((int)ModuleParameter.Baudrate))
            {
                case (int)BaudRateParameter.Baud9600:
                    baudRate = (int)BaudRate.Baud9600;
                    break;

                case (int)BaudRateParameter.Baud19200:
                    baudRate = (int)BaudRate.Baud19200;
                    break;

                case (int)BaudRateParameter.Baud38400:
                    baudRate = (int)BaudRate.Baud38400;
                    break;

                case (int)BaudRateParameter.Baud57600:
                    baudRate = (int)BaudRate.Baud57600;
                    break;

                case (int)BaudRateParameter.Baud115200:
                    baudRate = (int)BaudRate.Baud115200;
                    break;

                default:
                    baudRate = 0;
                    break;
            }
            return baudRate;
        }

        public override SensorRecord ResetConfigs()
        {
            // Command 0x49 is sent with all other fields zero.
            string cmdString = "49000000000000000000";

            var result = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);

            var record = ZkSensorRecord.Parse(result);
            return record.ConvertToSensorRecord();
        }

        /// <summary>
        /// Each candidate rate is tried up to RetryCount times. The first rate at which IsBusy
        /// returns without throwing is returned. 0 means no rate answered.
        /// </summary>
        public override int FindBaudRate()
        {
            // Candidates are tried in this order, starting with 57600.
            int[] baudRateArray = new int[] { (int)BaudRate.Baud57600, (int)BaudRate.Baud9600, (int)BaudRate.Baud115200, (int)BaudRate.Baud38400, (int)BaudRate.Baud19200 };

            for (int i = 0; i < baudRateArray.Length; i++)
            {
                // The port rate is changed before probing. After a failed search it is left at
                // 19200, the last candidate.
                this._connection.BaudRate = baudRateArray[i];

                // Each rate gets RetryCount probes. With a RetryCount of 3, at most 15 probes are
                // made in all.
                for (int j = 0; j < this._connection.RetryCount; j++)
                {
                    try
                    {
                        IsBusy();
                        return baudRateArray[i];
                    }
                    catch
                    {
                    }
                }
            }

            return 0;
        }

        public override void Restart()
        {
            // The reset waits for its reply. Readiness is then polled, and a further 100 ms pause
            // follows.
            ResetModule(true);
            WaitForSensorToBeReady();
            System.Threading.Thread.Sleep(100);
        }

        /// <summary>
        /// Only 1 to 20 seconds are accepted. The module stores the value offset by 0x30, so 5 is
        /// written as 0x35. The local timeout changes only after the module accepts the write.
        /// </summary>
        public override bool SetUserInputTimeout(int timeOut)
        {
            if (timeOut < 1 || timeOut > 20)
                return false;
            // Parameter 98 is written but not saved with SaveSystemParameters.
            if (this.WriteParameter(98, timeOut + 0x30) != ScanStateZk.Success)
            {
                return false;
            }

            this._userInputTimeout = timeOut;
            return true;
        }

        public override bool SetRotateImageState(bool rotateImage)
        {
            throw new NotSupportedException();
        }

        public override bool SetRotation(int degree)
        {
            throw new NotSupportedException();
        }

        public override bool GetFreeScanState()
        {
            throw new NotSupportedException();
        }

        public override SensorRecord VerifybyTemplate(int id, byte[] template)
        {
            var userId = FormatID(id);

            // The terminator goes on a resized copy, so the caller's array is unchanged.
            Array.Resize<byte>(ref template, template.Length + 1);
            template[template.Length - 1] = 0x0A;

            // Command 0x20, then the ID, the template length without terminator, and flag "00".
            var cmdString = "20" + userId + Format(template.Length - 1) + "00";

            this._connection.SendCommand(cmdString);
            this._connection.SendData(template);

            var result = this._connection.GetResult(SensorPacketSize);

            var record = ZkSensorRecord.Parse(result);

            // The Size of this reply is what DeleteTemplate(int, byte[]) uses as the slot index.
            return record.ConvertToSensorRecord();
        }

        public override bool SetFreeScanState(bool enable)
        {
            throw new NotSupportedException();
        }

        public override SensorEnrollMode GetEnrollMode()
        {
            // Parameter 101 is read fresh on every call and not stored in the cache.
            return (SensorEnrollMode)ReadParameter(101);
        }

        public SensorEnrollModeZk GetRegistrationMode()
        {
            // Same parameter as GetEnrollMode, but typed as SensorEnrollModeZk. This is the value
            // EnrollByScan caches.
            return (SensorEnrollModeZk)ReadParameter(101);
        }

        public override bool SetEnrollMode(SensorEnrollMode enrollMode)
        {
            // The cache is cleared even if the write fails, so the next scan enrolment reads the
            // module's actual mode.
            _enrollMode = SensorEnrollModeZk.UnKnown;
            // The write is not followed by SaveSystemParameters.
            return this.WriteParameter(101, (int)enrollMode) == ScanStateZk.Success;
        }

        public override FastMode GetFastMode()
        {
            throw new NotSupportedException();
        }

        public override bool SetFastMode(FastMode fastMode)
        {
            throw new NotSupportedException();
        }

        public override EnrollDisplacementMode GetEnrollDisplacementMode()
        {
            throw new NotSupportedException();
        }

        public override bool SetEnrollDisplacementMode(EnrollDisplacementMode enrollDisplacementMode)
        {
            throw new NotSupportedException();
        }

        public override FreeScanDelayMode GetFreeScanDelayMode()
        {
            throw new NotSupportedException();
        }

        public override bool SetFreeScanDelaytMode(FreeScanDelayMode freeScanDelayMode)
        {
            throw new NotSupportedException();
        }

        public override MatchingTimeoutMode GetMatchingTimeoutMode()
        {
            throw new NotSupportedException();
        }

        public override bool SetMatchingTimeoutMode(MatchingTimeoutMode matchingTimeoutMode)
        {
            throw new NotSupportedException();
        }

        public override RotateImageMode GetRotateImageMode()
        {
            throw new NotSupportedException();
        }

        public override bool SetRotateImage(RotateImageMode rotateImageMode)
        {
            throw new NotSupportedException();
        }

        public override LighteningCondition GetLighteningCondition()
        {
            throw new NotSupportedException();
        }

        public override bool SetLighteningCondition(LighteningCondition lightMode)
        {
            throw new NotSupportedException();
        }

        public override bool IsEmpty()
        {
            return this.GetEnrolledFingerprintTemplatesCount() == 0;
        }

        /// <summary>
        /// Wakes the link and disables the module before reading parameters 0x65, 0x85, 0x76 and
        /// 0x7a. The values read are discarded.
        /// </summary>
        public override void Prepare()
        {
            this.IsBusy();

            this.Disable();

            this.ReadParameter(0x65);
            this.ReadParameter(0x85);
            this.ReadParameter(0x76);
            this.ReadParameter(0x7a);
        }

        public int GetNumberOfRegisteredUsers()
        {
            // Parameter 0x7a (122), which Prepare also reads.
            return this.ReadParameter(0x7a);
        }

        /// <summary>
        /// A ZK module has no settings that this writes.
        /// </summary>
        public override void ApplySettings()
        {
        }

        public override byte[] GetUserTemplate(int id, int templateIndex)
        {
            return this.GetUserTemplate(id, templateIndex, (ProgressBar)null);
        }

        public override byte[] GetUserTemplate(int id, int templateIndex, ProgressBar progressBar)
        {
            return this.GetUserTemplate(id, templateIndex, ExCommandPacketSize, progressBar);
        }

        /// <summary>
        /// The maxPacketSize argument is not forwarded. ExCommandPacketSize is always used.
        /// </summary>
        public override byte[] GetUserTemplate(int id, int templateIndex, int maxPacketSize, ProgressBar progressBar)
        {
            var tempList = this.GetTemplatesEx(id, templateIndex, ExCommandPacketSize, 1, progressBar);

            // The single entry may be null when the module announces no data.
            return tempList[0];
        }

        public override byte[] GetUserTemplate(int id, int templateIndex, int maxPacketSize)
        {
            return this.GetUserTemplate(id, templateIndex, maxPacketSize, null);
        }

        /// <summary>
        /// The first reply gives the user count. The next packet holds the user data. Each index
        /// 1..count is then acknowledged with flag "83" before the data is parsed.
        /// </summary>
        public override SensorRecord ReadAllUsers(out List<SensorUserZk> result)
        {
            result = new List<SensorUserZk>();

            // Command 0xA0 builds its fields with Format and FormatFlag.
            var cmdString = "A0" + this.Format(0) + this.Format(0) + this.FormatFlag(0);


            var resultStr = this._connection.SendCommandAndGetResult(cmdString, SensorPacketSize);
            var record = ZkSensorRecord.Parse(resultStr);

            if (record.ScanStateZk == ScanStateZk.Success)
            {
                byte[] resultData;
                // The second reply is read without a length. Its bytes are turned into text with
                // code page 1252 so the record parser can read them.
                var resultStr2 = this._connection.GetResult(out resultData);
                var countRecord = ZkSensorRecord.Parse(Encoding.GetEncoding(1252).GetString(resultData));



                byte[] lastPacket;

                // The user data comes in a third read and is kept until all acknowledgements have
                // been sent.
                resultStr2 = this._connection.GetResult(out lastPacket);

                // count is the Param of the second reply.
                var count = Convert.ToInt32(countRecord.Param);

                for (int i = 1; i <= count; i++)
                {
                    // Each acknowledgement carries the full 8-digit count and index fields and
                    // flag "83". For 2 users the indexes are 1 and 2.
                    cmdString = "A0" + FormatID(count) + FormatID(i) + "83";

                    resultStr = this._connection.SendCommandAndGetResult(cmdString, SensorPacketSize);

                    if (resultStr != null)
                        countRecord = ZkSensorRecord.Parse(resultStr);
                }

                // The users are parsed from the data packet read before the acknowledgements.
                result = SensorUserZk.GetUsers(lastPacket);
            }





            // The returned status is that of the first reply, not of the acknowledgements.
            return record.ConvertToSensorRecord();
        }

        /// <summary>
        /// Returns null only when the list is empty. A null template inside the list is returned as
        /// is.
        /// </summary>
        public override byte[] GetTemplateEx(int userId, int fingerIndex)
        {
            // The finger index is passed through, with flag 1 and no progress bar.
            var tmpList = this.GetTemplatesEx(userId, fingerIndex, ExCommandPacketSize, 1, null);
            if (tmpList.Count > 0)
                return tmpList[0];
            return null;
        }

        public override ScanState SaveSystemParameters()
        {
            // Command 0x12. SaveParameter calls this after a successful write, and SetBaudRate
            // does so through SaveParameter.
            var cmdString = "12000000000000000000";

            var result = _connection.SendCommandAndGetResult(cmdString, SensorPacketSize);

            var record = ZkSensorRecord.Parse(result);

            return record.ScanStateZk.ToScanState();
        }


        /// <summary>
        /// After a 500 ms pause the 13-byte reply is read.
        /// </summary>
        public override SensorRecord Disable()
        {
            // Command 0xFA. Prepare calls this after its first IsBusy.
            var cmdString = "fa000000000000000000";

            this._connection.SendCommand(cmdString);

            System.Threading.Thread.Sleep(500);

            // Exactly 13 bytes are read after the pause, under the normal timeout.
            this._connection.GetResult(out var cmdResult, SensorPacketSize);

            return ZkSensorRecord.Parse(cmdResult).ConvertToSensorRecord();
        }

        public override bool SetDateTime(DateTime dateTime)
        {
            // The date string is right-padded with '0' to 20 digits after the command code.
            var cmdString = "4a" + FormatDateTime(dateTime).PadRight(20, '0');

            // The full command is "4a" plus 20 digits, 22 characters in all.
            var result = this._connection.SendCommandAndGetResult(cmdString, SensorPacketSize);

            var record = ZkSensorRecord.Parse(result);

            if (record.ScanStateZk == ScanStateZk.Success)
                return true;
            return false;
        }

        public override DateTime GetDateTime()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Same fixed 500 ms pause and read as Disable.
        /// </summary>
        public override SensorRecord Enable()
        {
            // Command 0xFB, the counterpart of the 0xFA that Disable sends.
            string cmdString = "fb000000000000000000";
            this._connection.SendCommand(cmdString);

            System.Threading.Thread.Sleep(500);

            this._connection.GetResult(out var cmdResult, SensorPacketSize);

            return ZkSensorRecord.Parse(cmdResult).ConvertToSensorRecord();
        }

        public override bool UpdateFirmeWare(byte[] firmWareData, ProgressBar progressBar = null)
        {
            throw new NotSupportedException();
        }


    }

    #endregion
}
