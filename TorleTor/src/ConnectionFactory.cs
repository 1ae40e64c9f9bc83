/*
 * Builds serial, modem and TCP/IP connection objects and copies an existing connection. Each short
 * overload fills fixed defaults and forwards to the longest overload of its kind. The longest
 * overload runs the constructor, sets the remaining properties through an object initializer and
 * writes a Verbose log line. CreateConnection reads the properties back from an existing object
 * and feeds them to those same full overloads, so a copy follows the same path as a new
 * connection.
 */
using System;
using System.IO.Ports;

namespace TorleTor
{
    /// <summary>
    /// This class provides convenience methods to create connection objects.
    /// </summary>
    public static  class ConnectionFactory
    {

        /// <summary>
        /// Creates the serial connection.
        /// </summary>
        public static Connection CreateSerialConnection(int portNumber, int baudRate, Parity parity)
        {
            // Defaults: read timeout 10000, write timeout 2000 and wait-before-read 0, in that
            // argument order.
            return CreateSerialConnection(portNumber,baudRate,parity,10000,2000,0);
        }

        /// <summary>
        /// Creates the serial connection.
        /// </summary>
        public static Connection CreateSerialConnection(int portNumber, int baudRate, Parity parity, 
                                                        int readTimeOut, int writeTimeOut, int waitBeforeRead)
        {   
            // The initializer assigns WaitBeforeRead only after the constructor has run with the
            // port, speed, parity and both timeouts.
            var connection = new SerialConnection(portNumber, baudRate, parity, readTimeOut, writeTimeOut)
            {WaitBeforeRead = waitBeforeRead};
            // Only the wait value is logged; port and timeouts are not.
            Logger.Log(System.Diagnostics.TraceEventType.Verbose,"WaitBeforRead set to: " + waitBeforeRead);
            return connection;
        }

        /// <summary>
        /// Creates the modem connection.
        /// </summary>
        public static Connection CreateModemConnection(int portNumber, int baudRate, Parity parity, 
                                                    string telephoneNumber, bool isPulseDialing)
        {
            // Uses the same timeouts as the serial default (10000 read, 2000 write) but a
            // wait-before-read of 50 instead of 0.
            return CreateModemConnection(portNumber, baudRate, parity, 10000, 2000,50, 
                                            telephoneNumber, isPulseDialing);
        }

        /// <summary>
        /// Creates the modem connection.
        /// </summary>
        public static Connection CreateModemConnection(int portNumber, int baudRate, Parity parity, 
                                                    int readTimeOut, int writeTimeOut,int waitBeforeRead,
                                                    string telephoneNumber, bool isPulseDialing)
        {
            // The number and dialing mode are set as properties after construction rather than
            // passed to the constructor.
            ModemConnection connection =  new ModemConnection(portNumber, baudRate, parity, readTimeOut,
                                                              writeTimeOut)
                                                                {WaitBeforeRead = waitBeforeRead,
                                                                 TelephoneNumber = telephoneNumber, 
                                                                 IsPulseDialing= isPulseDialing};
            // Logs the wait value, the telephone number and the pulse-dialing flag on separate
            // lines joined with Environment.NewLine.
            Logger.Log(System.Diagnostics.TraceEventType.Verbose, "WaitBeforRead set to: " + waitBeforeRead +
                                                   Environment.NewLine +
                                                   "TelephoneNumber set to: " + telephoneNumber +
                                                   Environment.NewLine +
                                                   "IsPulseDialing Read set to: " + isPulseDialing);
            return connection;
        }

        /// <summary>
        /// Creates the TCPIP connection.
        /// </summary>
        public static Connection CreateTCPIPConnection(string ip, int port)
        {
            // Note the argument order here: waitBeforeRead (0) comes before readTimeOut (10000)
            // and writeTimeOut (2000). This differs from the serial and modem overloads, where the
            // timeouts come first. The connection is unprotected, with empty login and password
            // strings and the Tibbo module type.
            return CreateTCPIPConnection(ip,port,0,10000,2000,false,string.Empty,string.Empty,NetworkModuleType.Tibbo);
        }

        /// <summary>
        /// Creates the TCPIP connection.
        /// </summary>
        public static Connection CreateTCPIPConnection(string ip, int port, int waitBeforeRead,
                                                       int readTimeOut, int writeTimeOut)
        {
            // Fills the same protection, credential and module defaults as the two-argument
            // overload but keeps the caller's timing values.
            return CreateTCPIPConnection(ip, port, waitBeforeRead,
                                                       readTimeOut, writeTimeOut, false, string.Empty, string.Empty, NetworkModuleType.Tibbo);
        }

        /// <summary>
        /// Creates the TCPIP connection.
        /// </summary>
        public static Connection CreateTCPIPConnection(string ip, int port, int waitBeforeRead,
                                                       int readTimeOut, int writeTimeOut,int readInCompleteTimeout)
        {
            // Sets the same defaults but routes through the overload that also sets
            // ReadInCompleteTimeOut.
            return CreateTCPIPConnection(ip,port,waitBeforeRead,readTimeOut,writeTimeOut,readInCompleteTimeout, false, string.Empty, string.Empty, NetworkModuleType.Tibbo);
        }

        /// <summary>
        /// Creates the TCPIP connection.
        /// </summary>
        public static Connection CreateTCPIPConnection(string ip, int port, int waitBeforeRead,
                                                       int readTimeOut, int writeTimeOut,bool isProtected, string login, string password, NetworkModuleType moduleType)
        {
            // ReadInCompleteTimeOut is not assigned here, so it keeps whatever value the
            // TCPIPConnection constructor leaves it with.
            var connection = new TCPIPConnection(ip, port,readTimeOut , writeTimeOut) {WaitBeforeRead = waitBeforeRead, IsProtected=isProtected, Login=login, Password=password, NetworkModuleType = moduleType};
            // Only the wait value, IP and port are logged; login and password are left out of the
            // message.
            Logger.Log(System.Diagnostics.TraceEventType.Verbose, "WaitBeforRead set to: " + waitBeforeRead +
                                                   Environment.NewLine +
                                                   "IP set to: " + ip +
                                                   Environment.NewLine +
                                                   "Port Read set to: " + port);
            return connection;
        }

        /// <summary>
        /// Creates the TCPIP connection.
        /// </summary>
        public static Connection CreateTCPIPConnection(string ip, int port, int waitBeforeRead,
                                                       int readTimeOut, int writeTimeOut, int readInCompleteTimeout, bool isProtected, string login, string password, NetworkModuleType moduleType)
        {
            // Identical to the previous overload except that ReadInCompleteTimeOut is also
            // assigned from the argument.
            var connection = new TCPIPConnection(ip, port, readTimeOut, writeTimeOut) { WaitBeforeRead = waitBeforeRead, ReadInCompleteTimeOut = readInCompleteTimeout, IsProtected = isProtected, Login = login, Password = password, NetworkModuleType = moduleType };
            Logger.Log(System.Diagnostics.TraceEventType.Verbose, "WaitBeforRead set to: " + waitBeforeRead +
                                                   Environment.NewLine +
                                                   "IP set to: " + ip +
                                                   Environment.NewLine +
                                                   "Port Read set to: " + port);
            return connection;
        }

        /// <summary>
        /// Creates a similar connection as specified in param.
        /// </summary>
        public static Connection CreateConnection(Connection connection)
        {
            // The modem test comes first, so an object that is a ModemConnection is copied with
            // its telephone settings even if it would also pass the SerialConnection test below.
            if(connection is ModemConnection)
            {
                ModemConnection conn = (ModemConnection) connection;
                // Passes the source's own timeouts and wait rather than the defaults used by the
                // short modem overload.
                return CreateModemConnection(conn.PortNumber, conn.BaudRate, conn.Parity, conn.ReadTimeout, conn.WriteTimeout, conn.WaitBeforeRead,
                                             conn.TelephoneNumber, conn.IsPulseDialing);
            }
            if (connection is SerialConnection)
            {
                var conn = (SerialConnection)connection;
                // Copies port, speed, parity, both timeouts and the wait value.
                return CreateSerialConnection(conn.PortNumber, conn.BaudRate, conn.Parity, conn.ReadTimeout, conn.WriteTimeout, conn.WaitBeforeRead);
            }
            if (connection is TCPIPConnection)
            {
                var conn = (TCPIPConnection)connection;
                // The copy goes through the overload that also takes ReadInCompleteTimeOut, so it keeps
                // the source's value.
                return CreateTCPIPConnection(conn.IP, conn.Port, conn.WaitBeforeRead, conn.ReadTimeout,
                                             conn.WriteTimeout, conn.ReadInCompleteTimeOut, conn.IsProtected, conn.Login, conn.Password, conn.NetworkModuleType);
            }
            // Reached for any other connection type and for a null argument, since `is` is false
            // for null, so callers must handle a null result.
            return null;
        }
    }
}
