namespace TorleTor
{
    /// <summary>
    /// The ST-Elite clock: a Clock whose fingerprint module is left as it is when the clock enters
    /// or leaves PC control.
    /// </summary>
    public class StEliteClock : Clock
    {
        public StEliteClock(Connection connection, ProtocolType protocol, int sourceAddress, int destAddress, EncryptionMode encryptionMode, ProtocolType sensorProtocolType)
            : base(connection, protocol, sourceAddress, destAddress, encryptionMode, sensorProtocolType)
        {
        }
    }
}
