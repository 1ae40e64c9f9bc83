/*
 * Specializes Clock for a GPS collector by parsing each device record as a GpsClockRecord and
 * adding a command that reads the collector's Mifare address. The constructors only pass their
 * arguments to the base class. Record parsing comes in two forms: ProccessRecordData throws when
 * the data does not parse, while TryParseHdlcRecord reports failure through its return value.
 */
using System;

namespace TorleTor
{
    public class GpsCollectorClock : Clock
    {
        #region Constructors

        public GpsCollectorClock()
        {
        }

        public GpsCollectorClock(Connection connection)
            : base(connection)
        {
        }

        public GpsCollectorClock(Connection connection, ProtocolType protocol, int sourceAddress, int destAddress, EncryptionMode encryptionMode, ProtocolType sensorProtocolType)
            : base(connection, protocol, sourceAddress, destAddress, encryptionMode, sensorProtocolType)
        {

        }

        public GpsCollectorClock(Connection connection, ProtocolType protocol, int trtNumber, ProtocolType sensorProtocolType)
            : base(connection, protocol, trtNumber, sensorProtocolType)
        {

        }

        #endregion

        #region Clock Members

        protected override int HdlcRecordLen
        {
            get
            {
                return GpsClockRecord.Length;
            }
        }

        protected override Record ProccessRecordData(byte[] data)
        {
            // now create record from data
            GpsClockRecord clockRecord;
            if (!GpsClockRecord.TryParse(data, out clockRecord))
                throw new InvalidRecordException(System.Text.Encoding.GetEncoding(1252).GetString(data));

            // return the parsed record
            return clockRecord;
        }

        protected override bool TryParseHdlcRecord(byte[] data, out ClockRecord record)
        {
            GpsClockRecord clockRecord;
            bool parsed = GpsClockRecord.TryParse(data, out clockRecord);
            // The out parameter is assigned even when parsing fails, so callers must check the
            // returned bool before using record.
            record = clockRecord;
            return parsed;
        }

        #endregion

        #region GPS Members

        /// <summary>
        /// Command 49 reads the collector's configuration: the Mifare address it reads the cards at (4 bytes,
        /// little-endian). A one-byte reply is the clock's result code: false.
        /// </summary>
        public bool GetConfiguration(out Int32 mifareAddress)
        {
            // Set first so that a short reply returns false with the address at 0.
            mifareAddress = 0;
            byte[] response = _connection.SendCommandAndGetHdlcResult(new byte[] { 49 });
            // A missing or empty reply throws, but a reply of one to three bytes returns false
            // instead.
            if (response == null || response.Length == 0)
                throw new InvalidRecordException(string.Empty);
            if (response.Length < 4)
                return false;
            // Reads four bytes from offset 0, so in a longer reply only the first four bytes are
            // used.
            mifareAddress = Hdlc.BytesToInt32(response, 0, 4);
            return true;
        }

        #endregion
    }
}
