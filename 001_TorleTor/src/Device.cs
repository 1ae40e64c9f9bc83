using System;

namespace TorleTor
{
    public abstract class Device
    {
        public abstract DateTime GetDateTime();
        public abstract void SetDateTime(DateTime dateTime);
        public abstract string GetModel();
        public abstract string GetFirmwareVersion();
        public abstract bool IsEmpty();
        public abstract Record GetRecord();
        public abstract void NextRecord();

        protected Connection _connection;
        /// <summary>
        /// Stores the connection's CreateEncryptedConnection result instead of the given
        /// connection. All later commands go through that object.
        /// </summary>
        protected void SetConnection(Connection connection)
        {
            _connection = connection.CreateEncryptedConnection;
        }
        /// <summary>
        /// SetConnection must run first. Otherwise _connection is null and this throws.
        /// </summary>
        protected void SetProtocol(ProtocolType protocolType, int sourceAddress, int destAddress, EncryptionMode encryptionMode)
        {
            _connection.SetProtocol(protocolType, sourceAddress, destAddress, encryptionMode);
        }
    }
}
