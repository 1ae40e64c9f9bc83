/*
 * Runs three clients against local devices. NewGuardE3 talks to a GuardDevice over TCP and resets
 * a ReceiverDongle over a serial line, and NewGuardE3Tcp drives a GateBoard. Each test seeds the
 * device with events or fingers before connecting. Patrol and AssertPatrol share one table of four
 * events: index i holds a tag id, a finger id and a time of Start plus i minutes. Device.On
 * replaces one command's reply to feed the client bad answers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Devices.GateBoard;
using Devices.Guard;
using Devices.Receiver;
using TorleTor;
using Xunit;
using Record = TorleTor.Record;

namespace Tests
{
    /// <summary>The guard-tour reader NewGuardE3 over TCP, its receiver dongle on a serial line, and the gate board.</summary>
    public class GuardTests
    {
        /// <summary>
        /// The assertion stops a test at once when the device does not accept the connection.
        /// </summary>
        private static NewGuardE3 Connect(GuardDevice device)
        {
            var guard = new NewGuardE3("127.0.0.1", 0, 0, device.ListenTcp());
            Assert.True(guard.Connect());
            return guard;
        }

        private static readonly DateTime Start = new DateTime(2024, 5, 1, 8, 0, 0);

        /// <summary>A guard holding two tag reads, an impact and a tag read, a minute apart.</summary>
        private static GuardDevice Patrol()
        {
            var device = new GuardDevice();
            device.AddEvent(Start, 100123, 0);
            device.AddEvent(Start.AddMinutes(1), 265535, 5);
            // The fourth argument false marks the impact event, which the dumps below keep out of
            // their records or report in bad.
            device.AddEvent(Start.AddMinutes(2), 300001, 7, false);
            device.AddEvent(Start.AddMinutes(3), 7, 100);
            return device;
        }

        private static void AssertPatrol(IEnumerable<Record> records, params int[] events)
        {
            // Each pair is the tag id and finger id at that index, and the expected time is Start
            // plus the index in minutes.
            var expected = new[] { Tuple.Create(100123L, 0L), Tuple.Create(265535L, 5L), Tuple.Create(300001L, 7L), Tuple.Create(7L, 100L) };
            Assert.Equal(events.Select(i => Tuple.Create(expected[i].Item1, expected[i].Item2, Start.AddMinutes(i))),
                records.Cast<ClockRecord>().Select(r => Tuple.Create(r.ID, r.GuardE3_FingerPrintId, r.DateTime)));
        }

        /// <summary>
        /// The unread count wraps around the event memory; a battery level off the device's steps reads -1; a reply of the
        /// wrong length throws and drops the link.
        /// </summary>
        [Fact]
        public void LogWrapsAroundAndBadRepliesDropTheLink()
        {
            using (var device = new GuardDevice())
            {
                device.AddEvent(Start, 1, 0);
                device.AddEvent(Start, 2, 0);
                device.ReadIndex = 5;
                var guard = Connect(device);
                Assert.True(guard.GetLog());
                // Two events leave the write index at 2 behind a read index of 5, so the count
                // wraps: 2 + 1 + 1000 - 5 = 998 unread.
                Assert.Equal(2 + 1 + 1000 - 5, guard.UnReadEventCount);
                device.Battery = 50;
                // A level of 50 is not one of the device's steps and reads -1, while the untouched
                // device reads 80 in a later test.
                Assert.Equal(-1, guard.GetBatteryPercentage());
                // Command 0x07 now answers three zero bytes, and GetDeviceAddress rejects that
                // reply.
                device.On(0x07, data => new byte[3]);
                Assert.Throws<InvalidRecordException>(() => guard.GetDeviceAddress());
                Assert.False(guard.Connected);
            }
        }

        // The events one at a time, then the dumps by index and by date, each event's tag, finger and time.
        [Fact]
        public void PatrolEventsOneAtATimeAndDumped()
        {
            using (var device = Patrol())
            {
                var guard = Connect(device);
                var records = new List<Record>();
                while (!guard.IsEmpty())
                {
                    records.Add(guard.GetRecord());
                    guard.NextRecord();
                }
                AssertPatrol(records, 0, 1, 2, 3);
                // Reading events one at a time moves the device's own read pointer past all four,
                // the impact included.
                Assert.Equal(4, device.ReadIndex);

                // The impact event goes to bad and is read once; a range after the last event holds none.
                Assert.True(guard.Dump(1, 3, out var bad, out records));
                AssertPatrol(records, 1, 3);
                Assert.Single(bad);
                Assert.True(guard.Dump(Start, Start.AddMinutes(4), out bad, out records));
                AssertPatrol(records, 0, 1, 3);
                Assert.True(guard.Dump(Start.AddMinutes(5), Start.AddMinutes(9), out bad, out records));
                Assert.Empty(records);
                // Unlike Dump over the same bounds, DumpAsync by index keeps the impact among its
                // records.
                Assert.True(guard.DumpAsync(1, 3, out bad, out records, out var events, out var recordCount));
                AssertPatrol(records, 1, 2, 3);
                // From minute 1 to 3, events counts 2, the tag read and the impact. The tag read
                // is the only record and the impact goes to bad, while the read at exactly minute
                // 3 is left out.
                Assert.True(guard.DumpAsync(Start.AddMinutes(1), Start.AddMinutes(3), out bad, out records, out events));
                AssertPatrol(records, 1);
                Assert.Equal(new[] { 2, 1 }, new[] { events, bad.Count });

                device.ReadIndex = 2;
                // From read index 2, all holds the impact and the last tag read, while records
                // keeps only the tag read.
                Assert.True(guard.GetRecordAsync(out var all, out records));
                AssertPatrol(records, 3);
                Assert.Equal(2, all.Count);
                guard.Disconnect();
            }
        }

        // Enroll a finger and a duress one, identify, the duress map, the deletes and what each refusal says.
        [Fact]
        public void FingerprintsEnrolledFoundAndDeleted()
        {
            using (var device = new GuardDevice())
            {
                var guard = Connect(device);
                device.Finger = "thumb";
                // The device scans whatever Finger names. The first enrollment gets id 1, the same
                // finger again is refused, and a new finger takes id 2.
                Assert.Equal(HdlcGaudE3Results.Success, guard.EnrollByScan(out var id));
                Assert.Equal(1, id);
                Assert.Equal(HdlcGaudE3Results.FingerExists, guard.EnrollByScan(false, out id));
                device.Finger = "index";
                Assert.Equal(HdlcGaudE3Results.Success, guard.EnrollByScan(true, out id));
                Assert.Equal(2, id);
                // With only finger 2 enrolled under duress, the first map byte reads 0x04.
                Assert.Equal(0x04, guard.GetUnderDuressFingerMap()[0]);
                Assert.Equal(HdlcGaudE3Results.Success, guard.GetFingerPrintId(out id));
                Assert.Equal(2, id);
                // A duress finger is deleted by scan only when the duress flag is passed. Deleting
                // id 1 as a duress finger fails because it was enrolled without the flag.
                Assert.Equal(HdlcGaudE3Results.FingerIsInUnderDuress, guard.DeleteFingerPrintByScan(out id));
                Assert.Equal(HdlcGaudE3Results.Success, guard.DeleteFingerPrintByScan(true, out id));
                Assert.Equal(HdlcGaudE3Results.DuressFingerIDNotFound, guard.DeleteFingerPrintById(1, true));
                Assert.Equal(HdlcGaudE3Results.Success, guard.DeleteFingerPrintById(1));
                device.Finger = null;
                Assert.Equal(HdlcGaudE3Results.NoFinger, guard.EnrollByScan(out id));
                Assert.Equal(HdlcGaudE3Results.Success, guard.DeleteAllFingerPrints());
                Assert.Empty(device.Fingers);
                // Command 0x0E now answers a result byte the enum does not define, which the
                // client turns into UnDefinedError.
                device.On(0x0E, data => new byte[] { 0x40, 9 });
                Assert.Equal(HdlcGaudE3Results.UnDefinedError, guard.GetFingerPrintId(out id));
                guard.Disconnect();
            }
        }

        /// <summary>Every result has its own message; an undefined one gets the message of an unknown error.</summary>
        [Fact]
        public void EachFingerprintResultHasItsMessage()
        {
            // No port is given and Connect is never called, because GetMessage needs no link.
            var guard = new NewGuardE3("127.0.0.1", 0, 0);
            var results = System.Enum.GetValues(typeof(HdlcGaudE3Results)).Cast<HdlcGaudE3Results>().ToList();
            var messages = results.Select(guard.GetMessage).ToList();
            // The distinct count equals the number of enum values, so no two results share a
            // message.
            Assert.Equal(results.Count, messages.Distinct().Count());
            Assert.Equal(guard.GetMessage(HdlcGaudE3Results.UnDefinedError), guard.GetMessage((HdlcGaudE3Results)0x40));
        }

        // The receiver reset in both forms on its serial line, and the health checks of the receiver and the guard.
        [Fact]
        public void ReceiverResetAndHealthChecks()
        {
            using (var receiver = new ReceiverDongle())
            using (var device = Patrol())
            {
                var line = receiver.OpenSerial();
                var guard = Connect(device);
                // The dongle counts 2 resets after the first form and 3 after the second. WaitFor
                // gives the serial side time before each check.
                Assert.True(guard.ResetReciever(line.PortName));
                NetworkTests.WaitFor(() => receiver.Resets == 2);
                Assert.True(guard.ResetRecieverNoSerial(line.PortName));
                NetworkTests.WaitFor(() => receiver.Resets == 3);
                Assert.True(guard.TestReciever(true));
                // With the read pointer at the write pointer nothing is unread and TestGuard
                // reports false, and rewinding it to 0 makes it true.
                device.ReadIndex = device.WriteIndex;
                Assert.False(guard.TestGuard());
                device.ReadIndex = 0;
                Assert.True(guard.TestGuard());
            }
        }

        // Session, device info, log, clock, serials, address, battery, tag and range status, unlock, pointers.
        [Fact]
        public void SessionInformationStatusClockAndPointers()
        {
            using (var device = new GuardDevice())
            {
                for (var i = 0; i < 3; i++)
                    device.AddEvent(new DateTime(2024, 5, 1, 8, i, 0), 100 + i, 0);
                device.ReadIndex = 1;
                var guard = Connect(device);
                Assert.Equal("ST-GUARD E3", guard.GetModel());
                Assert.Equal("Ver 3.1", guard.DevVersion);
                Assert.Equal(1000, guard.Capacity);
                Assert.True(guard.GetLog());
                // Three events with the read index at 1 give read 1, write 3 and 3 - 1 = 2 unread.
                Assert.Equal(new[] { 1, 3, 2 }, new[] { guard.ReadIndex, guard.WriteIndex, guard.UnReadEventCount });
                var time = new DateTime(2024, 5, 1, 8, 30, 0);
                guard.SetDateTime(time);
                // The device clock keeps running, so up to a minute past the set time is accepted.
                Assert.InRange(guard.GetDateTime() - time, TimeSpan.Zero, TimeSpan.FromMinutes(1));
                Assert.Equal(0x08DCFB67, guard.GetSerialNumber());
                Assert.Equal(0x14, guard.GetDeviceAddress());
                Assert.Equal(80, guard.GetBatteryPercentage());
                Assert.Equal(0x00A1B2C3, guard.GetGuardInternalRecieverSeriaNumber());
                Assert.True(guard.SetRecordTagStatus(0));
                // Tag and long-range status come back as text, so the 0 written is compared as a
                // string.
                Assert.Equal("0", guard.GetRecordTagStatus());
                Assert.Equal("0", guard.GetLongRangeStatus());
                Assert.True(guard.UnlockDevice());
                Assert.Equal(1, device.Unlocks);
                Assert.True(guard.SetGuardReadPointer(2));
                Assert.Equal(2, guard.GetGuardReadPointer());
                Assert.Equal(3, guard.GetGuardWritePointer());
                guard.Disconnect();
                // Two session requests are counted once Disconnect returns, and Connected is
                // false.
                Assert.Equal(2, device.SessionRequests);
                Assert.False(guard.Connected);
            }
        }
        // The gate board opens a gate (its number and seconds one byte each), sounds its buzzer (volumes 1 to 10 only) and
        // reports its status.
        [Fact]
        public void GateBoardOpensGateBuzzesAndReports()
        {
            using (var board = new GateBoard())
            using (var client = new NewGuardE3Tcp("127.0.0.1", board.ListenTcp()))
            {
                Assert.True(client.PrepareBoard());
                Assert.True(client.GetBoardStatus());
                // Gate 12 and 120 seconds each go out as one byte. Only the first four reply bytes
                // are compared, and the board records the pair it received.
                var reply = client.RunCommandAndGetResult(NewGuardE3Tcp.CommandType.OpenGate, 12, 120);
                Assert.Equal(new byte[] { 0x02, 5, 1, 0 }, reply.Take(4));
                Assert.Equal(Tuple.Create(12, 120), board.OpenedGates.Single());
                Assert.True(client.TriggerBuzzerTone(10));
                // Volume 11 lies outside 1 to 10 and gives false, and Single shows that only the
                // volume 10 reached the board.
                Assert.False(client.TriggerBuzzerTone(11));
                NetworkTests.WaitFor(() => board.BuzzerVolumes.Contains(10));
                Assert.Single(board.BuzzerVolumes);
                client.Disconnect();
                // After Disconnect, PrepareBoard opens the link again and the status call works on
                // it.
                Assert.True(client.PrepareBoard());
                Assert.True(client.GetBoardStatus());
            }
        }
    }
}
