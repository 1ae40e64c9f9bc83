using System;

namespace TorleTor
{
    /// <summary>
    /// Base of every device, reader and fingerprint sensor: its connection, the protocol that frames what goes over it,
    /// and the link and record members, which go to the connection until a device overrides them.
    /// </summary>
    public class Hardware : IHardware
    {
        protected Connection _connection;
        protected bool _operationCanceled;

        public Connection Connection
        {
            get { return _connection; }
        }

        public Protocol Protocol { get; protected set; }

        /// <summary>
        /// The device's address on its line, as SetProtocol got it.
        /// </summary>
        public int TRTAdress { get; protected set; }

        /// <summary>
        /// Keeps the connection and makes this hardware its owner, whose Protocol frames what the connection sends.
        /// </summary>
        protected void SetConnection(Connection connection)
        {
            _connection = connection;
            _connection.Owner = this;
        }

        protected void SetProtocol(ProtocolType protocolType, int address)
        {
            SetProtocol(protocolType, 1, address, EncryptionMode.None);
        }

        /// <summary>
        /// Creates the protocol object of the type. Types whose framing no class defines yet send and take bytes as they are.
        /// </summary>
        protected void SetProtocol(ProtocolType protocolType, int sourceAddress, int destAddress, EncryptionMode encryptionMode)
        {
            TRTAdress = destAddress;
            switch (protocolType)
            {
                case ProtocolType.RS232:
                case ProtocolType.RS485_GPS:
                    Protocol = new RS232();
                    break;
                case ProtocolType.RS485:
                    Protocol = new RS485(destAddress);
                    break;
                case ProtocolType.RS485_AccessControl:
                    Protocol = new RS485AccessControl(destAddress);
                    break;
                case ProtocolType.Bio:
                    Protocol = new ProtocolBio();
                    break;
                case ProtocolType.Hdlc:
                    Protocol = new Hdlc((byte)sourceAddress, (byte)destAddress, encryptionMode);
                    break;
                case ProtocolType.GNetPlusMifare:
                    Protocol = new GNetPlus((byte)sourceAddress, (byte)destAddress);
                    break;
                case ProtocolType.Fuge:
                    Protocol = new FugeProtocol();
                    break;
                case ProtocolType.Suprema:
                case ProtocolType.Zk:
                case ProtocolType.SilkId:
                    Protocol = new ProtocolSensor(protocolType);
                    break;
                default:
                    Protocol = new Protocol();
                    break;
            }
        }

        public virtual int RetryCount
        {
            get { return _connection.RetryCount; }
        }

        public virtual void Connect()
        {
            _connection.Connect();
        }

        public virtual void Disconnect()
        {
            _connection.Disconnect();
        }

        public virtual bool Connected
        {
            get { return _connection != null && _connection.Connected; }
        }

        public virtual void CancelOperation()
        {
            _operationCanceled = true;
            _connection.CancelOperation();
        }

        public virtual bool TestConnection(bool connectModemConnection, bool disconnectModemConnection)
        {
            return TestConnection(connectModemConnection, disconnectModemConnection, true);
        }

        /// <summary>
        /// Connects when asked or when not connected, asks the device whether it holds records (unless hasCheckEmpty is
        /// false), and disconnects when asked. False when any step fails.
        /// </summary>
        public virtual bool TestConnection(bool connectModemConnection, bool disconnectModemConnection, bool hasCheckEmpty = true)
        {
            try
            {
                if (connectModemConnection || !Connected)
                    Connect();
                if (hasCheckEmpty)
                    IsEmpty();
                return Connected;
            }
            catch (Exception ex)
            {
                Logger.Log(System.Diagnostics.TraceEventType.Error, "TestConnection failed: " + ex.Message);
                return false;
            }
            finally
            {
                if (disconnectModemConnection)
                    Disconnect();
            }
        }

        public virtual string GetSerial()
        {
            throw new NotImplementedException();
        }

        public virtual bool IsEmpty()
        {
            throw new NotImplementedException();
        }

        public virtual Record GetRecord()
        {
            throw new NotImplementedException();
        }

        public virtual void NextRecord()
        {
            throw new NotImplementedException();
        }
    }
}
