/*
 * Holds per-port shared state: four lock objects supplied by the caller, the port object, a fixed
 * data string, a check-record collection, the last read text and an initialized flag. It also
 * keeps a list of connections currently using the port. The lock objects are only stored and
 * exposed here, so callers sharing one NewPortData instance can synchronize their send and read
 * operations on the same objects. Only the active-connection list is guarded internally, by its
 * own private lock.
 */
using System.Collections.Generic;

namespace TorleTor
{
    public class NewPortData
    {
        private readonly object _activeConnectionsLock = new object();
        /// <summary>
        /// Add accepts duplicates and Remove drops only the first match, so each add needs its own
        /// remove for the count to return to zero.
        /// </summary>
        private readonly List<Connection> _activeNewConnections = new List<Connection>();
        private readonly object _sendCommandLock;
        private readonly object _getResultLock;
        private readonly object _sendCommandAndGetResultLock;
        private readonly object _sendCommandAndGetResultExtendedLock;
        private readonly object _port;
        private readonly string _data;
        private readonly PCCheckRecords _pcCheckRecords = new PCCheckRecords();
        public PCCheckRecords PCCheckRecords
        {
            get
            {
                return _pcCheckRecords;
            }
        }

        public string LastReadData { get; set; }

        public NewPortData(object sendCommandLock, object getResultLock, object sendCommandAndGetResultLock, 
            object sendCommandAndGetResultExtendedLock, object port, string data, bool initialized)
        {
            _sendCommandLock = sendCommandLock;
            _getResultLock = getResultLock;
            _sendCommandAndGetResultLock = sendCommandAndGetResultLock;
            _sendCommandAndGetResultExtendedLock = sendCommandAndGetResultExtendedLock;
            _port = port;
            _data = data;
            // Starts as an empty string rather than null.
            LastReadData = string.Empty;
            Initialized = initialized;
        }

        public object SendCommandLock
        {
            get { return _sendCommandLock; }
        }

        public object GetResultLock
        {
            get { return _getResultLock; }
        }

        public object SendCommandAndGetResultLock
        {
            get { return _sendCommandAndGetResultLock; }
        }

        public object SendCommandAndGetResultExtendedLock
        {
            get { return _sendCommandAndGetResultExtendedLock; }
        }

        public object Port
        {
            get { return _port; }
        }

        public string Data
        {
            get { return _data; }
        }

        public bool Initialized { get; set; }

        public void AddActiveNewConnections(Connection connection)
        {
            lock (_activeConnectionsLock)
            {
                _activeNewConnections.Add(connection);
            }
        }
        public void RemoveActiveNewConnections(Connection connection)
        {
            lock (_activeConnectionsLock)
            {
                // Removing a connection that was never added leaves the list unchanged.
                _activeNewConnections.Remove(connection);
                
            }
        }

        public int ActiveConnectionsCount
        {
            get { return _activeNewConnections.Count; }
        }
    }
}
