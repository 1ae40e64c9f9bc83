/*
 * Talks to a sensor through the object in cn by building hexadecimal command strings, sending them
 * through cn and decoding the replies with ZkSensorRecord, whose ScanStateZk decides between
 * returning, retrying and throwing. Simple operations send one fixed-width command and convert the
 * parsed record. Settings go through ReadParameter and WriteParameter, keyed by a numeric
 * parameter id. Images, templates and user lists arrive as multi-packet transfers whose loops
 * reassemble the packets into one buffer while stepping an optional ProgressBar. Waits on the user
 * raise cn.ReadTimeout by _userInputTimeout seconds for one read and restore it afterwards, while
 * _firmwareVer, filled by LoadVersion, decides how a cancelled string-command transfer surfaces.
 */
#region
using TorleTor.Enum;


using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;
#endregion

namespace TorleTor
{
    /// <summary>
    /// Specialises NewSensor for this device's command set; every exchange with the device is
    /// routed through cn, and the public operations run synchronously on the calling thread.
    /// </summary>
    public class NewSensorZk : NewSensor
    {
        #region Private Fields

        /// <summary>
        /// Length passed to cn.GetResult where exactly one status record is expected, as in
        /// EnrollByImage, in GetTemplates between templates and in the cancel exchange of
        /// GetResultWithUserInputTimeout.
        /// </summary>
        private const int SensorPacketSize = 13;
        /// <summary>
        /// The value 10 serves several roles: replies in GetUserIDs and GetTemplates must end with
        /// a byte of this value, EnrollByTemplate and ConvertToImageData write it as the last byte
        /// of outgoing data, GetTemplates uses it as its read attempt count, and the byte-command
        /// transfers pass it to the acknowledgement call.
        /// </summary>
        private const int DefaultUserInputTimeout = 10;
        /// <summary>
        /// Default maximum packet size handed on by the overloads without an explicit size; the
        /// image and template helpers replace whatever size they receive with 2048.
        /// </summary>
        private const int ExCommandPacketSize = 512;
        public const int TemplateSize = 1664;

        private SensorEnrollModeZk _enrollMode;
        private bool _useExtendedMode;
        /// <summary>
        /// True only while one of the two user-input timeout helpers is running; each sets it on
        /// entry and clears it in a finally block, so it returns to false even when the read
        /// throws.
        /// </summary>
        private bool _isInSendCommandAndGetResultWithUserInputTimeout;

        /// <summary>
        /// Firmware text built by LoadVersion as "x.y" from two characters of the parameter reply;
        /// it stays null until LoadVersion succeeds. The string-command extended transfer compares
        /// it ordinally with "1.8", and a null value compares lower than any string.
        /// </summary>
        private string _firmwareVer;

        #endregion Private Fields

        public event ProgressChangedEventHandler ProgressChanged;

        /// <summary>
        /// Seconds the device may wait for user input; GetUserInputTimeout turns it into
        /// milliseconds on top of cn.ReadTimeout. SetUserInputTimeout replaces it with a value from
        /// 1 to 20 only after the device accepts the write, so 30 stays in effect until then.
        /// </summary>
        private int _userInputTimeout = 30;

        #region Public Methods

        /// <summary>
        /// Creates New SensorZk Instance That Interface All SensorZk Commands
        /// </summary>
        /// <param name="connection">The Connection For Connecting To Eco1 SensorZk</param>
        /// <param name="protocolType"></param>
        public NewSensorZk(NewConnection connection, ProtocolType protocolType)
        {
            // cn is built by the factory from the passed connection, and Owner links it back to
            // this sensor; every later command in this class goes through this object.
            cn = NewConnectionFactory.CreateConnection(connection);
            cn.Owner = this;
            SetProtocol(protocolType, 1);
            _enrollMode = SensorEnrollModeZk.UnKnown;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Sends one command and waits for the reply with the user-input timeout in place,
        /// returning the raw bytes from cn.GetResult. If the wait ends in
        /// OperationCanceledException, it sends a fixed cancel command, and when that reply reports
        /// Canceled it reads one more record; whatever that record reports, the original exception
        /// is rethrown, so the extra exchange only consumes the device's replies.
        /// </summary>
        private byte[] SendCommandAndGetResultWithUserInputTimeout(string command, int resultLength)
        {
            try
            {
                // Set before the timeout swap so the flag covers the whole exchange.
                _isInSendCommandAndGetResultWithUserInputTimeout = true;
                // The previous timeout is kept so both the success path and the catch path can
                // restore it; without the restore every later command would inherit the long
                // user-input timeout.
                var temp = cn.ReadTimeout;
                // For example, with _userInputTimeout at 30 and ReadTimeout at 2000 ms, this read
                // may wait 32000 ms.
                cn.ReadTimeout = GetUserInputTimeout();
                byte[] data;
                try
                {
                    cn.SendCommand(command, true, true, true);
                    // The fourth argument is derived from the raised timeout as ReadTimeout / 500;
                    // with 32000 ms it is 64.
                    string result = cn.GetResult(out data, true, cn.ReadTimeout / 500, 100, 0, null);
                    // Restored inside the try and again in the catch rather than in a finally,
                    // because the catch needs the normal timeout back before it sends the cancel
                    // command.
                    cn.ReadTimeout = temp;
                }
                catch (Exception ex)
                {
                    cn.ReadTimeout = temp;
                    // Only a cancelled wait triggers the cancel exchange; any other exception goes
                    // straight to the rethrow at the end of the catch.
                    if (ex is OperationCanceledException)
                    {
                        const string cancelCommand = "78000000000000000000";
                        // Sent with the normal timeout restored; the parsed state decides whether
                        // a second record must be read.
                        var output = cn.SendCommandAndGetResult(cancelCommand, true, 0, null, 1, 5, 100, true);
                        var record = ZkSensorRecord.Parse(output);
                        if (record.ScanStateZk == ScanStateZk.Canceled)
                        {
                            byte[] cancelData;
                            // After a Canceled acknowledgement the code reads one further record
                            // before rethrowing, so it is not left for the next command to pick
                            // up.
                            output = cn.GetResult(out cancelData, true, 5, 100, 0, null);
                            record = ZkSensorRecord.Parse(output);
                            if (record.ScanStateZk == ScanStateZk.Success)
                                throw;
                        }
                    }
                    // Reached for non-cancel exceptions and for cancel exchanges that did not end
                    // in Success; either way the caller receives the original exception.
                    throw;
                }
                return data;
            }
            finally
            {
                _isInSendCommandAndGetResultWithUserInputTimeout = false;
            }
        }

        /// <summary>
        /// Same timeout swap and cancel handling as SendCommandAndGetResultWithUserInputTimeout,
        /// but for a command that was already sent: it only reads a reply of resultLength. Its
        /// cancel command starts with "60" instead of "78", and the follow-up status is read at the
        /// fixed record length.
        /// </summary>
        private byte[] GetResultWithUserInputTimeout(int resultLength)
        {
            try
            {
                _isInSendCommandAndGetResultWithUserInputTimeout = true;
                var temp = cn.ReadTimeout;
                cn.ReadTimeout = GetUserInputTimeout();
                byte[] data;
                try
                {
                    // resultLength bounds this read, which runs under the raised timeout set just
                    // above.
                    string output = cn.GetResult(out data, resultLength);
                    cn.ReadTimeout = temp;
                }
                catch (Exception ex)
                {
                    cn.ReadTimeout = temp;
                    if (ex is OperationCanceledException)
                    {
                        const string cancelCommand = "60000000000000000000";
                        string output = cn.SendCommandAndGetResult(cancelCommand, true, 0, null, 1, 5, 100, true);
                        var record = ZkSensorRecord.Parse(output);
                        if (record.ScanStateZk == ScanStateZk.Canceled)
                        {
                            // The follow-up status is read at the fixed 13-byte record length, not
                            // through the polling overload that the sibling method uses.
                            output = cn.GetResult(SensorPacketSize);
                            record = ZkSensorRecord.Parse(output);
                            if (record.ScanStateZk == ScanStateZk.Success)
                                throw;
                        }
                    }
                    throw;
                }
                return data;
            }
            finally
            {
                _isInSendCommandAndGetResultWithUserInputTimeout = false;
            }
        }

        /// <summary>
        /// String-command extended transfer: sends the command with a formatted packet size and
        /// flag and expects a Success header whose Size sets the buffer length. A ZkSensorRecordEx
        /// then gives NumberOfDataPackets and SizeOfDataBody. Each packet is gathered until it
        /// holds the body plus 4 checksum bytes and its sum is compared. An acknowledgement ending
        /// in "83" (match) or "82" (mismatch or cancel) is sent before the body is appended.
        /// Returns null when Size is 0.
        /// </summary>
        private byte[] SendCommandAndGetResultExtended(string command, int maxPacketSize, int flag, ProgressBar progressBar, bool CalculateDataSizeInExMode, out int ExModePacketSize, int retryCount = 0)
        {
            // A retryCount of 0 means the inherited RetryCount is used; the limit counts failures
            // from the header phase and the packet phase together.
            if (retryCount == 0) retryCount = RetryCount;
            // For example, command + Format(512) + FormatFlag(0) when called with the default
            // packet size and flag 0.
            var sendCommand = command + Format(maxPacketSize) + FormatFlag(flag);
            // failCount is not reset when the outer loop restarts, so retries are counted across
            // the whole call, not per attempt.
            var failCount = 0;
            // Makes the progress bar's Maximum come from the first stream description only; a
            // restart leaves it unchanged.
            var firstReceive = true;
            // Cleared at the start so a cancel requested during an earlier transfer does not abort
            // this one; it is read after each packet.
            _operationCanceled = false;
            // Assigned up front because C# requires an out parameter to be set before any return,
            // including the early null return below.
            ExModePacketSize = 0;
            while (true)
            {
                try
                {
                    // Header exchange; any state other than Success reaches the throw after this
                    // block, which the outer catch-all counts as a failure before resending the
                    // header.
                    var result = cn.SendCommandAndGetResult(sendCommand, true, 20, null, 1, 5, 100, true);
                    var record = ZkSensorRecord.Parse(result);
                    if (record.ScanStateZk == ScanStateZk.Success)
                    {
                        // Size 0 means there is no payload, so null is returned without reading
                        // packets; callers must handle null.
                        if (record.Size == 0)
                        {
                            return null;
                        }
                        if (progressBar != null)
                        {
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        }
                        byte[] resultData;
                        if (CalculateDataSizeInExMode)
                        {
                            // In this mode Size packs two 16-bit halves: the low half becomes
                            // ExModePacketSize and the high half multiplies it. For example, Size
                            // 0x00030200 gives ExModePacketSize 512 and a buffer of 3 * 512 = 1536
                            // bytes.
                            ExModePacketSize = (int)record.Size & 0xFFFF;
                            resultData = new byte[(int)(record.Size >> 16) * ExModePacketSize];
                        }
                        else resultData = new byte[record.Size];
                        // Write position in resultData; each accepted packet body advances it by
                        // the body length.
                        var dataOutIndex = 0;
                        var packetCount = 0;
                        // Collects the fragments of one packet until it reaches body plus checksum
                        // length; it is emptied after each packet is stored.
                        var currentResult = new byte[0];
                        try
                        {
                            byte[] data; ZkSensorRecordEx record2 = null;
                            result = cn.GetResult(out data, true, 5, 100, 0, null);
                            // This description record sets the loop bounds: NumberOfDataPackets
                            // ends the packet loop and SizeOfDataBody is the body length expected
                            // in every packet.
                            record2 = ZkSensorRecordEx.Parse(result);

                            if (firstReceive && progressBar != null)
                            {
                                progressBar.Maximum = (int)(record2.NumberOfDataPackets);
                                firstReceive = false;
                            }
                            while (true)
                            {
                                // The two values start out different, so a packet that never
                                // completes within the read attempts counts as a checksum mismatch
                                // and is acknowledged with "82".
                                uint crcHost = 1;
                                uint hostCalculatedCrc = 2;
                                // This uses the inherited RetryCount, not the retryCount argument,
                                // as the number of reads spent gathering one packet; the fragments
                                // are appended in arrival order.
                                for (int failDataLength = 0; failDataLength < RetryCount; failDataLength++)
                                {
                                    cn.GetResult(out data, false, 5, 100, 0, null);

                                    if (data.Length != 0)
                                    {
                                        Array.Resize(ref currentResult, currentResult.Length + data.Length);
                                        Array.Copy(data, 0, currentResult, currentResult.Length - data.Length, data.Length);

                                        // Completion test: the accumulated length must equal
                                        // SizeOfDataBody plus the 4 checksum bytes. For example, a
                                        // 512-byte body completes at 516 bytes; if the bytes
                                        // overshoot that length the test never matches and the
                                        // packet ends up failed.
                                        if (currentResult.Length - 4 == record2.SizeOfDataBody)
                                        {
                                            byte[] convData;

                                            cn.GetResult(out convData);

                                            convData = new byte[4];
                                            Array.Copy(currentResult, currentResult.Length - 4, convData, 0, 4);
                                            if (convData.Length == 4)
                                            {
                                                // The trailing four bytes are read as a
                                                // little-endian unsigned value; for example, bytes
                                                // 10 02 00 00 give 0x0210 = 528.
                                                crcHost = convData[0] + ((uint)convData[1] << 8) + ((uint)convData[2] << 16) + ((uint)convData[3] << 24);
                                                hostCalculatedCrc = 0;
                                                // The host checksum is the plain unsigned sum of the
                                                // body bytes and wraps on uint overflow; for
                                                // example, a body of 01 02 03 sums to 6.
                                                for (int i = 0; i < record2.SizeOfDataBody; i++)
                                                    hostCalculatedCrc += currentResult[i];
                                            }
                                            break;
                                        }
                                    }
                                }
                                // Pumps pending Windows Forms messages between packets so the UI
                                // keeps responding during a long transfer; _operationCanceled is
                                // read right after this.
                                System.Windows.Forms.Application.DoEvents();
                                var Ok = "";
                                // A checksum mismatch and a pending cancel both lead to the
                                // failure acknowledgement.
                                if (crcHost != hostCalculatedCrc || _operationCanceled) Ok = "82"; //fail
                                else Ok = "83"; //success
                                // The acknowledgement reuses the original command with eight zero
                                // digits and the status code. It is sent for every packet, failed
                                // or not, before any exception is raised, so the device learns of
                                // a failure or cancel first.
                                result = cn.SendCommandAndGetResult((command + ("00000000") + Ok), true, 0, null, 1, 20, 100, true);

                                // Cancellation becomes OperationCanceledException only when
                                // _firmwareVer compares ordinally at or above "1.8". With older
                                // firmware, or a null version before LoadVersion, the "82" branch
                                // below raises InvalidRecordException instead.
                                if (_operationCanceled && (string.Compare(_firmwareVer, "1.8", StringComparison.Ordinal) >= 0))
                                    throw new OperationCanceledException();

                                // This exception passes the inner catch unchanged and is then
                                // caught by the outer catch-all, which counts it, clears the input
                                // and restarts from the header while retries remain.
                                if (Ok == "82")
                                    throw new InvalidRecordException(string.Empty);

                                // Copies the body without its 4 checksum bytes; a body that would
                                // run past resultData makes Array.Copy throw, and the generic
                                // catch below counts that as a failure.
                                Array.Copy(currentResult, 0, resultData, dataOutIndex, currentResult.Length - 4);
                                dataOutIndex += currentResult.Length - 4;
                                currentResult = new byte[0];
                                packetCount++;

                                if (progressBar != null) progressBar.Value = packetCount;
                                // Stops once the announced number of packets has been stored.
                                if (packetCount == record2.NumberOfDataPackets)
                                {
                                    break;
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
                        catch (Exception emsg)
                        {
                            // A failure while reading packets counts toward retryCount. Below that
                            // limit, the input buffer is cleared and the whole transfer is
                            // restarted.
                            failCount++;
                            if (failCount >= retryCount)

                                throw new InvalidDataInRecordException("");
                            cn.ClearInputBuffer();
                            continue;
                        }
                        return resultData;
                    }
                    // A header with a state other than Success ends here, and the outer catch
                    // treats it like a read failure.
                    throw new InvalidDataInRecordException("");
                }
                catch (OperationCanceledException emsg)
                {
                    // Cancellation leaves immediately without using up a retry.
                    throw;
                }
                catch
                {
                    // Catches every other exception raised in the try, including
                    // InvalidRecordException rethrown from the packet phase; below the limit the
                    // buffer is cleared and the header is resent on the next loop pass.
                    failCount++;
                    if (failCount < retryCount)
                        cn.ClearInputBuffer();
                    else
                        throw new InvalidDataInRecordException("");
                }
            }
        }

        /// <summary>
        /// Image variant with its own framing: maxPacketSize is forced to 2048, and the header
        /// always carries FormatFlag(0). After a Success header, a second record gives totalPackets
        /// through Param and totalBytes through Size. Each following packet is requested with a
        /// command holding those totals, a packet number and "83", and the last 4 bytes of each raw
        /// packet are dropped before it is copied into the result.
        /// </summary>
        private byte[] SendCommandAndGetResultExtendedGetImage(byte command, int maxPacketSize, int flag, ProgressBar progressBar, bool CalculateDataSizeInExMode, out int ExModePacketSize, int retryCount = 0)
        {
            maxPacketSize = 2048;
            if (retryCount == 0) retryCount = RetryCount;
            // Convert.ToString(byte, 16) gives lowercase hex without padding, so 0x84 becomes "84"
            // and 0x83 becomes "83".
            var sendCommand = System.Convert.ToString(command, 16) + FormatID(0) + FormatID(maxPacketSize) + FormatFlag(0);
            var failCount = 0;
            var firstReceive = true;
            _operationCanceled = false;
            ExModePacketSize = 0;
            while (true)
            {
                try
                {
                    var result = cn.SendCommandAndGetResult(sendCommand, true, 0, null, 1, 50, 100, true);
                    var record = ZkSensorRecord.Parse(result);
                    if (record.ScanStateZk == ScanStateZk.Success)
                    {
                        if (record.Size == 0)
                        {
                            return null;
                        }
                        if (progressBar != null)
                        {
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        }
                        byte[] resultData;
                        // Both callers in this file pass false, so here resultData is sized
                        // directly by the header's Size.
                        if (CalculateDataSizeInExMode)
                        {
                            ExModePacketSize = (int)record.Size & 0xFFFF;
                            resultData = new byte[(int)(record.Size >> 16) * ExModePacketSize];
                        }
                        else resultData = new byte[record.Size];
                        var dataOutIndex = 0;
                        var packetCount = 0;
                        var currentResult = new byte[0];
                        try
                        {
                            byte[] data;
                            result = cn.GetResult(out data, true, 50, 100, 0, null);
                            // record now holds the stream description; its Param and Size become
                            // totalPackets and totalBytes, which every request below repeats.
                            record = ZkSensorRecord.Parse(result);
                            if (firstReceive && progressBar != null)
                            {
                                progressBar.Maximum = Convert.ToInt32(record.Param);
                                firstReceive = false;
                            }

                            var totalPackets = Convert.ToInt32(record.Param);
                            var totalBytes = Convert.ToInt32(record.Size);

                            // One more raw chunk is read here and its bytes are overwritten before
                            // any are used.
                            result = cn.GetResult(out data, false, 50, 100, 0, null);
                            var ok = "83";
                            // Request layout: hex command, first 4 digits of
                            // FormatID(totalPackets), first 4 digits of FormatID(packetCount),
                            // full FormatID(totalBytes), then "83". For example, 5 total packets
                            // give "0500" and packet 0 gives "0000".
                            sendCommand = System.Convert.ToString(command, 16)
                                          + FormatID(totalPackets).Substring(0, 4) + FormatID(packetCount).Substring(0, 4)
                                          + FormatID(totalBytes)
                                          + ok;
                            cn.SendCommand(sendCommand, true, true, true);

                            result = cn.GetResult(out data, true, 50, 100, 0, null);
                            record = ZkSensorRecord.Parse(result);
                            // The first request's reply is a status record; packetCount then
                            // becomes 1 for the packet the loop reads next.
                            packetCount++;
                            uint crcHost = 1;
                            uint hostCalculatedCrc = 2;
                            while (true)
                            {
                                // Each pass reads a status reply and then the raw packet; only the
                                // bytes of the second read are kept.
                                result = cn.GetResult(out data, true, 50, 100, 0, null);
                                cn.GetResult(out data, false, 50, 100, 0, null);

                                if (data.Length != 0)
                                {
                                    // The last 4 bytes of each raw packet are dropped; a packet
                                    // shorter than 4 bytes makes Array.Resize throw, and the
                                    // generic catch counts that as a failure.
                                    Array.Resize(ref currentResult, data.Length - 4);
                                    Array.Copy(data, 0, currentResult, 0, data.Length - 4);
                                }
                                // When the read returned nothing, currentResult is still empty
                                // here and nothing is copied for that pass.
                                Array.Copy(currentResult, 0, resultData, dataOutIndex, currentResult.Length);
                                dataOutIndex += currentResult.Length;
                                currentResult = new byte[0];

                                if (progressBar != null) progressBar.Value = packetCount;
                                // The loop exits after storing the packet numbered totalPackets;
                                // for example, with 3 total packets it stops after the third
                                // stored packet.
                                if (packetCount == totalPackets)
                                {
                                    break;
                                }
                                packetCount++;
                                sendCommand = System.Convert.ToString(command, 16)
                                              + FormatID(totalPackets).Substring(0, 4)
                                              + FormatID(packetCount).Substring(0, 4)
                                              + FormatID(totalBytes)
                                              + ok;
                                cn.SendCommand(sendCommand, true, true, true);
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
                        catch (Exception emsg)
                        {
                            failCount++;
                            if (failCount >= retryCount)
                                throw new InvalidDataInRecordException("");
                            // sendCommand currently holds a packet request, so the header command
                            // is rebuilt before the buffer is cleared and the transfer restarts.
                            sendCommand = System.Convert.ToString(command, 16) + FormatID(0) + FormatID(maxPacketSize) + FormatFlag(0);
                            cn.ClearInputBuffer();
                            continue;
                        }
                        return resultData;
                    }
                    // A header state other than Success is counted as a failure by the outer
                    // catch-all and the header is resent.
                    throw new InvalidDataInRecordException("");
                }
                catch (OperationCanceledException emsg)
                {
                    throw;
                }
                catch
                {
                    failCount++;
                    if (failCount < retryCount)
                        cn.ClearInputBuffer();
                    else
                        throw new InvalidDataInRecordException("");
                }
            }
        }

        /// <summary>
        /// Byte-command variant that reads packets without a separate request before each one.
        /// After the header and the stream description it reads totalPackets raw packets,
        /// acknowledging each with a command that carries the packet number just stored and "83".
        /// maxPacketSize is forced to 2048.
        /// </summary>
        private byte[] SendCommandAndGetResultExtended(byte command, int maxPacketSize, int flag, ProgressBar progressBar, bool CalculateDataSizeInExMode, out int ExModePacketSize, int retryCount = 0)
        {
            maxPacketSize = 2048;
            if (retryCount == 0) retryCount = RetryCount;
            var sendCommand = System.Convert.ToString(command, 16) + FormatID(0) + FormatID(maxPacketSize) + FormatFlag(0);
            var failCount = 0;
            var firstReceive = true;
            _operationCanceled = false;
            ExModePacketSize = 0;
            while (true)
            {
                try
                {
                    var result = cn.SendCommandAndGetResult(sendCommand, true, 0, null, 1, 50, 100, true);
                    var record = ZkSensorRecord.Parse(result);
                    if (record.ScanStateZk == ScanStateZk.Success)
                    {
                        if (record.Size == 0)
                        {
                            return null;
                        }
                        if (progressBar != null)
                        {
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        }
                        var resultData = new byte[0];
                        var dataOutIndex = 0;
                        var packetCount = 0;
                        var currentResult = new byte[0];
                        try
                        {
                            byte[] data;
                            result = cn.GetResult(out data, true, 50, 100, 0, null);
                            record = ZkSensorRecord.Parse(result);
                            if (firstReceive && progressBar != null)
                            {
                                progressBar.Maximum = Convert.ToInt32(record.Param);
                                firstReceive = false;
                            }

                            var totalPackets = Convert.ToInt32(record.Param);
                            var totalBytes = Convert.ToInt32(record.Size);

                            // The packed split uses the stream description, not the header,
                            // because record was reassigned just above; resultData is sized only
                            // at this point.
                            if (CalculateDataSizeInExMode)
                            {
                                ExModePacketSize = (int)record.Size & 0xFFFF;
                                resultData = new byte[(int)(record.Size >> 16) * ExModePacketSize];
                            }
                            else resultData = new byte[record.Size];
                            var ok = "83";

                            uint crcHost = 1;
                            uint hostCalculatedCrc = 2;
                            while (true)
                            {
                                // Incrementing before the test makes the loop read packets 1
                                // through totalPackets; with totalPackets 0 it reads none and
                                // returns the zero-filled buffer.
                                packetCount++;
                                if (packetCount > totalPackets)
                                {
                                    break;
                                }
                                cn.GetResult(out data, false, 50, 100, 0, null);
                                if (data.Length != 0)
                                {
                                    // As in the image variant, the last 4 bytes of each packet are
                                    // dropped before the body is copied.
                                    Array.Resize(ref currentResult, data.Length - 4);
                                    Array.Copy(data, 0, currentResult, 0, data.Length - 4);
                                }
                                if (ok == "82")
                                    throw new InvalidRecordException(string.Empty);
                                Array.Copy(currentResult, 0, resultData, dataOutIndex, currentResult.Length);
                                dataOutIndex += currentResult.Length;
                                currentResult = new byte[0];

                                if (progressBar != null) progressBar.Value = packetCount;
                                sendCommand = System.Convert.ToString(command, 16)
                                              + FormatID(totalPackets).Substring(0, 4)
                                              + FormatID(packetCount).Substring(0, 4)
                                              + FormatID(totalBytes)
                                              + ok;
                                // Acknowledges the stored packet by its number; the reply to this
                                // call is not inspected.
                                cn.SendCommandAndGetResult(sendCommand, true, 0, null, 1, DefaultUserInputTimeout, 100, true);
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
                            failCount++;
                            if (failCount >= retryCount)
                                throw new InvalidDataInRecordException("");
                        }
                        return resultData;
                    }
                    throw new InvalidDataInRecordException("");
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    failCount++;
                    if (failCount < retryCount)
                        cn.ClearInputBuffer();
                    else
                        throw new InvalidDataInRecordException("");
                }
            }
        }

        /// <summary>
        /// Template variant of the byte-command packet loop. The header carries the user id, the
        /// first 4 digits of FormatID(fingerIndex), the first 4 of FormatID(maxPacketSize) (forced
        /// to 2048) and FormatFlag(0). After a Success header and the stream description it reads
        /// totalPackets packets and acknowledges each one.
        /// </summary>
        private byte[] SendCommandAndGetResultExtendedGetTemplate(byte command, int userId, int fingerIndex, int maxPacketSize, int flag, ProgressBar progressBar, bool CalculateDataSizeInExMode, out int ExModePacketSize, int retryCount = 0)
        {
            maxPacketSize = 2048;
            if (retryCount == 0) retryCount = RetryCount;
            // For example, command 0x89, user 1 and finger 0 give "89" + "01000000" + "0000" +
            // "0008" + FormatFlag(0).
            var sendCommand = System.Convert.ToString(command, 16)
                              + FormatID(userId)
                              + FormatID(fingerIndex).Substring(0, 4)
                              + FormatID(maxPacketSize).Substring(0, 4)
                              + FormatFlag(0);
            var failCount = 0;
            var firstReceive = true;
            _operationCanceled = false;
            ExModePacketSize = 0;
            // Declared outside the loop so it survives a restart; it is replaced once the stream
            // description gives the size.
            byte[] resultData = new byte[0];
            while (true)
            {
                try
                {
                    var result = cn.SendCommandAndGetResult(sendCommand, true, 0, null, 1, 50, 100, true);
                    var record = ZkSensorRecord.Parse(result);
                    if (record.ScanStateZk == ScanStateZk.Success)
                    {
                        if (record.Size == 0)
                        {
                            return null;
                        }
                        if (progressBar != null)
                        {
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        }
                        var dataOutIndex = 0;
                        var packetCount = 0;
                        var currentResult = new byte[0];
                        try
                        {
                            byte[] data;
                            result = cn.GetResult(out data, true, 50, 100, 0, null);
                            record = ZkSensorRecord.Parse(result);
                            if (firstReceive && progressBar != null)
                            {
                                progressBar.Maximum = Convert.ToInt32(record.Param);
                                firstReceive = false;
                            }
                            if (CalculateDataSizeInExMode)
                            {
                                ExModePacketSize = (int)record.Size & 0xFFFF;
                                resultData = new byte[(int)(record.Size >> 16) * ExModePacketSize];
                            }
                            else resultData = new byte[record.Size];

                            // totalPackets bounds the loop below, and totalBytes is repeated in
                            // every acknowledgement.
                            var totalPackets = Convert.ToInt32(record.Param);
                            var totalBytes = Convert.ToInt32(record.Size);
                            var ok = "83";

                            uint crcHost = 1;
                            uint hostCalculatedCrc = 2;
                            while (true)
                            {
                                packetCount++;
                                if (packetCount > totalPackets)
                                {
                                    break;
                                }
                                cn.GetResult(out data, false, 50, 100, 0, null);
                                if (data.Length != 0)
                                {
                                    Array.Resize(ref currentResult, data.Length - 4);
                                    Array.Copy(data, 0, currentResult, 0, data.Length - 4);
                                    if (currentResult.Length == totalBytes)
                                    {
                                        byte[] convData = new byte[4];
                                        Array.Copy(currentResult, currentResult.Length - 4, convData, 0, 4);
                                        if (convData.Length == 4)
                                        {
                                            crcHost = convData[0] + ((uint)convData[1] << 8) + ((uint)convData[2] << 16) + ((uint)convData[3] << 24);
                                            hostCalculatedCrc = 0;
                                            for (int i = 0; i < totalBytes; i++)
                                                hostCalculatedCrc += currentResult[i];
                                        }
                                    }

                                }
                                if (ok == "82")
                                    throw new InvalidRecordException(string.Empty);
                                // Bodies are concatenated in packet order at dataOutIndex; a body
                                // longer than the remaining space makes Array.Copy throw, and the
                                // generic catch below counts that as a failure.
                                Array.Copy(currentResult, 0, resultData, dataOutIndex, currentResult.Length);
                                dataOutIndex += currentResult.Length;
                                currentResult = new byte[0];

                                if (progressBar != null) progressBar.Value = packetCount;

                                sendCommand = System.Convert.ToString(command, 16)
                                              + FormatID(totalPackets).Substring(0, 4)
                                              + FormatID(packetCount).Substring(0, 4)
                                              + FormatID(totalBytes)
                                              + ok;
                                // The acknowledgement carries the packet number just stored; its
                                // reply is not inspected.
                                cn.SendCommandAndGetResult(sendCommand, true, 0, null, 1, DefaultUserInputTimeout, 100, true);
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
                            failCount++;
                            if (failCount >= retryCount)
                                throw new InvalidDataInRecordException("");
                        }
                        return resultData;
                    }
                    throw new InvalidDataInRecordException("");
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    failCount++;
                    if (failCount < retryCount)
                        cn.ClearInputBuffer();
                    else
                        throw new InvalidDataInRecordException("");
                }
            }
        }

        /// <summary>
        /// Fixed-length template reads. Each reply is read as 1677 bytes and one template is parsed
        /// from it. When HelperForTwoPartFields is above 1, indexes 1..count-1 are requested with
        /// flag 1 and appended to the list.
        /// </summary>
        private List<byte[]> SendCommandAndGetResultExtendedJustForTemplate(string command, int maxPacketSize, int flag, ProgressBar progressBar, bool CalculateDataSizeInExMode, out int ExModePacketSize)
        {
            List<byte[]> resultDatas = new List<byte[]>();
            // The first request uses index 0 and the caller's flag; FormatIndex(0) gives "0000".
            var sendCommand = command + "0008" + FormatIndex(0) + FormatFlag(flag);
            var failCount = 0;
            var firstReceive = true;
            _operationCanceled = false;
            ExModePacketSize = 0;
            while (true)
            {
                try
                {
                    var result = cn.SendCommandAndGetResult(sendCommand, 1677);
                    // ParseJustForReadTemplate supplies the state, Size and
                    // HelperForTwoPartFields, while ParseTemplate extracts the template bytes from
                    // the same reply string.
                    var record = ZkSensorRecord.ParseJustForReadTemplate(result);
                    if (record.ScanStateZk == ScanStateZk.Success)
                    {
                        if (record.Size == 0)
                        {
                            return null;
                        }
                        if (progressBar != null)
                        {
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        }
                        byte[] resultData;
                        resultData = ZkSensorRecord.ParseTemplate(result);
                        resultDatas.Add(resultData);

                        // With a value of 1 or less only the first template is returned.
                        if (record.HelperForTwoPartFields > 1)
                        {
                            // Follow-up requests switch the flag to 1 and step the index; for
                            // example, index 2 gives FormatIndex "0200".
                            flag = 1;
                            for (int i = 1; i < record.HelperForTwoPartFields; i++)
                            {
                                sendCommand = command + "0008" + FormatIndex(i) + FormatFlag(flag);
                                // Follow-up replies are parsed straight into templates without a
                                // state check.
                                string result2 = cn.SendCommandAndGetResult(sendCommand, 1677);
                                resultData = ZkSensorRecord.ParseTemplate(result2);
                                resultDatas.Add(resultData);
                            }
                        }
                        return resultDatas;
                    }
                    throw new InvalidDataInRecordException("");
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    failCount++;
                    // This method's limit is cn.RetryCount, not the inherited RetryCount or a
                    // parameter.
                    if (failCount < cn.RetryCount)
                        cn.ClearInputBuffer();
                    else
                        throw new InvalidDataInRecordException("");
                }
            }
        }

        /// <summary>
        /// Reads the list of user ids. The status record's Param gives the number of ids, then
        /// Param * 4 + 1 bytes are read and must end with the byte 10. Each 4-byte group is then
        /// rendered by ReverseBytesOrderAndConvertToHexString and parsed as hex. For example, Param
        /// 2 reads 9 bytes and yields two ids.
        /// </summary>
        public List<int> GetUserIDs()
        {
            const string command = "28000000000000000000";
            var result = cn.SendCommandAndGetResult(command, true, 0, null, 1, 5, 100, true);
            var record = ZkSensorRecord.Parse(result);
            byte[] data;
            cn.GetResult(out data, ((int)record.Param) * 4 + 1);
            // On a wrong final byte, the raw bytes are decoded with code page 1252 and placed in
            // the exception message.
            if (data[data.Length - 1] != DefaultUserInputTimeout)
                throw new InvalidRecordException(Encoding.GetEncoding(1252).GetString(data));
            // Dropping the terminator leaves exactly Param * 4 bytes.
            Array.Resize(ref data, data.Length - 1);
            var ids = new List<int>((int)record.Param);
            // i steps by 4 and i + 3 is passed as the index of each group's last byte; for
            // example, with 8 bytes the groups start at 0 and 4.
            for (int i = 0; i < data.Length - 1; i += 4)
            {
                ids.Add(Int32.Parse(ZkSensorRecord.ReverseBytesOrderAndConvertToHexString(data, i + 3), System.Globalization.NumberStyles.AllowHexSpecifier));
            }
            return ids;
        }

        /// <summary>
        /// Reads a user's templates for one finger as a stream. Unless the first status is
        /// Not_Found, each template is gathered from chunks until the last byte is 10. More
        /// templates follow while the latest status is not Success, each introduced by a new
        /// 13-byte status record. Not_Found returns null.
        /// </summary>
        private List<byte[]> GetTemplates(int id, int fingerIndex)
        {
            string command2 = FormatFlag(fingerIndex);
            const string slash1 = "24";
            // The finger index is appended as decimal digits after nine zeros, so 3 gives
            // "0000000003"; an index of 10 or more makes the field one character longer.
            string slash2 = "000000000" + fingerIndex.ToString();
            // For example, id 1 and finger 3 give "24" + "01000000" + "0000000003".
            string content = slash1 + FormatID(id) + slash2;
            string result = cn.SendCommandAndGetResult(content, true, 0, null, 1, 5, 100, true);
            ZkSensorRecord record = ZkSensorRecord.Parse(result);
            if (record.ScanStateZk != ScanStateZk.Not_Found)
            {
                List<byte[]> data1 = new List<byte[]>();
                while (true)
                {
                    byte[] data = new byte[0];
                    // Each template gets up to 10 reads, 50 ms apart; gathering stops as soon as
                    // the last byte collected is 10.
                    for (int failDataLength = 0; failDataLength < DefaultUserInputTimeout; failDataLength++)
                    {
                        byte[] val;
                        cn.GetResult(out val, false, 5, 100, 0, null);
                        if (val.Length != 0)
                        {
                            Array.Resize<byte>(ref data, data.Length + val.Length);
                            Array.Copy(val, 0, data, data.Length - val.Length, val.Length);
                            if (data[data.Length - 1] == DefaultUserInputTimeout)
                            {
                                break;
                            }
                        }
                        Thread.Sleep(50);
                    }
                    // A template that still lacks the final byte after every attempt is reported
                    // with its raw bytes as code page 1252 text.
                    if (data[data.Length - 1] != DefaultUserInputTimeout)
                        throw new InvalidRecordException(Encoding.GetEncoding(1252).GetString(data));
                    Array.Resize(ref data, data.Length - 1);

                    data1.Add(data);

                    // Success marks the last template; any other state makes the loop read the
                    // next status record and another template.
                    if (record.ScanStateZk == ScanStateZk.Success)
                    {
                        break;
                    }
                    result = cn.GetResult(SensorPacketSize);
                    record = ZkSensorRecord.Parse(result);
                }
                return data1;
            }
            return null;
        }

        /// <summary>
        /// Every GetTemplatesEx overload ends here; the command is "89" + FormatID(id), packed size
        /// mode is requested and the resulting packet size is discarded.
        /// </summary>
        private List<byte[]> GetTemplatesEx(int id, int maxPacketSize, int flag, ProgressBar progressBar)
        {
            int _;
            var templates = SendCommandAndGetResultExtendedJustForTemplate("89" + FormatID(id), maxPacketSize, flag, progressBar, true, out _);
            return templates;
        }

        private List<byte[]> GetTemplatesEx(int id, int maxPacketSize)
        {
            return GetTemplatesEx(id, maxPacketSize, 0, null);
        }

        private List<byte[]> GetTemplatesEx(int id, ProgressBar progressBar)
        {
            return GetTemplatesEx(id, ExCommandPacketSize, 0, progressBar);
        }

        private List<byte[]> GetTemplatesEx(int id)
        {
            return GetTemplatesEx(id, ExCommandPacketSize);
        }

        private byte[] GetImage(ProgressBar progressBar)
        {
            return null;
        }

        public byte[] GetImage()
        {
            return GetImage(null);
        }

        private byte[] GetImageEx(int maxPacketSize, ProgressBar progressBar)
        {
            int _;
            // Command byte 0x84 with retryCount 1, so the first failure in either phase ends in
            // InvalidDataInRecordException without a retry.
            return SendCommandAndGetResultExtendedGetImage(0x84, maxPacketSize, 0, progressBar, false, out _, 1);
        }

        public override byte[] ScanImage(ProgressBar progressBar = null)
        {
            // Hands on the default 512, which the image transfer replaces with 2048.
            return ScanImageEx(ExCommandPacketSize, progressBar);
        }

        public byte[] ScanImageEx(int maxPacketSize, ProgressBar progressBar)
        {
            int _;
            // Command byte 0x83 with the default retry count, because retryCount 0 selects
            // RetryCount.
            return SendCommandAndGetResultExtendedGetImage(0x83, maxPacketSize, 0, progressBar, false, out _);
        }

        private byte[] GetImageEx(int maxPacketSize)
        {
            return GetImageEx(maxPacketSize, null);
        }

        private byte[] GetImageEx(ProgressBar progressBar)
        {
            return GetImageEx(ExCommandPacketSize, progressBar);
        }

        public byte[] GetImageEx()
        {
            return GetImageEx(ExCommandPacketSize);
        }

        /// <summary>
        /// Turns hex text into bytes two digits at a time in string order; for example, "0A010000"
        /// gives 0A 01 00 00. An odd trailing digit is ignored because the loop stops before Length
        /// - 1.
        /// </summary>
        private byte[] ConvertLittleEndianToDecimalByteArray(string value)
        {
            Byte[] outByte = new Byte[value.Length / 2];
            int counter = 0;
            for (int i = 0; i < value.Length - 1; i = i + 2)
            {
                outByte[counter] = Convert.ToByte(value.Substring(i, 2), 16);
                counter += 1;
            }
            return outByte;
        }

        /// <summary>
        /// Builds the upload block for EnrollByImage: a 28-byte header of seven 4-byte fields
        /// (width, height, 0, 0, imageFormat - 48, pixel count, 0), then the packed pixels from
        /// offset 0x1C, then a final byte of 10. Each field is the first four bytes decoded from
        /// Format's hex text.
        /// </summary>
        private byte[] ConvertToImageData(Bitmap bitmap, ImageFormat imageFormat)
        {
            var ordinal = bitmap.Width * bitmap.Height;
            byte[] bytes;
            switch (imageFormat)
            {
                case ImageFormat.Binary:
                    // Each size covers the 28-byte header, the pixel data and the final byte, with
                    // Binary one byte larger still. For example, 256 x 288 = 73728 pixels gives
                    // 73728 / 8 + 30 = 9246 bytes for Binary and 73728 + 29 = 73757 for Gray.
                    bytes = new byte[ordinal / 8 + 30];
                    break;

                case ImageFormat.Gray:
                    bytes = new byte[ordinal + 29];
                    break;

                case ImageFormat.Gray4Bit:
                    bytes = new byte[ordinal / 2 + 29];
                    break;

                default:
                    bytes = new byte[ordinal + 29];
                    break;
            }
            byte[] Data = new byte[4];
            var val = Format(bitmap.Width);
            Data = ConvertLittleEndianToDecimalByteArray(val);
            System.Array.Copy(Data, 0, bytes, 0, 4);
            val = Format(bitmap.Height);
            Data = ConvertLittleEndianToDecimalByteArray(val);
            System.Array.Copy(Data, 0, bytes, 4, 4);
            val = Format(0);
            Data = ConvertLittleEndianToDecimalByteArray(val);
            System.Array.Copy(Data, 0, bytes, 8, 4);
            val = Format(0);
            Data = ConvertLittleEndianToDecimalByteArray(val);
            System.Array.Copy(Data, 0, bytes, 12, 4);
            val = Format((int)imageFormat - 48);
            Data = ConvertLittleEndianToDecimalByteArray(val);
            System.Array.Copy(Data, 0, bytes, 16, 4);
            val = Format(ordinal);
            Data = ConvertLittleEndianToDecimalByteArray(val);
            System.Array.Copy(Data, 0, bytes, 20, 4);
            val = Format(0);
            Data = ConvertLittleEndianToDecimalByteArray(val);
            System.Array.Copy(Data, 0, bytes, 24, 4);

            // Pixel data starts right after the 28-byte header.
            var num2 = 0x1c;
            switch (imageFormat)
            {
                case ImageFormat.Binary:
                    {
                        for (int j = 0; j < bitmap.Height; j++)
                        {
                            // Binary packs 8 pixels per byte with the leftmost in the high bit,
                            // setting a bit only where GetPixel equals Color.Black; when the width
                            // is not a multiple of 8, the trailing pixels of each row are skipped.
                            for (int i = 0; i + 8 <= bitmap.Width; i += 8)
                            {
                                byte num3 = 0;
                                for (int k = 0; k < 8; k++)
                                {
                                    num3 = (byte)(num3 << 1);
                                    if (bitmap.GetPixel(i + k, j) == Color.Black) num3 = (byte)(num3 | 1);
                                }
                                bytes[num2] = num3;
                                num2++;
                            }
                        }
                        break;
                    }

                case ImageFormat.Gray:
                    {
                        for (int m = 0; m < bitmap.Height; m++)
                        {
                            for (int n = 0; n < bitmap.Width; n++)
                            {
                                // Gray keeps only the blue channel of each pixel, row by row.
                                bytes[num2] = bitmap.GetPixel(n, m).B;
                                num2++;
                            }
                        }
                        break;
                    }

                case ImageFormat.Gray4Bit:
                    {
                        for (int j = 0; j < bitmap.Height; j++)
                        {
                            int num5 = 0;
                            for (int i = 0; i < (bitmap.Width / 2); i++)
                            {
                                // Gray4Bit keeps the top 4 bits of the blue channel of two
                                // neighbouring pixels, the left one in the high nibble; blue
                                // values 0xAB and 0xCD give 0xAC. An odd last column is dropped.
                                byte num3 = (byte)((byte)(bitmap.GetPixel(num5, j).B & 240));
                                num3 = (byte)((byte)(num3 | (byte)(((byte)(bitmap.GetPixel(num5 + 1, j).B & 240)) >> 4)));
                                bytes[num2] = num3;
                                num5 += 2;
                                num2++;
                            }
                        }
                        break;
                    }
            }
            // The last byte is set to 10, the same final byte that EnrollByTemplate appends to
            // templates.
            bytes[bytes.Length - 1] = (byte)DefaultUserInputTimeout;

            return bytes;
        }

        /// <summary>
        /// Builds "0" + decimal index + "00": 0 gives "0000" and 5 gives "0500", while two-digit
        /// indexes give five characters, for example 10 gives "01000".
        /// </summary>
        private string FormatIndex(int input)
        {
            string Formated = string.Empty;
            Formated = "0";
            Formated += input.ToString();
            Formated += "00";
            return Formated;
        }

        /// <summary>
        /// Returns an 8-digit lowercase hex field with the id's two low bytes in little-endian
        /// order and zero padding: 1 gives "01000000", 0x123 gives "23010000" and 0x1234 gives
        /// "34120000". Ids above 0xFFFF throw ArgumentException. A negative id passes the check and
        /// comes back as eight two's-complement digits, so -1 gives "ffffffff".
        /// </summary>
        protected override string FormatID(int input)
        {
            string Formated = string.Empty;
            Formated = input.ToString();
            string temp = Convert.ToString(input, 16);

            var temp2 = Int32.Parse("FFFF", System.Globalization.NumberStyles.HexNumber);
            var temp1 = Int32.Parse(temp, System.Globalization.NumberStyles.HexNumber);

            if (temp1 > temp2) throw new ArgumentException("Template Id Is Greater Than FFFF");

            if (temp.Length == 1)
            {
                temp = "0" + temp + "00";
            }
            else if (temp.Length == 2)
            {
                temp = temp + "00";
            }
            else if (temp.Length == 3)
            {
                // Three digits: the low byte pair comes first, followed by "0" and the leading
                // digit, so "123" becomes "2301".
                string temp2_2 = temp;
                temp = temp2_2.Substring(1, 2) + "0" + temp2_2.Substring(0, 1);
            }

            else if (temp.Length == 4)
            {
                string temp2_3 = temp;
                temp = temp2_3.Substring(2, 2) +
                       temp2_3.Substring(0, 2);
            }

            // Right padding to 8 digits makes the upper two bytes read as zero.
            if (temp.Length < 8)
            {
                int Content = temp.Length;
                for (int i = 0; i < 8 - Content; i++)
                {
                    temp += "0";
                }
            }

            Formated = MakeLittleEndian(temp);
            return temp;

        }
        /// <summary>
        /// Same encoding as FormatID without the 0xFFFF limit; ids with 5 to 7 hex digits match no
        /// branch and are only right-padded, so 0x12345 gives "12345000".
        /// </summary>
        protected string FormatIdWithoutCheckLength(int input)
        {
            string Formated = string.Empty;
            Formated = input.ToString();
            string temp = Convert.ToString(input, 16);

            var temp1 = Int32.Parse(temp, System.Globalization.NumberStyles.HexNumber);

            if (temp.Length == 1)
            {
                temp = "0" + temp + "00";
            }
            else if (temp.Length == 2)
            {
                temp = temp + "00";
            }
            else if (temp.Length == 3)
            {
                string temp2_2 = temp;
                temp = temp2_2.Substring(1, 2) + "0" + temp2_2.Substring(0, 1);
            }

            else if (temp.Length == 4)
            {
                string temp2_3 = temp;
                temp = temp2_3.Substring(2, 2) +
                       temp2_3.Substring(0, 2);
            }

            if (temp.Length < 8)
            {
                int Content = temp.Length;
                for (int i = 0; i < 8 - Content; i++)
                {
                    temp += "0";
                }
            }

            Formated = MakeLittleEndian(temp);
            return temp;

        }

        /// <summary>
        /// Builds decimal digits in this order: years past 2000 without padding, two-digit month
        /// and day, "00", two-digit hour, minute and second, then "00". A year under ten past 2000
        /// gives a single year digit, which shifts every later field one place.
        /// </summary>
        private string FormatDateTime(DateTime dateTime)
        {
            var toLook = (dateTime.Year - 2000).ToString();
            var temp = dateTime.Month.ToString();


            var output = toLook +
                         temp.PadLeft(2, '0') +
                         dateTime.Day.ToString().PadLeft(2, '0') + "00" +
                         dateTime.Hour.ToString().PadLeft(2, '0') +
                         dateTime.Minute.ToString().PadLeft(2, '0') +
                         dateTime.Second.ToString().PadLeft(2, '0') + "00";
            return output;
        }

        /// <summary>
        /// Writes the value and then persists it: SaveSystemParameters runs only when the write
        /// reports Success, and its own result is not checked.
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

        private ScanStateZk WriteParameter(int id, int value)
        {
            // Write layout: "11", eight zero digits, Format(value), then FormatFlag(id) selecting
            // the parameter.
            var input = "11" + "00000000" + Format(value) + FormatFlag(id);
            string output = cn.SendCommandAndGetResult(input, true, 0, null, 1, 5, 100, true);
            var record = ZkSensorRecord.Parse(output);

            return record.ScanStateZk;
        }

        /// <summary>
        /// The parameter value comes back in the reply's Size field and is cast to int whatever
        /// state the reply reports.
        /// </summary>
        protected override int ReadParameter(int id)
        {
            string input = "13" + "0000000000000000" + FormatFlag(id);
            string output = cn.SendCommandAndGetResult(input, true, 0, null, 1, 5, 100, true);
            var record = ZkSensorRecord.Parse(output);

            return (int)record.Size;
        }

        /// <summary>
        /// With checkResult set, the reply must report Scan_Success. Without it, the command is
        /// only sent and true is returned, leaving any reply unread, which SetBaudRate uses before
        /// it switches the local rate.
        /// </summary>
        private bool ResetModule(bool checkResult)
        {
            string input = "D0" + "00000000" + "00000000" + "00" + "00";
            if (checkResult)
            {
                string output = cn.SendCommandAndGetResult(input, true, 0, null, 1, 5, 100, true);
                var record = ZkSensorRecord.Parse(output);
                return record.ScanStateZk == ScanStateZk.Scan_Success;
            }
            cn.SendCommand(input);
            return true;
        }

        /// <summary>
        /// Polls IsBusy until a call returns without throwing, retrying every 50 ms for up to
        /// cn.ReadTimeout milliseconds per round and for at most cn.RetryCount rounds. true means
        /// one call succeeded, and the busy value itself is not used.
        /// </summary>
        private bool WaitForSensorToBeReady()
        {
            var res = false;
            for (int i = 0; i < cn.RetryCount; i++)
            {
                int num2 = Environment.TickCount;
                while (true)
                {
                    try
                    {
                        var flag = IsBusy();
                        res = true;
                        break;
                    }
                    catch (Exception exception)
                    {
                    }
                    var timedOut = false;
                    int num3 = Environment.TickCount;
                    // Elapsed time is measured with Environment.TickCount; the else branch covers
                    // a count that went down between readings, and equal readings leave timedOut
                    // false.
                    if (num3 > num2) timedOut = (num3 - num2) >= cn.ReadTimeout;
                    else if (num3 < num2) timedOut = ((Int32.MaxValue - num2) + num3) >= cn.ReadTimeout;
                    if (timedOut)
                    {
                        break;
                    }
                    Thread.Sleep(50);
                }
                if (res)
                {
                    break;
                }
            }
            return res;
        }

        /// <summary>
        /// Result in milliseconds: user seconds times 1000 plus the current read timeout, so 30 s
        /// and 2000 ms give 32000. Callers compute it while cn.ReadTimeout still holds the normal
        /// value, so the long timeout is not added twice.
        /// </summary>
        private int GetUserInputTimeout()
        {
            return (_userInputTimeout * 1000) + cn.ReadTimeout;
        }

        private void LoadSensorType()
        {
            // Parameter 104's value is cast directly to SensorType.
            SensorType = (SensorType)ReadParameter(104);
        }
        /// <summary>
        /// Reads parameter 110 and builds SensorVersion from single characters of the raw reply
        /// string. Character 9 selects the first two-digit part, character 6 the second, and
        /// characters 8 and 7 form _firmwareVer. For example, characters 6 to 9 reading "B12A" add
        /// "30" and "10" and give firmware "2.1". A non-Success reply empties SensorVersion but
        /// leaves _firmwareVer unchanged.
        /// </summary>
        private void LoadVersion()
        {
            var input = "13" + "0000000000000000" + FormatFlag(110);
            string output = cn.SendCommandAndGetResult(input, true, 0, null, 1, 5, 100, true);
            var record = ZkSensorRecord.Parse(output);
            if (record.ScanStateZk == ScanStateZk.Success)
            {
                var sensorVer = "SFM";
                switch (output[9])
                {
                    case 'A':
                        sensorVer += "30"; break;
                    case 'B':
                        sensorVer += "35"; break;
                }
                switch (output[6])
                {
                    case 'A':
                        sensorVer += "00"; break;
                    case 'B':
                        sensorVer += "10"; break;
                    case 'C':
                        sensorVer += "20"; break;
                    case 'D':
                        sensorVer += "30"; break;
                    case 'E':
                        sensorVer += "40"; break;
                    case 'F':
                        sensorVer += "50"; break;
                }
                _firmwareVer = output[8] + "." + output[7];
                sensorVer = sensorVer + " V" + _firmwareVer;
                SensorVersion = sensorVer;
            }
            else
                SensorVersion = String.Empty;
        }

        #endregion Private Methods

        #region Public methods
        /// <summary>
        /// Cancels The Running Command
        /// </summary>
        /// <returns> SensorRecord Result</returns>
        public override SensorRecord CancelCommand()
        {
            return null;
        }

        /// <summary>
        /// Get Status If Sensor Is Busy Or Not
        /// </summary>
        /// <returns> Sensor Is Busy Or Not</returns>
        public override bool IsBusy()
        {
            return false;
        }

        /// <summary>
        /// Enrolls A Fingerprint Into The Sensor Sensor
        /// </summary>
        /// <param name="id">input id</param>
        /// <param name="enrollOption">Enroll Options</param>
        /// <returns> Information About Enroll(SensorRecord)</returns>
        public override SensorRecord EnrollByScan(int id, EnrollOptions enrollOption)
        {
            return null;
        }

        /// <summary>
        /// Enroll FingerPrint Image On FingerPrint Sensor
        /// </summary>
        /// <param name="id">Input id</param>
        /// <param name="enrollOption">Enroll Options</param>
        /// <param name="bitmap">Image</param>
        /// <param name="imageFormat">Image Format</param>
        /// <returns> Information About Enroll(SensorRecord)</returns>
        public override SensorRecord EnrollByImage(int id, EnrollOptions enrollOption, Bitmap bitmap, ImageFormat imageFormat)
        {
            // The bitmap is encoded by ConvertToImageData into the header, pixel and final-byte
            // block and then sent through the byte overload.
            var imageData = ConvertToImageData(bitmap, imageFormat);
            return EnrollByImage(id, enrollOption, imageData);
        }

        /// <summary>
        /// Maps the enroll option to a two-character operation code and announces the upload with
        /// "80", FormatID(id) and Format(imageData.Length - 1). It then sends the block and waits,
        /// under the user-input timeout, for one 13-byte status record. The announced length leaves
        /// out the last byte, which ConvertToImageData sets to 10.
        /// </summary>
        public override SensorRecord EnrollByImage(int id, EnrollOptions enrollOption, byte[] imageData)
        {
            var option = enrollOption.ToEnrollOptionsZk();
            var operation = string.Empty;

            // Options without a mapping fall back to "00".
            switch (option)
            {
                case EnrollOptionsZk.Add_New:
                    operation = "71";
                    break;

                case EnrollOptionsZk.Auto_ID:
                    operation = "79";
                    break;

                case EnrollOptionsZk.CHECK_FINGER:
                    operation = "84";
                    break;

                case EnrollOptionsZk.Check_ID:
                    operation = "70";
                    break;

                case EnrollOptionsZk.CHECK_FINGER_AUTO_ID:
                    operation = "85";
                    break;
                case EnrollOptionsZk.ADD_DURESS:
                    operation = "92";
                    break;
                default:
                    operation = "00";
                    break;
            }

            string userId1 = FormatID(id);
            var slash = "80" + userId1 + Format(imageData.Length - 1) + operation;
            cn.SendCommand(slash);
            cn.SendData(imageData, false);

            var temp = cn.ReadTimeout;
            // The long timeout applies only to the status read and is restored on both paths
            // before the record is parsed.
            cn.ReadTimeout = GetUserInputTimeout();

            byte[] data;
            ZkSensorRecord record;

            try
            {
                string output = cn.GetResult(out data, SensorPacketSize);

                cn.ReadTimeout = temp;
            }
            catch
            {
                cn.ReadTimeout = temp;
                throw;
            }

            // The record is parsed from the raw bytes rather than from the returned string.
            record = ZkSensorRecord.Parse(data);
            return record.ConvertToSensorRecord();
        }
        /// <summary>
        /// Compares The Current Finger Print Which Placed On Sensor With All Sensor Templates
        /// </summary>
        /// <returns> If Finger Print Found Its ID Otherwise It Returns Status Of Not Found</returns>
        public override SensorRecord Identify()
        {
            return null;
        }

        /// <summary>
        /// Verifies Place FingerPrint On Sensor With The Specified Template
        /// </summary>
        /// <param name="id">The Id That Want To Be Compared With The FingerPrint</param>
        /// <returns> If Finger Print Match With The Given Id It Returns Match, Otherwise Returns Not Found</returns>
        public override SensorRecord Verify(int id)
        {
            // The command is "18" + FormatID(id) + ten zero digits, so id 1 gives
            // "18010000000000000000". Sending it through the user-input helper means a cancelled
            // wait runs that helper's cancel exchange before the exception reaches the caller.
            string userId = FormatID(id);
            string command = "18" + userId + "0000000000";
            var result = SendCommandAndGetResultWithUserInputTimeout(command, SensorPacketSize);
            var record = ZkSensorRecord.Parse(result);
            return record.ConvertToSensorRecord();
        }

        /// <summary>
        /// Delete Current FingerPrint From Sensor
        /// </summary>
        /// <returns> Information About Deletion(SensorRecord)</returns>
        public override SensorRecord DeleteByScan()
        {
            // A fixed command sent with the normal timeout, unlike Verify's user-input timeout.
            const string command = "2E" + "00000000" + "00000000" + "00";
            string output = cn.SendCommandAndGetResult(command, true, 0, null, 1, 5, 100, true);
            var record = ZkSensorRecord.Parse(output);
            return record.ConvertToSensorRecord();
        }

        /// <summary>
        /// Delete A FingerPrint From Sensor With Giving Id
        /// </summary>
        /// <param name="id"> FingerPrint Id To Delete</param>
        /// <returns> Information About Deletion (SensorRecord)</returns>
        public override SensorRecord DeleteByID(int id)
        {
            var userId1 = FormatID(id);
            // Same id layout as Verify with command "F3"; FormatID throws ArgumentException for
            // ids above 0xFFFF before anything is sent.
            string command = "F3" + userId1 + "0000000000";
            string result = cn.SendCommandAndGetResult(command, true, 0, null, 1, 5, 100, true);
            var record = ZkSensorRecord.Parse(result);
            return record.ConvertToSensorRecord();
        }

        /// <summary>
        /// Delete A FingerPrint Template From Sensor With Giving Id And Index
        /// </summary>
        /// <param name="id">FingerPrint Id</param>
        /// <param name="index">FingerPrint Index</param>
        /// <returns> Information Aboue Deletion (SensorRecord)</returns>
        public override SensorRecord DeleteTemplate(int id, int index)
        {
            return null;
        }

        /// <summary>
        /// Delete FingerPrint Templates From Sensor
        /// </summary>
        /// <param name="id">The id That want to delete its finger prints</param>
        /// <param name="template">The template which is to be deleted.</param>
        /// <returns>Information About Deletion</returns>
        public override SensorRecord DeleteTemplate(int id, byte[] template)
        {
            return null;
        }

        /// <summary>
        /// Delete All Users Template From Sensor
        /// </summary>
        /// <returns>Information about deletion</returns>
        public override SensorRecord DeleteAllTemplates()
        {
            return null;
        }

        /// <summary>
        /// Delete All Users From Sensor
        /// </summary>
        /// <returns> Information About Deletion</returns>
        public override SensorRecord DeleteAllUsers()
        {
            return null;
        }

        public override List<SensorUserZk> GetUserIDList()
        {
            return GetUserIDList(null);
        }

        public override List<byte[]> GetUserTemplates(int id, ProgressBar progressBar)
        {
            List<byte[]> list;
            // Goes through the fixed-length template reader, so a Size of 0 yields null and
            // HelperForTwoPartFields decides how many templates are listed.
            list = GetTemplatesEx(id, progressBar);
            return list;
        }

        public override List<byte[]> GetUserTemplates(int id)
        {
            return GetUserTemplates(id, null);
        }

        public override int GetEnrolledFingerprintTemplatesCount()
        {
            return ReadParameter(115);
        }

        public override int GetAvailableFingerprintTemplatesCount()
        {
            return ReadParameter(116);
        }
        /// <summary>
        /// The Total Number Of Templates That Has Been Save For A User
        /// </summary>
        /// <param name="id">The Id Of The User</param>
        /// <returns> Number Of User Templates</returns>
        public override int GetUserTemplatesCount(int id)
        {
            // Maps the state to a count: Not_Found gives 0, Exist_ID gives the count held in Size,
            // and any other state gives -1, which callers must treat as an error.
            var userid = FormatID(id);
            var intput = "19" + userid + "0000000000";
            string output = cn.SendCommandAndGetResult(intput, true, 0, null, 1, 5, 100, true);
            var record = ZkSensorRecord.Parse(output);
            if (record.ScanStateZk == ScanStateZk.Not_Found) return 0;
            if (record.ScanStateZk == ScanStateZk.Exist_ID) return (int)record.Size;
            return -1;
        }

        /// <summary>
        /// Enroll FingerPrint Template To The Sensor With Giving Id
        /// </summary>
        /// <param name="id">SensorInput id</param>
        /// <param name="template"> FingerPrint Template</param>
        /// <param name="enrollOption">Enroll Options</param>
        /// <returns> Information About Enroll(FingerPrintRecord)</returns>
        public override SensorRecord EnrollByTemplate(int id, byte[] template, EnrollOptions enrollOption)
        {
            // Sends "17" + FormatID(id) + Format(template.Length) + operation, then the template
            // with a final byte of 10. The length is announced before the byte is added, so a
            // 1664-byte template is announced as 1664 and 1665 bytes are sent. Array.Resize
            // allocates a new array here, so the caller's template is left unchanged.
            var option = enrollOption.ToEnrollOptionsZk();
            string operation;
            switch (option)
            {
                case EnrollOptionsZk.Add_New:
                    operation = "71";
                    break;

                case EnrollOptionsZk.Auto_ID:
                    operation = "79";
                    break;

                case EnrollOptionsZk.CHECK_FINGER:
                    operation = "84";
                    break;

                case EnrollOptionsZk.Check_ID:
                    operation = "70";
                    break;

                case EnrollOptionsZk.CHECK_FINGER_AUTO_ID:
                    operation = "85";
                    break;
                case EnrollOptionsZk.ADD_DURESS:
                    operation = "92";
                    break;
                default:
                    operation = "00";
                    break;
            }

            var x1 = template;
            var userId1 = FormatID(id);

            var temp = Format(x1.Length);
            string slash = "17" + userId1 + temp + operation;
            Array.Resize(ref x1, x1.Length + 1);
            x1[x1.Length - 1] = DefaultUserInputTimeout;
            cn.SendCommand(slash, true, true, true);
            cn.SendData(x1, true);
            byte[] data;
            // The status record is read through the polling overload, and Parse works on its
            // string result.
            var record2 = ZkSensorRecord.Parse(cn.GetResult(out data, true, 30, 100, 0, null));

            return record2.ConvertToSensorRecord();
        }

        /// <summary>
        /// Two-phase upload with control code 0x87, rendered "87". The first command announces the
        /// id, template length and operation. Only a Success or Scan_Success reply leads to a
        /// second header followed by the template with a 4-byte checksum. Two status reads follow
        /// and the second is returned; any other first reply returns null.
        /// </summary>
        public override SensorRecord EnrollByTemplateEx(int id, byte[] template, EnrollOptions enrollOption)
        {
            var option = enrollOption.ToEnrollOptionsZk();
            string operation;
            switch (option)
            {
                case EnrollOptionsZk.Add_New:
                    operation = "71";
                    break;

                case EnrollOptionsZk.Auto_ID:
                    operation = "79";
                    break;

                case EnrollOptionsZk.CHECK_FINGER:
                    operation = "84";
                    break;

                case EnrollOptionsZk.Check_ID:
                    operation = "70";
                    break;

                case EnrollOptionsZk.CHECK_FINGER_AUTO_ID:
                    operation = "85";
                    break;
                case EnrollOptionsZk.ADD_DURESS:
                    operation = "92";
                    break;
                default:
                    operation = "00";
                    break;
            }

            var x1 = template;

            int ctrlCode = 0x87;
            // FormatID also encodes the length here, so a template longer than 0xFFFF bytes throws
            // ArgumentException before anything is sent.
            string slash = Convert.ToString(ctrlCode, 16)
                           + FormatID(id)
                           + FormatID(x1.Length)
                           + operation;

            // After the checksum is appended, x1.Length - 4 in the second header is again the
            // original template length.
            x1 = CalculateCheckSumAndAttachToArray(x1);
            var result1 = cn.SendCommandAndGetResult(slash, true, 0, null, 1, 5, 100, true);
            var compFin = ZkSensorRecord.Parse(result1).ScanStateZk;
            if (compFin == ScanStateZk.Success || compFin == ScanStateZk.Scan_Success)
            {
                // Second header: "87" + "0000" + "0100" + FormatID(length) + "00"; a 1664-byte
                // template gives FormatID(1664) = "80060000".
                slash = Convert.ToString(ctrlCode, 16)
                              + FormatID(0).Substring(0, 4)
                              + FormatID(1).Substring(0, 4)
                              + FormatID(x1.Length - 4)
                              + "00";
                cn.SendCommand(slash);
                cn.SendData(x1, false);

                byte[] data;
                // The first status reply is read and discarded; only the second is parsed and
                // returned.
                cn.GetResult(out data, true, 30, 100, 0, null);
                var result = cn.GetResult(out data, true, 30, 100, 0, null);
                var record2 = ZkSensorRecord.Parse(result);

                return record2.ConvertToSensorRecord();
            }
            return null;
        }

        /// <summary>
        /// Appends the sum of all bytes as a 4-byte int in BitConverter's byte order, so 01 02 03
        /// gets 06 00 00 00 on a little-endian machine. The signed sum could only wrap beyond about
        /// 8.4 million bytes of 0xFF. Array.Resize allocates a new array, so the input array is
        /// left unchanged.
        /// </summary>
        private byte[] CalculateCheckSumAndAttachToArray(byte[] inputArray)
        {
            int checkSum = 0;
            for (int i = 0; i < inputArray.Length; i++)
                checkSum += inputArray[i];
            var checkSumArray = BitConverter.GetBytes(checkSum);
            System.Array.Resize(ref inputArray, inputArray.Length + 4);
            System.Array.Copy(checkSumArray, 0, inputArray, inputArray.Length - 4, 4);
            return inputArray;
        }

        public override byte[] GetFingerPrintImage(ProgressBar progressBar)
        {
            var success = false;
            byte[] image = null;
            if (success == false)
            {
                image = GetImageEx(progressBar);
                success = true;
            }
            if (success && image != null)
                return image;
            return null;
        }

        public override byte[] GetFingerPrintImage()
        {
            return GetFingerPrintImage(null);
        }

        public override ImageFormat GetImageFormat()
        {
            return (ImageFormat)ReadParameter(108);
        }

        public override bool SetImageFormat(ImageFormat format)
        {
            return WriteParameter(108, (int)format) == ScanStateZk.Success;
        }

        /// <summary>
        /// Rounds the request down to a supported rate and its code character: 50000 becomes 38400
        /// with '3', and anything below 19200, including 0 or negative values, becomes 9600 with
        /// '1'. The character reaches SaveParameter as its numeric value, 49 to 53, the same values
        /// GetBaudRate maps back.
        /// </summary>
        public override bool SetBaudRate(int baudRate)
        {
            var i = '1';
            if (!(baudRate < 115200))
            {
                baudRate = 115200;
                i = '5';
            }
            else if (!(baudRate < 57600))
            {
                baudRate = 57600;
                i = '4';
            }
            else if (!(baudRate < 38400))
            {
                baudRate = 38400;
                i = '3';
            }
            else if (!(baudRate < 19200))
            {
                baudRate = 19200;
                i = '2';
            }
            else
            {
                baudRate = 9600;
                i = '1';
            }

            // Order matters: the code is written and saved at the old rate, the module is reset
            // without reading a reply, and only then is the local rate switched and the device
            // polled. The polling result does not change the returned true.
            if (SaveParameter(113, i))
            {
                ResetModule(false);
                cn.BaudRate = baudRate;
                WaitForSensorToBeReady();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reverse of the codes written by SetBaudRate: 49 to 53 map to 9600 through 115200, and
        /// any other value maps to 0.
        /// </summary>
        public int GetBaudRate()
        {
            int num;
            switch (ReadParameter(113))
            {
                case 49:
                    num = 9600;
                    break;

                case 50:
                    num = 19200;
                    break;

                case 51:
                    num = 38400;
                    break;

                case 52:
                    num = 57600;
                    break;

                case 53:
                    num = 115200;
                    break;

                default:
                    num = 0;
                    break;
            }
            return num;
        }

        /// <summary>
        /// Tries each rate in the listed order, calling IsBusy up to cn.RetryCount times per rate.
        /// The first call that does not throw returns that rate, and 0 means no rate answered.
        /// </summary>
        public override int FindBaudRate()
        {
            var numArray = new[] { 57600, 9600, 115200, 38400, 19200 };
            for (int i = 0; i < numArray.Length; i++)
            {
                cn.BaudRate = numArray[i];
                for (int j = 1; ; j++)
                {
                    try
                    {
                        var flag = IsBusy();
                        return numArray[i];
                    }
                    catch
                    {
                        if (j == cn.RetryCount)
                            break;
                    }
                }
            }
            return 0;
        }

        public override void Restart()
        {
            // The reset waits for its reply, although the result is not used; readiness polling
            // and a 100 ms pause follow.
            ResetModule(true);
            WaitForSensorToBeReady();
            Thread.Sleep(100);
        }

        /// <summary>
        /// Accepts 1 to 20 seconds and writes timeOut + 48 to parameter 98, so 5 is written as 53.
        /// The local value used by GetUserInputTimeout changes only when the write reports Success,
        /// and out-of-range values return false without contacting the device.
        /// </summary>
        public override bool SetUserInputTimeout(int timeOut)
        {
            if (timeOut >= 1 && timeOut <= 20)
            {
                if (WriteParameter(98, timeOut + 48) == ScanStateZk.Success)
                {
                    _userInputTimeout = timeOut;
                    return true;
                }
                return false;
            }
            return false;
        }

        public override bool GetFreeScanState()
        {
            return false;
        }

        public override bool SetFreeScanState(bool enable)
        {
            return false;
        }

        public override SensorEnrollMode GetEnrollMode()
        {
            return (SensorEnrollMode)ReadParameter(101);
        }

        /// <summary>
        /// Reads the same parameter 101 as GetEnrollMode but casts it to the device-specific enum.
        /// </summary>
        public SensorEnrollModeZk GetRegistrationMode()
        {
            return (SensorEnrollModeZk)ReadParameter(101);
        }

        public override bool SetEnrollMode(SensorEnrollMode enrollMode)
        {
            return WriteParameter(101, (int)enrollMode) == ScanStateZk.Success;
        }

        public override FastMode GetFastMode()
        {
            return (FastMode)ReadParameter(147);
        }

        public override bool SetFastMode(FastMode fastMode)
        {
            return WriteParameter(147, (int)fastMode) == ScanStateZk.Success;
        }

        public override EnrollDisplacementMode GetEnrollDisplacementMode()
        {
            return (EnrollDisplacementMode)ReadParameter(138);
        }

        public override bool SetEnrollDisplacementMode(EnrollDisplacementMode enrollDisplacementMode)
        {
            return WriteParameter(138, (int)enrollDisplacementMode) == ScanStateZk.Success;
        }

        public override FreeScanDelayMode GetFreeScanDelayMode()
        {
            return (FreeScanDelayMode)ReadParameter(145);
        }

        public override bool SetFreeScanDelaytMode(FreeScanDelayMode freeScanDelayMode)
        {
            return WriteParameter(145, (int)freeScanDelayMode) == ScanStateZk.Success;
        }

        public override MatchingTimeoutMode GetMatchingTimeoutMode()
        {
            return (MatchingTimeoutMode)ReadParameter(136);
        }

        public override bool SetMatchingTimeoutMode(MatchingTimeoutMode matchingTimeoutMode)
        {
            return WriteParameter(136, (int)matchingTimeoutMode) == ScanStateZk.Success;
        }

        public override RotateImageMode GetRotateImageMode()
        {
            return (RotateImageMode)ReadParameter(119);
        }

        public override bool SetRotateImage(RotateImageMode rotateImageMode)
        {
            return false;
        }

        public override LighteningCondition GetLighteningCondition()
        {
            return (LighteningCondition)ReadParameter(144);
        }

        public override bool SetLighteningCondition(LighteningCondition lightMode)
        {
            return WriteParameter(144, (int)lightMode) == ScanStateZk.Success;
        }

        /// <summary>
        /// Determine If Any User Is Enrolled On Sensor Finger Print Templates
        /// </summary>
        /// <returns> Empty Or Not</returns>
        public override bool IsEmpty()
        {
            // Empty means the count read from parameter 115 equals zero.
            return GetEnrolledFingerprintTemplatesCount() == 0;
        }

        public int GetNumberOfRegisteredUsers()
        {
            return ReadParameter(122);
        }

        public override byte[] GetUserTemplate(int id, int templateIndex)
        {
            return GetUserTemplate(id, templateIndex, null);
        }

        public override byte[] GetUserTemplate(int id, int templateIndex, ProgressBar progressBar)
        {
            return GetUserTemplate(id, templateIndex, ExCommandPacketSize, progressBar);
        }

        /// <summary>
        /// Returns element 0 of the list that GetTemplates reads for that finger index.
        /// </summary>
        public override byte[] GetUserTemplate(int id, int templateIndex, int maxPacketSize, ProgressBar progressBar)
        {
            return GetTemplates(id, templateIndex)[0];
        }

        public override byte[] GetUserTemplate(int id, int templateIndex, int maxPacketSize)
        {
            return GetUserTemplate(id, templateIndex, maxPacketSize, null);
        }

        /// <summary>
        /// Reads users in packet form. After a Success reply, one record gives the packet count
        /// through Param, and the next read's bytes become the user data. A request carrying the
        /// total, the packet number and "83" is then sent for each packet from 1 to the total.
        /// result stays an empty list unless the first reply is Success.
        /// </summary>
        public override SensorRecord ReadAllUsers(out List<SensorUserZk> result)
        {
            result = new List<SensorUserZk>();
            string input = "A0" + Format(0) + Format(0) + FormatFlag(0);
            string output = cn.SendCommandAndGetResult(input, true, 0, null, 1, 5, 100, true);
            var record = ZkSensorRecord.Parse(output);
            if (record.ScanStateZk == ScanStateZk.Success)
            {
                byte[] data;
                cn.GetResult(out data, true, 5, 100, 0, null);
                // Encoding.Default is the system ANSI code page on .NET Framework and UTF-8 on
                // .NET Core, which affects how these bytes become the string passed to Parse.
                var record2 = ZkSensorRecord.Parse(Encoding.Default.GetString(data));

                byte[] data2;
                cn.GetResult(out data2, true, 5, 100, 0, null);
                var totalPackets = Convert.ToInt32(record2.Param);
                for (var packetCount = 1; packetCount <= totalPackets; packetCount++)
                {
                    var sendCommand = "A0" + FormatID(totalPackets) + FormatID(packetCount) + "83";
                    output = cn.SendCommandAndGetResult(sendCommand, true, 0, null, 1, 5, 100, true);
                    if (output != null)
                        record2 = ZkSensorRecord.Parse(output);
                }
                // Only data2, the bytes of the first read after the description record, is handed
                // to SensorUserZk.GetUsers.
                result = SensorUserZk.GetUsers(data2);
            }

            return record.ConvertToSensorRecord();
        }

        public override byte[] GetTemplateEx(int userId, int fingerIndex)
        {
            int _;
            // Command 0x89 with retryCount 1, so the first failure throws; ExCommandPacketSize is
            // replaced by 2048 inside the transfer.
            return SendCommandAndGetResultExtendedGetTemplate(0x89, userId, fingerIndex, ExCommandPacketSize, 1, null, false, out _, 1);
        }

        /// <summary>
        /// Save System Params On Sensor (Flash)
        /// </summary>
        /// <returns> Status Of Save</returns>
        public override ScanState SaveSystemParameters()
        {
            // Persists the settings; SaveParameter calls it after a successful write, and the
            // device state is converted to the shared ScanState.
            const string command = "12" + "00000000" + "00000000" + "00";
            var result = cn.SendCommandAndGetResult(command, true, 0, null, 1, 5, 100, true);
            var record = ZkSensorRecord.Parse(result);
            return record.ScanStateZk.ToScanState();
        }

        public override bool SetDateTime(DateTime dateTime)
        {
            // The command is "4a" in lowercase plus the date-time digits, right-padded with '0' to
            // 20 characters; PadRight never shortens a longer string.
            var command = "4a" + FormatDateTime(dateTime).PadRight(20, '0');
            string ret = cn.SendCommandAndGetResult(command, true, 0, null, 1, 5, 100, true);
            var record = ZkSensorRecord.Parse(ret);
            if (record.ScanStateZk == ScanStateZk.Success)
                return true;
            else return false;
        }

        #endregion
    }
}
