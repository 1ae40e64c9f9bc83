/*
 * Reads stored events from a guard device over a serial or TCP link, either one at a time or in
 * bulk, and turns them into Record objects plus a list of raw events the code does not accept as
 * records. GetRecordAsync alternates GetRecord and IncrementPointer commands until the device
 * answers with an empty status. The bulk readers build a six-byte BulkGetEvent command (command
 * id, three pointer bytes, two count bytes) and parse replies as one leading byte followed by
 * 8-byte events. The Dump overloads and DumpAsync variants choose the send routine and the split
 * into chunks, and the public dump entry points pick a variant from IsGuardE3 and
 * HasSerialBasedPacketGaurdE3. The receive handlers append incoming bytes to _recievedBytesStorage
 * under _recieveDataListLock and cut 0x7e-delimited frames out of it into _recieveDataList for the
 * readers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
namespace TorleTor
{
    public partial class NewGuardE3 : Device
    {
        /// <summary>
        /// Returns true whenever the loop ends on an empty status, with every raw event in events
        /// and only the Record-typed ones parsed into records. Any failure is logged, the link is
        /// disconnected, and the exception is rethrown.
        /// </summary>
        public bool GetRecordAsync(out List<byte[]> events, out List<Record> records)
        {
            records = new List<Record>();
            events = new List<byte[]>();

            
            try
            {
                bool incrementPointer = false;
                // When the device already reports empty, no command is sent and both lists come
                // back empty.
                bool isEmpty = IsEmpty();
                
                while (!isEmpty)
                {
                    Logger.Log(TraceEventType.Verbose,
                        incrementPointer ? "IncrementPointer" : "GetRecordAsync");

                    byte[] responsePacket;

                    // Fixed to GuardE3
                    SendCommandAndGetHdlcResult
                    (
                        incrementPointer
                            ? new byte[] {(byte) CommandId.IncrementPointer}
                            : new byte[] {(byte) CommandId.GetRecord}, out responsePacket,
                        true, 1, 5, 100, false
                    );

                    // An IncrementPointer reply must be exactly one byte holding Success or
                    // Failed. Anything else throws before the general checks below run.
                    if (incrementPointer)
                    {
                        if (responsePacket == null || responsePacket.Length == 0)
                            throw ExceptionHelper("IncrementPointer");
                        if (responsePacket.Length != 1)
                            throw new InvalidRecordException("IncrementPointer : Invalid Received Packet");
                        if (responsePacket[0] != (byte) ResponseId.Success
                            && responsePacket[0] != (byte) ResponseId.Failed)
                            throw new InvalidRecordException("IncrementPointer : Invalid Received Packet");
                    }

                    // Both command kinds must return at least one byte, or ExceptionHelper
                    // supplies the exception to throw.
                    if (responsePacket == null || responsePacket.Length == 0)
                        throw ExceptionHelper("GetRecordAsync");
                    // A multi-byte reply is a run of fixed-size events. For example, a reply of 3
                    // × HdlcRecordLen bytes yields three events, and any length not divisible by
                    // HdlcRecordLen is rejected.
                    if (responsePacket.Length > 1)
                    {
                        // Fixed to GuardE3
                        if (responsePacket.Length%HdlcRecordLen != 0)
                            throw new InvalidRecordException("GetRecordAsync : Invalid Received Packet");

                        int startIndex = 0;
                        
                        while (startIndex < responsePacket.Length)
                        {
                            var currentEvent = new byte[HdlcRecordLen];
                            Array.Copy(responsePacket, startIndex, currentEvent, 0, HdlcRecordLen);
                            // Every event is kept in events, whatever its type. Only events typed
                            // Record are parsed into records.
                            events.Add(currentEvent);

                            // Fixed to GuardE3
                            var eventType = GetEventType(currentEvent);

                            if (eventType == NewGuardE3EventType.Record)
                            {
                                // Fixed to GuardE3
                                var recordBytes = currentEvent;
                                
                                var record = ProccessRecordData(recordBytes);
                                records.Add(record);
                            }

                            startIndex += HdlcRecordLen;
                        }

                        // Any multi-byte reply clears the empty-status flag, which the code keeps
                        // as _lastGetRecordIsEmptyStatus.
                        _lastGetRecordIsEmptyStatus = false;
                    }

                    // Fixed to GuardE3
                    else if (responsePacket.Length == 1 && responsePacket[0] == (byte) NewGuardE3Response.EmptyStatus)
                    {
                        // A single EmptyStatus byte ends the loop. Other single-byte replies leave
                        // the loop running.
                        _lastGetRecordIsEmptyStatus = true;
                        isEmpty = true;
                    }

                    // Flipping the flag makes the commands alternate: GetRecord, IncrementPointer,
                    // GetRecord, and so on.
                    incrementPointer = !incrementPointer;
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect(true);
                throw;
            }
            finally
            {
                // Runs on success and on exception, so command mode is always cleared when this
                // method exits.
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Requests count events starting at pointer and collects the reply packets by their
        /// leading index byte. Record events go into the result, Empty events are dropped, and
        /// every other event is appended to the caller's badRecords list.
        /// </summary>
        public List<Record> BulkGetEvent(long pointer, int count, ref List<byte[]> badRecords)
        {
            var result = new List<Record>();

            // A repeater gets an empty result and no command is sent.
            if (IsRepeater) return result;

            // Fixed to GuardE3
            var command = new byte[6];
            command[0] = (byte) CommandId.BulkGetEvent;
            // Fixed to GuardE3
            var pointerBytes = Hdlc.Int64ToBytes(pointer);
            // Only the first three bytes of the converted pointer and the first two bytes of the
            // converted count go into the command, so larger values are cut off to those bytes.
            Array.Copy(pointerBytes, 0, command, 1, 3);
            // Fixed to GuardE3

            var countBytes = Hdlc.Int64ToBytes(count);
            Array.Copy(countBytes, 0, command, 4, 2);

            // This is the number of reply packets expected. With MaxEventCountDump = 10, a count
            // of 25 gives 2 packets plus 1 for the remainder, which is 3 packets (indexes 0 to 2).
            // A count of 0 is raised to 1.
            var maxPacketIndex = count/MaxEventCountDump;
            if (count%MaxEventCountDump != 0)
                maxPacketIndex++;
            if (maxPacketIndex == 0)
                maxPacketIndex = 1;

            byte[] frame;
            SendCommandAndGetHdlcResult(command, out frame, true, 1, 50, 100, false);

            // The first reply must hold at least the index byte.
            if (frame.Length < 1)
                throw ExceptionHelper("BulkGetEvent recieve Data ");
            // Starting at -1 means the first packet accepted must carry index 0.
            int lastPacketIndex = -1;
            int currentPacketIndex = frame[0];

            // The loop keeps going while frames are still queued in _recieveDataList or the
            // current frame has bytes.
            while (_recieveDataList.Count > 0 || frame.Length != 0)
            {
                // Only the packet directly after the last accepted one is parsed. A repeated or
                // skipped index is ignored, and the loop asks for the expected one again.
                if (currentPacketIndex == lastPacketIndex + 1)
                {
                    // Events start after the index byte and are 8 bytes each.
                    for (var i = 1; i < frame.Length; i += 8)
                    {
                        var eventBytes = new byte[8];
                        Array.Copy(frame, i, eventBytes, 0, 8);

                        // Fixed to GuardE3
                        var eventType = GetEventType(eventBytes);

                        if (eventType == NewGuardE3EventType.Record)
                        {
                            // Fixed to GuardE3
                            result.Add(ProccessRecordData(eventBytes));
                        }
                        else if (eventType != NewGuardE3EventType.Empty)
                            badRecords.Add(eventBytes);
                    }
                    lastPacketIndex = currentPacketIndex;
                }

                // The method stops once the packet at index maxPacketIndex - 1 has been accepted,
                // for example index 2 when 3 packets are expected.
                if (lastPacketIndex == maxPacketIndex - 1)
                {
                    break;
                }

                // Up to three attempts are made to fetch the next packet. The byte array passed
                // holds the expected index, lastPacketIndex + 1, and Convert.ToByte throws if that
                // index is above 255.
                for (int retryIndex = 0; retryIndex < 3; retryIndex++)
                {
                    GetResult(out frame, 30, 100, currentPacketIndex,
                        new[] {Convert.ToByte(lastPacketIndex + 1)});
                    // A frame longer than one byte carries events, so the retries end. A shorter
                    // one waits 50 ms before the next attempt.
                    if (frame.Length > 1)
                    {
                        break;
                    }
                    Thread.Sleep(50);
                }

                // An empty frame after the retries flushes the port and returns the events
                // gathered so far.
                if (frame.Length < 1)
                {
                    FlushSerialPort();
                    break;
                }
                currentPacketIndex = frame[0];
            }

            // Command mode is cleared here on the normal return path only.
            IsCommandMode = false;
            return result;
        }

        /// <summary>
        /// Dump between two times.
        /// </summary>
        public bool Dump(DateTime fromDate, DateTime toDate, out List<byte[]> badRecords, out List<Record> records)
        {
            try
            {
                badRecords = new List<byte[]>();
                records = new List<Record>();
                List<int> indexes;
                // indexes is a flat list of start/end pairs. totalRecordCount is the number of
                // events this method must read for a true result.
                var totalRecordCount = GetIndexesAndCountOfRecords(fromDate, toDate, out indexes);

                for (var i = 0; i < indexes.Count; i += 2)
                {
                    var pointer = indexes[i];
                    // For example, the pair {100, 130} starts at pointer 100 and reads 30 events,
                    // in chunks of at most MaxEventCountDump.
                    var countRecords = indexes[i + 1] - indexes[i];
                    while (countRecords > 0)
                    {
                        // This snapshot lets only this chunk's newly added bad events count toward
                        // read.
                        var badBefore = badRecords.Count;
                        var result = (countRecords > MaxEventCountDump
                            ? BulkGetEvent(pointer, MaxEventCountDump, ref badRecords)
                            : BulkGetEvent(pointer, countRecords, ref badRecords));

                        // The events read: the records and the bad events. A chunk without any ends
                        // this range early. The missing events are then left in totalRecordCount, so
                        // the method returns false.
                        var read = result.Count + badRecords.Count - badBefore;
                        if (read < 1)
                        {
                            break;
                        }

                        foreach (var b in result)
                        {
                            records.Add(b);
                        }

                        // All three counters advance by the same number of events, so the next
                        // chunk starts right after the last one read.
                        countRecords -= read;
                        totalRecordCount -= read;
                        pointer += read;
                        // ResultBufferSize is used here as a pause in milliseconds between chunks.
                        Thread.Sleep(ResultBufferSize);
                    }
                }
                // The result is true only when exactly the counted number was read. Reading fewer
                // events, or more, leaves a nonzero total and gives false.
                if (totalRecordCount == 0)
                    return true;
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect(true);
                throw;
            }
        }

        /// <summary>
        /// Dump according to Read index.
        /// </summary>
        public bool Dump(int pointer, int count, out List<byte[]> badRecords, out List<Record> records)
        {
            try
            {
                // 65535 is the largest value the two count bytes of the command can hold.
                if (count > 65535)
                    throw new IndexOutOfRangeException("Pointer index is out of range");
                badRecords = new List<byte[]>();
                records = new List<Record>();
                // retryCounter is shared by empty chunks and by exceptions thrown from
                // BulkGetEvent.
                int retryCounter = 0;
                while (count > 0)
                {
                    try
                    {
                        var badBefore = badRecords.Count;
                        var result = (count > MaxEventCountDump
                            ? BulkGetEvent(pointer, MaxEventCountDump, ref badRecords)
                            : BulkGetEvent(pointer, count, ref badRecords));
                        // The events read: the records and the bad events.
                        var read = result.Count + badRecords.Count - badBefore;

                        // A chunk without events is retried at the same pointer. The counter is
                        // reset only after a chunk with events, so three empty results in a row
                        // stop the read.
                        if (read == 0)
                        {
                            retryCounter++;
                            Logger.Log(TraceEventType.Verbose, "Retry");
                            if (retryCounter >= 3)
                                break;
                            continue;
                        }
                        if (retryCounter >= 3)
                        {
                            break;
                        }
                        foreach (var b in result)
                        {
                            records.Add(b);
                        }
                        if (read != 0)
                        {
                            // The pointer moves by every event read, bad ones included, so a chunk
                            // of 10 with 2 bad events still advances by 10.
                            count -= read;
                            pointer += read;
                            retryCounter = 0;
                        }
                        Thread.Sleep(ResultBufferSize);
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are retried at the same pointer after a ResultBufferSize
                        // pause. After the fourth failure without a successful chunk in between,
                        // the method disconnects and rethrows.
                        retryCounter++;
                        if (retryCounter > 3)
                        {
                            Logger.Log(TraceEventType.Error, ex.Message);
                            Disconnect(true);
                            throw;
                        }
                        Thread.Sleep(ResultBufferSize);
                    }
                }
                // False means the read stopped early after repeated empty chunks.
                if (count == 0)
                    return true;
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect(true);
                throw;
            }
        }

        /// <summary>
        /// Dump between two times asynchronously.
        /// </summary>
        public bool DumpAsync(DateTime fromDate, DateTime toDate, out List<byte[]> badRecords,
            out List<Record> records, out int countReadedEvents)
        {
            records = new List<Record>();
            badRecords = new List<byte[]>();
            countReadedEvents = 0;
            try
            {
                List<int> indexes;
                // This uses the same start/end pair layout as the other time-range Dump, but
                // builds each BulkGetEvent command here instead of calling BulkGetEvent.
                var totalRecordCount = GetIndexesAndCountOfRecords(fromDate, toDate, out indexes);

                for (var i = 0; i < indexes.Count; i += 2)
                {
                    var pointer = indexes[i];
                    var countRecords = indexes[i + 1] - indexes[i];

                    while (countRecords > 0)
                    {
                        // Fixed to GuardE3
                        var command = new byte[6];
                        // The count field is capped at MaxEventCountDump per request, while the
                        // pointer field takes the current position in the range.
                        command[0] = (byte) CommandId.BulkGetEvent;
                        var pointerBytes = Hdlc.Int64ToBytes(pointer);
                        Array.Copy(pointerBytes, 0, command, 1, 3);
                        var countBytes = Hdlc.Int64ToBytes(countRecords > MaxEventCountDump
                            ? MaxEventCountDump
                            : countRecords);
                        Array.Copy(countBytes, 0, command, 4, 2);

                        byte[] frame;
                        SendCommandAndGetHdlcResult(command, out frame, true, 3, 40, 100, false);

                        if (frame == null || frame.Length == 0)
                            throw ExceptionHelper("DumpAsync");
                        // A frame is one leading byte followed by whole 8-byte events.
                        if ((frame.Length - 1)%8 != 0)
                            throw new InvalidRecordException("DumpAsync : Invalid Received Packet");

                        // Integer division drops the leading byte. For example, an 81-byte frame
                        // gives 80 / 8 = 10 events, since 81 / 8 = 10. A 1-byte frame gives 0
                        // events, leaves the counters unchanged, and the same request is sent
                        // again.
                        var frameEventCount = frame.Length/8;

                        for (var index = 1; index < frame.Length; index += 8)
                        {
                            // Every event is counted here, including Empty and bad ones.
                            countReadedEvents = countReadedEvents + 1;

                            var eventBytes = new byte[8];
                            Array.Copy(frame, index, eventBytes, 0, 8);

                            // Fixed to GuardE3
                            var eventType = GetEventType(eventBytes);

                            if (eventType == NewGuardE3EventType.Record)
                            {
                                // Fixed to GuardE3
                                records.Add(ProccessRecordData(eventBytes));
                            }
                            else if (eventType != NewGuardE3EventType.Empty)
                                badRecords.Add(eventBytes);
                        }
                        if (frameEventCount != 0)
                        {
                            countRecords -= frameEventCount;
                            totalRecordCount -= frameEventCount;
                            pointer += frameEventCount;
                        }
                        // There is a fixed 100 ms pause between requests.
                        Thread.Sleep(100);
                    }
                }
                if (totalRecordCount == 0)
                    return true;
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect(true);
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// This is the GuardE3 bulk dump that uses SendCommandAndGetHdlcResultNoSerial. Non-E3
        /// devices are handed to DumpAsyncE2. Records here are events typed Success or Impact.
        /// </summary>
        public bool DumpAsyncNoSerial(int startIndex, int count,
            out List<byte[]> badRecords, out List<Record> records, out int countReadedEvents, out int countReadedRecords)
        {
            if (!IsGuardE3)
                return DumpAsyncE2(startIndex, count, out badRecords, out records, out countReadedEvents, out countReadedRecords);

            records = new List<Record>();
            badRecords = new List<byte[]>();
            countReadedEvents = 0;
            countReadedRecords = 0;
            // The starting count is kept so progress callbacks stop once the requested total is
            // reached.
            int countCopyOfCountAtFirst = count;
            // When MaxPointer is zero, ReadDevInfo is called before MaxPointer is used to clamp
            // count below.
            if (MaxPointer == 0)
                ReadDevInfo();

            try
            {
                // This branch is entered only when startIndex + count equals -1 and GetLog(0)
                // returns true. Only then is WriteIndex compared.
                int index = startIndex + count;
                if (index == -1)
                    if (GetLog(0))
                        if (index > WriteIndex)
                        {
                            index = WriteIndex;
                            count = index - startIndex;
                        }

                // The clamp keeps the read inside MaxPointer. For example, startIndex 58870 with
                // count 20 and MaxPointer 58879 becomes count 9.
                if (count + startIndex > MaxPointer)
                    count = MaxPointer - startIndex;

                var startReadIndex = startIndex;
                byte[] frame = new byte[0];

                // Each request asks for the whole remaining count, not a chunk of
                // MaxEventCountDump.
                while (count > 0)
                {
                    // Fixed to GuardE3.
                    var command = new byte[6];
                    command[0] = (byte)CommandId.BulkGetEvent;
                    var pointerBytes = Hdlc.Int64ToBytes(startReadIndex);
                    Array.Copy(pointerBytes, 0, command, 1, 3);
                    var countBytes = Hdlc.Int64ToBytes(count);
                    Array.Copy(countBytes, 0, command, 4, 2);

                    SendCommandAndGetHdlcResultNoSerial(command, out frame, true, 1, 20, 50, true);

                    // A null or empty reply ends the dump with true, even if events are still
                    // outstanding.
                    if (frame == null || frame.Length == 0)
                        return true;
                    if ((frame.Length - 1) % 8 != 0)
                        throw new InvalidRecordException("DumpAsync : Invalid Received Packet");

                    var frameEventCount = frame.Length / 8;
                    for (var index1 = 1; index1 < frame.Length; index1 += 8)
                    {
                        var eventBytes = new byte[8];
                        Array.Copy(frame, index1, eventBytes, 0, 8);

                        // Fixed to GuardE3.
                        var eventType = GetEventType(eventBytes);

                        // Only Success and Impact events become records. Other non-Empty types go
                        // to badRecords.
                        if (eventType == NewGuardE3EventType.Success ||
                            eventType == NewGuardE3EventType.Impact)
                        {
                            // Fixed to GuardE3.
                            records.Add(ProccessRecordData(eventBytes));

                            countReadedRecords = countReadedRecords + 1;
                        }
                        else if (eventType != NewGuardE3EventType.Empty)
                            badRecords.Add(eventBytes);

                        countReadedEvents = countReadedEvents + 1;
                    }
                    if (frameEventCount != 0)
                    {
                        count -= frameEventCount;
                        startReadIndex += frameEventCount;
                    }
                    // Progress is reported with the running event count after each frame, only
                    // while it is below the original count.
                    if (countReadedEvents < countCopyOfCountAtFirst)
                        OnProgressChanged?.Invoke(countReadedEvents);

                    Thread.Sleep(IsGuardE3 ? ResultBufferSize : 20);
                }
                if (count == 0)
                    return true;
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect(true);
                // Rethrowing as a plain Exception keeps only the message, so callers cannot catch
                // the original exception type.
                throw new Exception(ex.Message);
            }
            finally
            {
                IsCommandMode = false;
                // Both the command mode flag and _sendOnce are reset whether the dump succeeds or
                // throws.
                _sendOnce = false;
            }
        }

        /// <summary>
        /// This is the GuardE3 entry point for bulk dumps. Non-E3 devices use DumpAsyncE2, and E3
        /// devices without HasSerialBasedPacketGaurdE3 use DumpAsyncNoSerial. The rest sends
        /// through SendCommandAndGetHdlcResultOld.
        /// </summary>
        public bool DumpAsync(int startIndex, int count,
            out List<byte[]> badRecords, out List<Record> records, out int countReadedEvents, out int countReadedRecords)
        {
            if (!IsGuardE3)
                return DumpAsyncE2(startIndex, count, out badRecords, out records, out countReadedEvents, out countReadedRecords);
            else if(!HasSerialBasedPacketGaurdE3)
                return DumpAsyncNoSerial(startIndex, count, out badRecords, out records, out countReadedEvents, out countReadedRecords);

            records = new List<Record>();
            badRecords = new List<byte[]>();
            countReadedEvents = 0;
            countReadedRecords = 0;
            int countCopyOfCountAtFirst = count;
            if (MaxPointer == 0)
                ReadDevInfo();

            try
            {
                int index = startIndex + count;
                if (index == -1)
                    if (GetLog(0))
                        if (index > WriteIndex)
                        {
                            index = WriteIndex;
                            count = index - startIndex;
                        }

                if (count + startIndex > MaxPointer)
                    count = MaxPointer - startIndex;

                var startReadIndex = startIndex;

                while (count > 0)
                {
                    // Fixed to GuardE3.
                    var command = new byte[6];
                    command[0] = (byte) CommandId.BulkGetEvent;
                    var pointerBytes = Hdlc.Int64ToBytes(startReadIndex);
                    Array.Copy(pointerBytes, 0, command, 1, 3);
                    var countBytes = Hdlc.Int64ToBytes(count);
                    Array.Copy(countBytes, 0, command, 4, 2);

                    byte[] frame;
                    SendCommandAndGetHdlcResultOld(command, out frame, true, 1, 20, 50, true);

                    // As in the no-serial path, an empty reply ends the dump with true.
                    if (frame == null || frame.Length == 0)
                        return true;

                    if ((frame.Length - 1)%8 != 0)
                        throw new InvalidRecordException("DumpAsync : Invalid Received Packet");

                    var frameEventCount = frame.Length/8;

                    for (var index1 = 1; index1 < frame.Length; index1 += 8)
                    {
                        var eventBytes = new byte[8];
                        Array.Copy(frame, index1, eventBytes, 0, 8);

                        // Fixed to GuardE3.
                        var eventType = GetEventType(eventBytes);

                        if (eventType == NewGuardE3EventType.Success ||
                            eventType == NewGuardE3EventType.Impact)
                        {
                            // Fixed to GuardE3.
                            records.Add(ProccessRecordData(eventBytes));

                            countReadedRecords = countReadedRecords + 1;
                        }
                        else if (eventType != NewGuardE3EventType.Empty)
                            badRecords.Add(eventBytes);

                        countReadedEvents = countReadedEvents + 1;
                    }
                    if (frameEventCount != 0)
                    {
                        count -= frameEventCount;
                        startReadIndex += frameEventCount;
                    }
                    if (countReadedEvents < countCopyOfCountAtFirst)
                        OnProgressChanged?.Invoke(countReadedEvents);

                    // There is a fixed 20 ms pause between requests on this path.
                    Thread.Sleep(20);
                }
                if (count == 0)
                    return true;
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect(true);
                throw new Exception(ex.Message);
            }
            finally
            {
                IsCommandMode = false;
                _sendOnce = false;
            }
        }

        /// <summary>
        /// This is the bulk dump for non-E3 devices. It sends chunks of at most MaxEventCountDump
        /// with SendCommandAndGetHdlcResultE2 and parses records with ProccessRecordDataE2.
        /// </summary>
        public bool DumpAsyncE2(int startIndex, int count,
            out List<byte[]> badRecords, out List<Record> records, out int countReadedEvents, out int countReadedRecords)
        {
            records = new List<Record>();
            badRecords = new List<byte[]>();
            countReadedEvents = 0;
            countReadedRecords = 0;
            int countCopyOfCountAtFirst = count;
            if (MaxPointer == 0)
                ReadDevInfo();
            try
            {
                int index = startIndex + count;
                if (index == -1)
                    if (GetLog(0))
                        if (index > WriteIndex)
                        {
                            index = WriteIndex;
                            count = index - startIndex;
                        }

                if (count + startIndex > MaxPointer)
                    count = MaxPointer - startIndex;

                var startReadIndex = startIndex;
                while (count > 0)
                {
                    var command = new byte[6];
                    command[0] = (byte)CommandId.BulkGetEvent;
                    var pointerBytes = Hdlc.Int64ToBytes(startReadIndex);
                    Array.Copy(pointerBytes, 0, command, 1, 3);
                    var countBytes = Hdlc.Int64ToBytes(count > MaxEventCountDump
                        ? MaxEventCountDump
                        : count);
                    Array.Copy(countBytes, 0, command, 4, 2);

                    byte[] frame;
                    SendCommandAndGetHdlcResultE2(command, out frame,true,5,15,100);

                    // Unlike the E3 paths, an empty reply here throws instead of returning true.
                    if (frame == null || frame.Length == 0)
                        throw ExceptionHelper("DumpAsync");
                    if ((frame.Length - 1)%8 != 0)
                        throw new InvalidRecordException("DumpAsync : Invalid Received Packet");

                    var frameEventCount = frame.Length / 8;

                    for (var index1 = 1; index1 < frame.Length; index1 += 8)
                    {
                        var eventBytes = new byte[8];
                        Array.Copy(frame, index1, eventBytes, 0, 8);

                        // Events typed Record become E2 records. Other non-Empty events are kept
                        // as bad records.
                        if (GetEventType(eventBytes) == NewGuardE3EventType.Record)
                        {
                            records.Add(ProccessRecordDataE2(eventBytes));

                            countReadedRecords = countReadedRecords + 1;
                        }
                        else if (GetEventType(eventBytes) != NewGuardE3EventType.Empty)
                            badRecords.Add(eventBytes);
                        
                        countReadedEvents = countReadedEvents + 1;
                    }
                    if (frameEventCount != 0)
                    {
                        count -= frameEventCount;
                        startReadIndex += frameEventCount;
                    }
                    if (countReadedEvents < countCopyOfCountAtFirst)
                        OnProgressChanged?.Invoke(countReadedEvents);
                    // There is a 200 ms pause between chunks. This method has no finally block, so
                    // command mode and _sendOnce are left as they are.
                    Thread.Sleep(200);
                }
                if (count == 0)
                    return true;
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect(true);
                throw;
            }
        }

        /// <summary>
        /// Uses the same steps as the GuardE3 DumpAsync but sends through
        /// SendCommandAndGetHdlcResult and accepts Record-typed events as records.
        /// </summary>
        public bool DumpAsync1(int startIndex, int count,
            out List<byte[]> badRecords, out List<Record> records, out int countReadedEvents, out int countReadedRecords)
        {
            records = new List<Record>();
            badRecords = new List<byte[]>();
            countReadedEvents = 0;
            countReadedRecords = 0;
            int countCopyOfCountAtFirst = count;
            if (MaxPointer == 0)
                ReadDevInfo();
            try
            {
                int index = startIndex + count;
                if (index == -1)
                    if (GetLog(0))
                        if (index > WriteIndex)
                        {
                            index = WriteIndex;
                            count = index - startIndex;
                        }

                if (count + startIndex > MaxPointer)
                    count = MaxPointer - startIndex;

                var startReadIndex = startIndex;

                while (count >0)
                {
                    // Fixed to GuardE3.
                    var command = new byte[6];
                    command[0] = (byte)CommandId.BulkGetEvent;
                    var pointerBytes = Hdlc.Int64ToBytes(startReadIndex);
                    Array.Copy(pointerBytes, 0, command, 1, 3);
                    var countBytes = Hdlc.Int64ToBytes(count);
                    Array.Copy(countBytes, 0, command, 4, 2);
                    
                    byte[] frame;
                    SendCommandAndGetHdlcResult(command, out frame, true, 1, 20, 50, true);

                    // An empty reply ends the dump with true, as in the other E3 variants.
                    if (frame == null || frame.Length == 0)
                        return true;
                    if ((frame.Length - 1)%8 != 0)
                        throw new InvalidRecordException("DumpAsync : Invalid Received Packet");

                    var frameEventCount = frame.Length / 8;

                    for (var index1 = 1; index1 < frame.Length; index1+=8)
                    {
                        var eventBytes = new byte[8];
                        Array.Copy(frame, index1, eventBytes, 0, 8);

                        // Fixed to GuardE3.
                        var eventType = GetEventType(eventBytes);

                        if (eventType == NewGuardE3EventType.Record)
                        {
                            // Fixed to GuardE3.
                            records.Add(ProccessRecordData(eventBytes));

                            countReadedRecords = countReadedRecords + 1;
                        }
                        else if (eventType != NewGuardE3EventType.Empty)
                            badRecords.Add(eventBytes);

                        countReadedEvents = countReadedEvents + 1;
                    }
                    if (frameEventCount != 0)
                    {
                        count -= frameEventCount;
                        startReadIndex += frameEventCount;
                    }
                    if (countReadedEvents < countCopyOfCountAtFirst)
                        OnProgressChanged?.Invoke(countReadedEvents);
                    Thread.Sleep(20);
                }
                if (count == 0)
                    return true;
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect(true);
                throw new Exception(ex.Message);
            }
            finally
            {
                IsCommandMode = false;
                _sendOnce = false;
            }
        }

        /// <summary>
        /// Returns true when GetLog(0), ReadDevInfo and a date-time read all succeed. With
        /// testDump, the result comes from a 5-event DumpAsync from index 0 instead. Any exception
        /// disconnects and gives false.
        /// </summary>
        public bool TestReciever(bool testDump = false)
        {
            try
            {
                if (GetLog(0))
                {
                    if (ReadDevInfo())
                        if (!string.IsNullOrEmpty(GetDateTime().ToString(CultureInfo.InvariantCulture)))
                        {
                            if (testDump)
                            {
                                List<byte[]> badRecords;
                                List<Record> records;
                                int countReadedEvents;
                                int countReadedRecords;
                                return DumpAsync(0, 5, out badRecords, out records, out countReadedEvents,
                                    out countReadedRecords);
                            }
                            return true;
                        }
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect(true);
                return false;
            }
        }

        /// <summary>
        /// Dumps the lastRecordCount events just below ReadIndex once the log, device info and
        /// date-time reads succeed. Exceptions disconnect and give false.
        /// </summary>
        public bool DumpRecords(out List<Record> records, int lastRecordCount = 1,bool OnlyDumped=false)
        {
            records = new List<Record>();
            try
            {
                Logger.Log(TraceEventType.Information, string.Format("ReadIndex : {0} - Count : {1}", ReadIndex, lastRecordCount));

                if (GetLog(0))
                {
                    if (ReadDevInfo())
                        if (!string.IsNullOrEmpty(GetDateTime().ToString(CultureInfo.InvariantCulture)))
                        {
                            List<byte[]> badRecords;
                            int countReadedEvents;
                            int countReadedRecords;

                            // For example, ReadIndex 50 with lastRecordCount 1 reads the single
                            // event at index 49.
                            var startIndex = ReadIndex - lastRecordCount;
                            // A start at or below zero is moved to 0. With ReadIndex 3 and
                            // lastRecordCount 10, OnlyDumped reads indexes 0 to 2. Without it, the
                            // read covers indexes 0 to 9. A count left at 0 is raised to 1.
                            if (startIndex <= 0)
                            {
                                startIndex = 0;
                                if (OnlyDumped)
                                    lastRecordCount = ReadIndex;
                                if (lastRecordCount == 0)
                                    lastRecordCount = 1;
                            }

                            return DumpAsync(startIndex, lastRecordCount, out badRecords, out records,
                                out countReadedEvents, out countReadedRecords);
                        }
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect(true);
                return false;
            }
        }

        /// <summary>
        /// Steps through single records until one parses or the device reports empty. Without
        /// testDump, the result is true only if a record was found.
        /// </summary>
        public bool TestGuard(int deFaultRecord = 2000, bool testDump = false)
        {
            try
            {
                var recordCount = 0;
                while (!IsEmpty())
                {
                    Record record = GetRecord();

                    if (record != null)
                    {
                        recordCount++;
                        break;
                    }

                    // A null record is skipped by advancing the device pointer before checking
                    // IsEmpty again.
                    NextRecord();
                }

                if (recordCount > 0)
                {
                    if (testDump)
                    {
                        List<byte[]> badRecords;
                        List<Record> records;
                        int countReadedEvents;
                        int countReadedRecords;
                        // With testDump, the result comes from dumping deFaultRecord events from
                        // index 0 instead.
                        return DumpAsync(0, deFaultRecord, out badRecords, out records, out countReadedEvents, out countReadedRecords);
                    }
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect(true);
                return false;
            }
        }

        /// <summary>
        /// Takes the number after the first line starting with "Event:". For example, "Event: 1200"
        /// gives 1200. Without such a line, the default is returned. A non-numeric value makes
        /// int.Parse throw.
        /// </summary>
        private int GetMaxPointer(string[] dataStrings)
        {
            var defaultMaxPointer = 58879;
            if (dataStrings == null || dataStrings.Length == 0)
                return defaultMaxPointer;
            var data = dataStrings.FirstOrDefault(l => l.StartsWith("Event:"));
            if (!string.IsNullOrEmpty(data))
            {
                var value = data.Replace("Event:", "").Trim();
                return int.Parse(value);
            }
            return defaultMaxPointer;
        }

        // Fixed to GuardE3.
        private byte[] ConcatBytes(byte delimiter, IEnumerable<byte> bytes)
        {
            // Wraps the bytes in the delimiter on both sides. For example, delimiter 0x7e with {1,
            // 2} gives {0x7e, 1, 2, 0x7e}.
            return new[] {delimiter}.Concat(bytes).Concat(new[] {delimiter}).ToArray();
        }

        // Fixed to GuardE3.
        private List<byte[]> SplitBytes(byte[] inputBytes, byte delimiter)
        {
            // Empty input returns null rather than an empty list.
            if (inputBytes.Length == 0)
                return null;

            var result = new List<byte[]>();
            // Splitting is done at every 0x7e byte.
            var delimiterIndexes = inputBytes.Select((value, index) => new {value, index})
                .Where(x => x.value == 0x7e)
                .Select(x => x.index).ToList();
            for (int i = 0; i < delimiterIndexes.Count - 1; i++)
            {
                var currentPacket =
                    inputBytes.Skip(delimiterIndexes[i]).Take(delimiterIndexes[i + 1] - delimiterIndexes[i] + 1)
                        .ToArray();
                // Each slice runs from one 0x7e to the next, inclusive, so slices between frames
                // also form. For 7e a b 7e 7e c 7e, the slices are [7e a b 7e], [7e 7e] and [7e c
                // 7e]. Only slices of at least 9 bytes are kept.
                if(currentPacket != null && currentPacket.Length >=9 )
                    result.Add(currentPacket);
            }
            return result;
        }

        // Fixed to GuardE3.
        private byte[] ParseHexData(string hexData)
        {
            var resultList = new List<byte>();

            // Spaces and line breaks are removed so that items like "7E, 01" parse.
            hexData = new string(hexData
                .Where(c => (c != ' ' && c != '\n' && c != '\r'))
                .ToArray());
            var hexDataArray = hexData.Split(',');
            foreach (var item in hexDataArray)
            {
                try
                {
                    // Items that are not hex are skipped. For example, "7E,01,zz" gives {0x7E,
                    // 0x01}.
                    resultList.Add(Convert.ToByte(item, 16));
                }
                catch (FormatException)
                {
                }
            }
            return resultList.ToArray();
        }

        /// <summary>
        /// The body is empty, so the Log calls in the handlers below produce no output.
        /// </summary>
        private void Log(string text)
        {
        }

        /// <summary>
        /// This serial DataReceived handler for E2 devices appends every available byte to
        /// _recievedBytesStorage under the receive lock, then cuts complete frames out of it.
        /// Errors are only logged, never rethrown.
        /// </summary>
        private void SerialPortOnDataReceivedE2(object sender, SerialDataReceivedEventArgs serialDataReceivedEventArgs)
        {
            try
            {
                _recievebyteFlag = true;
                // The flag is set and the handler waits 50 ms before reading BytesToRead.
                Thread.Sleep(50);
                lock (_recieveDataListLock)
                {
                    if (_recievedBytesStorage == null)
                        _recievedBytesStorage = new byte[0];
                    var buffer = new byte[_serialPort.BytesToRead];
                    _serialPort.Read(buffer, 0, buffer.Length);

                    Logger.Log(TraceEventType.Verbose, "Byte Recieved");
                    Logger.Log(TraceEventType.Verbose, CreatePacketLogString(buffer));
                    
                    int startIndex = _recievedBytesStorage.Length;
                    Array.Resize(ref _recievedBytesStorage, startIndex + buffer.Length);
                    Array.Copy(buffer, 0, _recievedBytesStorage, startIndex, buffer.Length);
                    // Frame extraction runs inside the same lock, so readers of _recieveDataList
                    // never see a half-processed buffer.
                    ProcessRecievedDataE2();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error,
                        "Exception Generated in SerialConnection class, Read method" + Environment.NewLine + ex.Message);
            }
        }

        // Fixed to GuardE3.
        private void ProcessRecievedDataE2()
        {
            // Every 0x7e position in the buffer is collected first. Frames are then taken in pairs
            // from the front.
            var startDelimiterIndexes = new List<int>();
            for (int i = 0; i < _recievedBytesStorage.Length; i++)
            {
                if (_recievedBytesStorage[i] == 0x7e)
                    startDelimiterIndexes.Add(i);
            }
            // For example, [x 7e a 7e y] gives the frame [7e a 7e], and the buffer becomes [x y].
            // Back-to-back frames such as 7e a 7e 7e b 7e come out as two frames.
            while (startDelimiterIndexes.Count > 1)
            {
                var recievedData = new byte[startDelimiterIndexes[1] - startDelimiterIndexes[0] + 1];
                Array.Copy(_recievedBytesStorage, startDelimiterIndexes[0], recievedData, 0,
                    startDelimiterIndexes[1] - startDelimiterIndexes[0] + 1);
                // Each complete frame is queued, and the byte flag is cleared.
                _recieveDataList.Add(recievedData);
                _recievebyteFlag = false;

                var first = new byte[0];
                var last = new byte[0];
                if (startDelimiterIndexes[0] > 0)
                {
                    first = new byte[startDelimiterIndexes[0]];
                    Array.Copy(_recievedBytesStorage, 0, first, 0, first.Length);
                }
                if (startDelimiterIndexes[1] < _recievedBytesStorage.Length - 1)
                {
                    last = new byte[_recievedBytesStorage.Length - 1 - startDelimiterIndexes[1]];
                    Array.Copy(_recievedBytesStorage, startDelimiterIndexes[1] + 1, last, 0, last.Length);
                }
                // The rebuilt buffer keeps the leading bytes in first and the bytes after the frame.
                _recievedBytesStorage = new byte[0];
                if (first.Length != 0)
                {
                    Array.Resize(ref _recievedBytesStorage, first.Length);
                    Array.Copy(first, 0, _recievedBytesStorage, 0, first.Length);
                }
                if (last.Length != 0)
                {
                    var count = _recievedBytesStorage.Length;
                    Array.Resize(ref _recievedBytesStorage, count + last.Length);
                    Array.Copy(last, 0, _recievedBytesStorage, count, last.Length);
                }
                // Each pair of delimiter indexes is consumed together, and the rest are moved onto
                // the shortened buffer. An odd leftover delimiter waits for more data.
                startDelimiterIndexes.RemoveAt(0);
                startDelimiterIndexes.RemoveAt(0);
                for (int i = 0; i < startDelimiterIndexes.Count; i++)
                    startDelimiterIndexes[i] -= recievedData.Length;
            }
        }

        /// <summary>
        /// This handler is used in no-serial mode. Non-E3 devices fall through to the E2 handler.
        /// E3 devices run ProcessSerialData only if the receive lock is acquired within
        /// LockTimeout, and otherwise this event's data is left unhandled.
        /// </summary>
        private void SerialPortOnDataReceivedNoSerial(object sender, SerialDataReceivedEventArgs serialDataReceivedEventArgs)
        {
            if (!IsGuardE3)
            {
                SerialPortOnDataReceivedE2(sender, serialDataReceivedEventArgs);
                return;
            }

            try
            {
                try
                {
                    // Fixed to GuardE3.
                    if (IsGuardE3)
                    {
                        if (Monitor.TryEnter(_recieveDataListLock, LockTimeout))
                        {
                            try
                            {
                                Log("******************************************");
                                Log("1-Start_SerialPortOnDataReceived");
                                ProcessSerialData();
                                Log("1-End_SerialPortOnDataReceived");
                            }
                            finally
                            {
                                Monitor.Exit(_recieveDataListLock);
                            }

                        }
                    }
                    else
                    {
                        // This path appends the bytes like the E2 handler but uses
                        // ProcessRecievedData. It signals _responseReceivedEvent when bytes still
                        // remain in the buffer.
                        _recievebyteFlag = true;
                        Thread.Sleep(50);
                        lock (_recieveDataListLock)
                        {
                            try
                            {
                                if (_recievedBytesStorage == null)
                                    _recievedBytesStorage = new byte[0];
                                var buffer = new byte[_serialPort.BytesToRead];
                                _serialPort.Read(buffer, 0, buffer.Length);

                                Logger.Log(TraceEventType.Verbose, "Byte Recieved");
                                Logger.Log(TraceEventType.Verbose, CreatePacketLogString(buffer));


                                int startIndex = _recievedBytesStorage.Length;
                                Array.Resize(ref _recievedBytesStorage, startIndex + buffer.Length);
                                Array.Copy(buffer, 0, _recievedBytesStorage, startIndex, buffer.Length);
                                ProcessRecievedData();
                                if (_recievedBytesStorage != null && _recievedBytesStorage.Length != 0)
                                    _responseReceivedEvent?.Set();
                            }
                            catch (Exception ex)
                            {
                                throw new Exception(ex.Message);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are passed to HandleException instead of escaping the event handler.
                    HandleException(ex);
                }
            }
            finally
            {
            }
        }

        /// <summary>
        /// The TCP counterpart runs ProcessSerialData under the same timed lock. Non-E3 devices do
        /// nothing here.
        /// </summary>
        private void OnDataReceivedNoSerial_Tcp()
        {
            try
            {
                // Fixed to GuardE3.
                if (IsGuardE3)
                {
                    // If the lock is not acquired within LockTimeout, no processing happens for
                    // this call.
                    if (Monitor.TryEnter(_recieveDataListLock, LockTimeout))
                    {
                        try
                        {
                            Log("******************************************");
                            Log("1-Start_OnDataReceivedNoSerial_Tcp");
                            ProcessSerialData();
                            Log("1-End_OnDataReceivedNoSerial_Tcp");
                        }
                        finally
                        {
                            Monitor.Exit(_recieveDataListLock);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                HandleException(exception);
            }

        }
    }
}
