/*
 * Holds the per-port state for device communication: four lock objects, a port object and a data
 * string, all fixed at construction, plus mutable LastReadData and Initialized values. It also
 * owns one PCCheckRecords store and a list of active connections guarded by its own private lock.
 */
using System.Collections.Generic;

namespace TorleTor
{
    /// <summary>
    /// Class stores data necessary to work with device - actual only for comports
    /// </summary>
    public class PortData
    {
        private readonly object _activeConnectionsLock = new object();
        private readonly List<Connection> _activeConnections = new List<Connection>();
        /// <summary>
        /// Created once per PortData and exposed through the property, so every caller of one port
        /// shares the same record store.
        /// </summary>
        private readonly PCCheckRecords _pcCheckRecords = new PCCheckRecords();

        public PCCheckRecords PCCheckRecords
        {
            get
            {
                return _pcCheckRecords;
            }
        }

        public string LastReadData { get; set; }

        /// <summary>
        /// The lock objects are stored exactly as passed rather than created here, so callers
        /// decide whether locks are shared between ports.
        /// </summary>
        public PortData(object sendCommandLock,
            object getResultLock,
            object sendCommandAndGetResultLock,
            object sendCommandAndGetResultExtendedLock,
            object port,
            string data,
            bool initialized)
        {
            _sendCommandLock = sendCommandLock;
            _getResultLock = getResultLock;
            _sendCommandAndGetResultLock = sendCommandAndGetResultLock;
            _sendCommandAndGetResultExtendedLock = sendCommandAndGetResultExtendedLock;
            _port = port;
            _data = data;
            // Starts as an empty string rather than null, whatever the data argument holds.
            LastReadData = string.Empty;
            Initialized = initialized;
        }

        private readonly object _sendCommandLock;
        public object SendCommandLock
        {
            get
            {
                return _sendCommandLock;
            }
        }

        private readonly object _getResultLock;
        public object GetResultLock
        {
            get
            {
                return _getResultLock;
            }
        }

        private readonly object _sendCommandAndGetResultLock;
        public object SendCommandAndGetResultLock
        {
            get
            {
                return _sendCommandAndGetResultLock;
            }
        }

        private readonly object _sendCommandAndGetResultExtendedLock;
        public object SendCommandAndGetResultExtendedLock
        {
            get
            {
                return _sendCommandAndGetResultExtendedLock;
            }
        }

        private readonly object _port;
        public object Port
        {
            get
            {
                return _port;
            }
        }

        private readonly string _data;
        public string Data
        {
            get
            {
                return _data;
            }
        }

        public bool Initialized { get; set; }

        public void AddActiveConnections(Connection connection)
        {
            // Duplicates are not checked, so the same connection added twice is counted twice.
            lock (_activeConnectionsLock)
                _activeConnections.Add(connection);
        }

        public void RemoveActiveConnections(Connection connection)
        {
            // List.Remove drops only the first matching entry and does nothing if the connection
            // is absent.
            lock (_activeConnectionsLock)
                _activeConnections.Remove(connection);
        }

        public int ActiveConnectionsCount
        {
            get
            {
                // Count is read outside _activeConnectionsLock, so it is a snapshot that
                // concurrent adds or removes can change right after.
                return _activeConnections.Count;
            }
        }
    }
}
