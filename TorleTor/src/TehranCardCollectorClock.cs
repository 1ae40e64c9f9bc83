/*
 * Defines a Clock subclass whose constructors forward their arguments unchanged to the matching
 * base Clock constructors. Its only behaviour of its own is how one raw record string is turned
 * into a ClockRecord.
 */
namespace TorleTor
{
    /// <summary>
    /// محصول ثبت زمان کارتی
    /// </summary>
    public class TehranCardCollectorClock : Clock
    {
        #region Constructors

        public TehranCardCollectorClock()
            : base()
        {
        }

        public TehranCardCollectorClock(Connection connection)
            : base(connection)
        {
        }

        public TehranCardCollectorClock(Connection connection, ProtocolType protocol, int sourceAddress, int destAddress, EncryptionMode encryptionMode, ProtocolType sensorProtocolType)
            : base(connection, protocol, sourceAddress, destAddress, encryptionMode, sensorProtocolType)
        {
        }

        public TehranCardCollectorClock(Connection connection, ProtocolType protocol, int trtNumber, ProtocolType sensorProtocolType)
            : base(connection, protocol, trtNumber, sensorProtocolType)
        {
        }

        #endregion

        protected override ClockRecord ProccessRecordData(string result)
        {
            // Parses using the last read time held by the base class and its DateType;
            // ClockRecord.Parse decides what the fixed false, true and 0 arguments mean.
            return ClockRecord.Parse(result, _lastReadDateTime, DateType, false, true, 0);
        }
    }
}
