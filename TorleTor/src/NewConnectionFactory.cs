/*
 * Builds serial and TCP/IP connection objects and logs the chosen values at verbose level. For
 * serial connections it sets timeouts and a read delay; for TCP/IP it also sets login settings and
 * a module type. The short overloads supply fixed defaults and pass down to a longer overload of
 * their kind, which alone constructs the object and sets its properties. CreateConnection copies
 * an existing connection by reading its settings back and calling those same overloads, so the
 * result is a newly constructed object rather than the one passed in.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;

namespace TorleTor
{
    public class NewConnectionFactory
    {
        public static NewConnection CreateSerialConnection(int portNumber, int baudRate, Parity parity)
        {
            // Defaults are a read timeout of 10000, a write timeout of 2000 and no wait before
            // reading.
            return CreateSerialConnection(portNumber, baudRate, parity, 10000, 2000, 0);
        }

        public static NewConnection CreateSerialConnection(int portNumber, int baudRate, Parity parity, int readTimeOut, int writeTimeOut, int waitBeforeRead)
        {
            // Timeouts go through the constructor, while WaitBeforeRead is set afterwards through
            // the object initializer, before the log call.
            var connection = new NewSerialConnection2(portNumber, baudRate, parity, readTimeOut, writeTimeOut)
            {
                WaitBeforeRead = waitBeforeRead
            };
            Logger.Log(TraceEventType.Verbose, "WaitBeforRead set to: " + waitBeforeRead);
            return connection;
        }

        public static NewConnection CreateTCPIPConnection(string ip, int port)
        {
            return CreateTCPIPConnection(ip, port, 0, 10000, 2000);
        }

        public static NewConnection CreateTCPIPConnection(string ip, int port, int waitBeforeRead, int readTimeOut, int writeTimeOut)
        {
            // Passes protection off, an empty login and password and a fixed module type. This
            // path goes through the nine-argument overload, so ReadInCompleteTimeOut is left as
            // the constructor sets it.
            return CreateTCPIPConnection(ip, port, waitBeforeRead, readTimeOut, writeTimeOut, false, String.Empty, String.Empty, NetworkModuleType.Tibbo);
        }

        public static NewConnection CreateTCPIPConnection(string ip, int port, int waitBeforeRead, int readTimeOut, int writeTimeOut, int readInCompleteTimeout)
        {
            return CreateTCPIPConnection(ip, port, waitBeforeRead, readTimeOut, writeTimeOut, readInCompleteTimeout, false, String.Empty, String.Empty, NetworkModuleType.Tibbo);
        }

        /// <summary>
        /// Differs from the ten-argument overload only in not assigning ReadInCompleteTimeOut.
        /// </summary>
        public static NewConnection CreateTCPIPConnection(string ip, int port, int waitBeforeRead, int readTimeOut, int writeTimeOut, bool isProtected, string login, string password, NetworkModuleType moduleType)
        {
            var connection = new NewTcpipConnection(ip, port, readTimeOut, writeTimeOut);
            connection.WaitBeforeRead = waitBeforeRead;
            connection.IsProtected = isProtected;
            connection.Login = login;
            connection.Password = password;
            connection.NetworkModuleType = moduleType;
            // The log line records the read delay, address and port but none of the login values.
            Logger.Log(TraceEventType.Verbose, "WaitBeforRead set to: " + waitBeforeRead + Environment.NewLine + "IP set to: " + ip + Environment.NewLine + "Port Read set to: " + port);
            return connection; 
        }

        public static NewConnection CreateTCPIPConnection(string ip, int port, int waitBeforeRead, int readTimeOut, int writeTimeOut, int readInCompleteTimeout, bool isProtected, string login, string password, NetworkModuleType moduleType)
        {
            var connection = new NewTcpipConnection(ip, port, readTimeOut, writeTimeOut);
            connection.WaitBeforeRead = waitBeforeRead;
            connection.ReadInCompleteTimeOut = readInCompleteTimeout;
            connection.IsProtected = isProtected;
            connection.Login = login;
            connection.Password = password;
            connection.NetworkModuleType = moduleType;
            Logger.Log(TraceEventType.Verbose, "WaitBeforRead set to: " + waitBeforeRead + Environment.NewLine + "IP set to: " + ip + Environment.NewLine + "Port Read set to: " + port);
            return connection;
        }

        public static NewConnection CreateConnection(NewConnection connection)
        {
            if (connection is NewSerialConnection2)
            {
                var serial = (NewSerialConnection2)connection;
                return CreateSerialConnection(serial.PortNumber, serial.BaudRate, serial.Parity, serial.ReadTimeout, serial.WriteTimeout, serial.WaitBeforeRead);
            }
            if (connection is NewTcpipConnection)
            {
                var tcpip = (NewTcpipConnection) connection;
                // The copy carries the timeouts, read delay, login settings and module type
                // through the ten-argument overload.
                return CreateTCPIPConnection(tcpip.IP, tcpip.Port, tcpip.WaitBeforeRead, tcpip.ReadTimeout, tcpip.WriteTimeout, tcpip.ReadInCompleteTimeOut, tcpip.IsProtected, tcpip.Login, tcpip.Password, tcpip.NetworkModuleType);
            }
            // A connection of neither known type, or a null argument, yields null rather than an
            // exception.
            return null;
        }
    }
}
