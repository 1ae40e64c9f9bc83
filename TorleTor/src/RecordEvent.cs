using System;

namespace TorleTor
{
    public class RecordEvent
    {
        // used for prevent irregular duplicate instances of received messages events
        private static InstantRecord _lastRecord;

        private const string DefaultDateTimeFormat = "yyyy/MM/dd HH:mm:ss";

        public class InstantError
        {
            public string Data { get; set; }
        }

        public class InstantPacket
        {
            public byte[] Data { get; set; }
        }

        public class InstantRecord
        {
            public string Data { get; set; }
            public DateTime DateTime { get; set; }
        }

        public class RecordEventArgs : EventArgs
        {
            public InstantRecord RecordData { get; }
            public RecordEventArgs(InstantRecord record)
            {
                // A null record leaves RecordData null.
                if (record == null) return;
                // A record is accepted when it is the first one, when its data differs from the last
                // record's, or when the data matches but the time differs at one-second resolution.
                // A repeat within the same second is rejected and leaves RecordData null.
                if (_lastRecord == null ||
                    _lastRecord.Data != record.Data ||
                     (_lastRecord.Data == record.Data &&
                        !_lastRecord.DateTime.ToString(DefaultDateTimeFormat).Equals(record.DateTime.ToString(DefaultDateTimeFormat)))
                    )
                {
                    RecordData = record;
                    _lastRecord = record;
                }
            }
        }

        public class PacketEventArgs : EventArgs
        {
            public InstantPacket PacketData { get; }
            public PacketEventArgs(InstantPacket data)
            {
                if (data == null) return;
                PacketData = data;
            }
        }

        public class ErrorEventArgs : EventArgs
        {
            public InstantError ErrorData { get; }
            public ErrorEventArgs(InstantError data)
            {
                if (data == null) return;
                ErrorData = data;
            }
        }
    }
}
