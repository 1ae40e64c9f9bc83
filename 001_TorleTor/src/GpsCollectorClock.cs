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
                // Each record from this device is 23 bytes long.
                return 23;
            }
        }

        protected override Record ProccessRecordData(byte[] data)
        {
            // now create record from data
            GpsClockRecord clockRecord;
            // A record that fails to parse is rejected with its raw bytes rendered as code page
            // 1252 text, so every byte value maps to a character.
            if (!GpsClockRecord.TryParse(data, out clockRecord))
                throw new InvalidRecordException(System.Text.Encoding.GetEncoding(1252).GetString(data));

            // return the parsed record
            return clockRecord;
        }

        #endregion

        #region GPS Members

        /// <summary>
        /// Sends the single-byte command 49 and only checks that some reply came back; the reply
        /// content is not read, so mifareAddress is always returned as 0 and the result is always
        /// true.
        /// </summary>
        public bool GetConfiguration(out Int32 mifareAddress)
        {
            mifareAddress = 0;
            byte[] response = _connection.SendCommandAndGetHdlcResult(new byte[] { 49 });
            if (response == null || response.Length == 0)
                throw new InvalidRecordException(string.Empty);
            return true;
        }

        #endregion
    }
}
