/*
 * Models one Tibbo DS device and configures it over two channels. Static Login and Logout frame
 * commands with an STX prefix and a CR suffix and send them over an existing Connection. Instance
 * methods send bare command strings as UDP datagrams to port 32767 of the address passed to
 * Connect, so Connect must succeed before any of them. Each instance setter sends one command,
 * waits through GetResult, and reports success only when the reply is exactly "A". Pars builds a
 * device from a slash-separated status string, and TryPars wraps it for callers that discover
 * devices.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Threading;

namespace TorleTor
{
    /// <summary>
    /// Tibbo DS serial-to-Ethernet converter, configured over UDP.
    /// </summary>
    public class TibboDS
    {
        #region Commands

        /// <summary>
        /// Number of empty 50 ms polls GetResult allows before it stops waiting, so a silent device
        /// costs roughly half a second plus message-pump time.
        /// </summary>
        private const int MaxRetryCout = 10;

        //Tibbo Signals, Flags and String Commands
        //Password Commands
        private const string LoginCommand = "L";
        private const string LogoutCommand = "O";

        //Replies
        private const string OkReply = "A";
        private const string RejectedReply = "R";
        private const string DeniedReply = "D";

        #endregion

        #region Private Members

        /// <summary>
        /// Created by Connect and cleared by a failed Connect or by Disconnect; every instance
        /// command checks it for null and connected state before using it.
        /// </summary>
        private UdpClient _udpClient;

        #endregion

        #region Public Properties

        public string MACAddress { get; set; }

        public int DataPortNumber { get; set; }

        public DSProgrammingMode ProgrammingMode { get; set; }

        public DSErrorStatus ErrorStatus { get; set; }

        public DSIPAddressStatus IPAddressStatus { get; set; }

        public DSDataConnectionStatus DataConnectionStatus { get; set; }

        public DSOverflowState EthernetToSerialBufferOverflowState { get; set; }

        public DSOverflowState SerialToEthernetBufferOverflowState { get; set; }

        public string OwnerName { get; set; }

        public string DeviceName { get; set; }

        /// <summary>
        /// کی هم در شبکه آن ها با این آی پی مشخص می شوند IP آدرس این واسط تبدیل
        /// </summary>
        public string IPAddress { get; set; }

        #endregion

        /// <summary>
        /// Only the MAC address is set here; the other properties keep their defaults until Pars or
        /// a caller fills them.
        /// </summary>
        public TibboDS(string macAddress)
        {
            MACAddress = macAddress;
        }

        #region Private Methods

        /// <summary>
        /// Sends a command
        /// </summary>
        ///<param name="connection">Connection</param>
        ///<param name="command">Command</param>
        private static void SendCommand(Connection connection, string command)
        {
            // Framing adds one character at each end, so "O" becomes STX, 'O', CR, three
            // characters in all.
            command = "\u0002" + command + "\r";

            // Counts failed sends; each failure retries the send, and the last exception is
            // rethrown once the count equals connection.RetryCount.
            int retryCount = 0;
            while (true)
            {
                try
                {
                    connection.SendCommandWithoutEncoding(command);
                }
                catch
                {
                    retryCount++;

                    if (retryCount == connection.RetryCount)
                        throw;
                    else
                        continue;
                }
                // Reached only after a send that did not throw.
                break;
            }

        }


        /// <summary>
        /// Gets result of sending a command
        /// </summary>
        ///<param name="connection">Connection</param>
        ///<param name="resultLength">Result Length</param>
        private static string GetResult(Connection connection, int resultLength)
        {
            // Two extra characters are read to cover the STX and CR framing, so Login's
            // one-character reply reads three characters.
            string tempResult = connection.GetResultWithoutDecoding(resultLength + 2);

            tempResult = tempResult.Substring(1, tempResult.Length - 2); //strip STX and CR

            return tempResult;
        }

        /// <summary>
        /// Gets result of sending a command
        /// </summary>
        ///<param name="connection">Connection</param>
        private static string GetLogoutResult(Connection connection)
        {
            // Reads one character without removing any framing, and Logout discards it.
            return connection.GetResultWithoutDecoding(1);
        }

        #endregion

        /// <summary>
        /// Login TibboDS
        /// </summary>
        /// <param name="connection">Connection</param>
        /// <param name="loginPassword">Password</param>
        /// <returns>TibboDSLoginException</returns>
        public static bool Login(Connection connection, string loginPassword)
        {
            try
            {
                // A null password becomes empty, so the command sent is just "L".
                if (loginPassword == null)
                    loginPassword = string.Empty;
                // Keeps the first six characters, so "abcdefgh" is sent as "Labcdef".
                if (loginPassword.Length > 6)
                    loginPassword = loginPassword.Substring(0, 6);

                string command = LoginCommand + loginPassword;
                SendCommand(connection, command);

                // Only an exact "A" after stripping counts as success; any other reply returns
                // false.
                if (GetResult(connection, 1) == OkReply)
                    return true;
                else
                    return false;
            }
            catch
            {
                // Any exception from sending, reading or stripping is replaced by a
                // TibboDSLoginException built with no arguments.
                throw new TibboDSLoginException();
            }
        }

        /// <summary>
        /// Logout TibboDS
        /// </summary>
        ///<param name="connection">Connection</param>
        static public void Logout(Connection connection)
        {
            // Logout does not check the reply, and exceptions from sending or reading reach the
            // caller.
            SendCommand(connection, LogoutCommand);

            GetLogoutResult(connection);
        }


        public bool Connect(string ipAddress)
        {
            try
            {
                // An already connected client is reused and ipAddress is ignored, so Disconnect
                // must come first to switch to another device.
                if (_udpClient != null && _udpClient.Client.Connected)
                    return true;

                _udpClient = new UdpClient();
                // UDP Connect only fixes the default remote endpoint and performs no handshake, so
                // success does not show that the device is reachable. Port 32767 is the same port
                // TibboDSManager uses for discovery.
                _udpClient.Connect(ipAddress, 32767);
                return true;
            }
            catch
            {
                // Clearing the field makes later commands return false or an empty reply instead
                // of using a broken client.
                _udpClient = null;
                return false;
            }

        }

        public void Disconnect()
        {
            if (_udpClient != null)
            {
                // The field is set to null after Close so that the next Connect creates a fresh
                // client.
                _udpClient.Close();
                _udpClient = null;
            }
        }

        /// <summary>
        /// Unlike the static overload, this adds no STX/CR framing; text is encoded with code page
        /// 1252, and any send error returns false instead of throwing.
        /// </summary>
        private bool SendCommand(string command)
        {
            if (_udpClient != null && _udpClient.Client.Connected)
            {
                try
                {
                    byte[] buffer = System.Text.Encoding.GetEncoding(1252).GetBytes(command);
                    _udpClient.Send(buffer, buffer.Length);
                    return true;
                }
                catch 
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Waits for data by polling Available every 50 ms while pumping Windows Forms messages.
        /// After a datagram arrives it loops and waits again, so it returns the last datagram
        /// received before about ten empty polls in a row. It returns an empty string when nothing
        /// arrives, on any exception, or when not connected.
        /// </summary>
        private string GetResult()
        {
            if (_udpClient != null && _udpClient.Client.Connected)
            {
                try
                {
                    int retryWaitingForReply;
                    IPEndPoint remoteEP = new IPEndPoint(System.Net.IPAddress.Any, 0);
                    var retryReceive = false;
                    byte[] rByte = null;

                    while (!retryReceive)
                    {
                        // The counter is reset after every received datagram, so the timeout
                        // counts from the most recent reply.
                        retryWaitingForReply = 0;
                        while (_udpClient.Available == 0)
                        {
                            // Repeats the loop condition, so every pass counts one empty poll.
                            if (_udpClient.Available == 0)
                            {
                                retryWaitingForReply++;
                                if (retryWaitingForReply >= MaxRetryCout)
                                {
                                    // Setting this flag ends both loops; the outer loop only stops
                                    // after a wait that times out.
                                    retryReceive = true;
                                    break;
                                }
                            }

                            Thread.Sleep(50);
                            Application.DoEvents();
                        }
                        // Receive is called only when the inner loop ended because data was
                        // waiting, so it does not block.
                        if (!retryReceive)
                            rByte = _udpClient.Receive(ref remoteEP);
                    }
                    
                    // rByte stays null only when no datagram arrived at all.
                    if(rByte!=null)
                        return System.Text.Encoding.GetEncoding(1252).GetString(rByte);
                    
                    return string.Empty;
                }
                catch
                {
                    return string.Empty;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Applies the same null and six-character rules as the static Login, but reports failure
        /// as false instead of throwing.
        /// </summary>
        public bool Login(string loginPassword)
        {
            if (loginPassword == null)
                loginPassword = string.Empty;
            if (loginPassword.Length > 6)
                loginPassword = loginPassword.Substring(0, 6);

            // Sends "L" plus the password without framing; only an exact "A" reply returns true.
            if (SendCommand(LoginCommand + loginPassword))
                return GetResult() == OkReply?true:false;

            return false;
        }

        public bool Logout()
        {
            // Unlike the static Logout, the reply is checked here and must be "A".
            if (SendCommand(LogoutCommand))
                return GetResult() == OkReply?true:false;

            return false;
        }

        public bool SetPassword(string loginPassword)
        {
            if (loginPassword.Length > 6)
                loginPassword = loginPassword.Substring(0, 6);
            // The command is "SPW" followed by at most six characters, so "abcdefgh" is sent as
            // "SPWabcdef".
            if (SendCommand("SPW" + loginPassword))
                return GetResult() == OkReply ? true : false;

            return false;
        }

        public bool SetConnectionTimeout(uint timeout)
        {
            // Clamped to 99 and sent as unpadded decimal text, so 150 becomes "SCT99" and 5
            // becomes "SCT5".
            if (timeout > 99)
                timeout = 99;
            if (SendCommand("SCT" + timeout.ToString()))
                return GetResult() == OkReply ? true : false;

            return false;
        }


        public bool SetTransportProtocol(TransportProtocolMode transportProtocolMode)
        {
            // The enum is sent as its integer value in decimal; the enum's definition fixes what
            // each number means.
            if (SendCommand("STP" + (int)transportProtocolMode))
                return GetResult() == OkReply ? true : false;

            return false;
        }

        public bool SetRoutingMode(RoutingMode routingMode)
        {
            if (SendCommand("SRM" + (int)routingMode))
                return GetResult() == OkReply ? true : false;

            return false;
        }

        public bool SetSourceIPFiltering(bool Enable)
        {
            // The bool becomes "1" or "0", so enabling filtering sends "SSF1".
            int enableSourceIPFiltering = Enable ? 1 : 0;
            if (SendCommand("SSF" + enableSourceIPFiltering))
                return GetResult() == OkReply ? true : false;

            return false;
        }

        public bool SetDataLogin(bool Enable)
        {
            int enableDataLogin = Enable ? 1 : 0;
            // Same encoding as SSF: enabling sends "SDL1" and disabling sends "SDL0".
            if (SendCommand("SDL" + enableDataLogin))
                return GetResult() == OkReply ? true : false;

            return false;
        }


        public bool SetSerialInterface(SerialInterfaceMode serialInterfaceMode)
        {
            if (SendCommand("SSI" + (int)serialInterfaceMode))
                return GetResult() == OkReply ? true : false;

            return false;
        }

        public bool SetFlowControl(bool Enable)
        {
            int enableFlowControl = Enable ? 1 : 0;
            // Enabling sends "SFC1" and disabling sends "SFC0".
            if (SendCommand("SFC" + enableFlowControl))
                return GetResult() == OkReply ? true : false;

            return false;
        }

        public bool SetDTRMode(DTRMode dtrMode)
        {
            if (SendCommand("SDT" + (int)dtrMode))
                return GetResult() == OkReply ? true : false;

            return false;
        }

        /// <summary>
        /// Expects "A" followed by a number, so "A5" is cast to (BaudrateMode)5. If the send fails,
        /// the reply is empty, or the first character is not "A", the result is B300. int.Parse is
        /// not guarded, so a non-numeric tail throws out of this method.
        /// </summary>
        public BaudrateMode GetBaudrate()
        {
            if (SendCommand("GBR"))
            {
                var result = GetResult();
                if (!string.IsNullOrEmpty(result) && result[0].ToString() == OkReply)
                    return (BaudrateMode)int.Parse(result.Substring(1, result.Length - 1));
            }

            return BaudrateMode.B300;
        }

        public bool SetBaudrate(BaudrateMode baudrateMode)
        {
            if (SendCommand("SBR" + (int)baudrateMode))
                return GetResult() == OkReply ? true : false;

            return false;
        }

        public bool SetParity(ParityMode parityMode)
        {
            if (SendCommand("SPR" + (int)parityMode))
                return GetResult() == OkReply ? true : false;

            return false;
        }

        public bool SetBitsPerByte(BitsPerByteMode bitsPerByteMode)
        {
            if (SendCommand("SBB" + (int)bitsPerByteMode))
                return GetResult() == OkReply ? true : false;

            return false;
        }

        public bool SetMaximumPacketLength(uint length)
        {
            // Clamped to the range 1 to 255, so 0 sends "SML1" and 300 sends "SML255".
            if (length > 255)
                length = 255;
            if (length < 1)
                length = 1;

            if (SendCommand("SML" + length.ToString()))
                return GetResult() == OkReply ? true : false;

            return false;
        }

        public bool SetMaximumIntercharacterDelay(uint delay)
        {
            // Only an upper bound of 255 is applied, so 0 is sent unchanged as "SMD0".
            if (delay > 255)
                delay = 255;
            if (SendCommand("SMD" + delay.ToString()))
                return GetResult() == OkReply ? true : false;

            return false;
        }

        public bool Reset()
        {
            // Success is judged by silence: GetResult returns empty when no datagram arrives
            // within its polls, and also when it hits an exception.
            if (SendCommand("E"))
                return GetResult() == string.Empty ? true : false;

            return false;
        }

        public bool SetIpAddress(System.Net.IPAddress ipAddress)
        {
            if (SendCommand("SIP" + ipAddress))
                return GetResult() == OkReply ? true : false;

            return false;
        }


        /// <summary>
        /// Parses data string into TibboDS object
        /// </summary>
        /// <param name="data">Data string</param>
        /// <returns>TibboDS object</returns>
        public static TibboDS Pars(string data)
        {
            // Needs at least six '/'-separated fields. Field 0 is the MAC address after its first
            // character, field 1 is the port, field 2 characters 1 to 4 are status flags
            // (character 0 is not read), field 3 characters 0 and 1 are overflow flags, and fields
            // 4 and 5 are the names. A missing field, a short flag string or a non-numeric port
            // throws.
            var fields = data.Split('/');
            TibboDS tibboDS = new TibboDS(fields[0].Substring(1, (fields[0].Length - 1)));
            tibboDS.DataPortNumber = int.Parse(fields[1]);

            // In every flag switch, '*' and any unknown character map to the same default state.
            switch (fields[2][1])
            {
                case '*':
                    tibboDS.ProgrammingMode = DSProgrammingMode.None;
                    break;
                case 'S':
                    tibboDS.ProgrammingMode = DSProgrammingMode.Serial;
                    break;
                case 'U':
                    tibboDS.ProgrammingMode = DSProgrammingMode.OutOfBandUDP;
                    break;
                case 'T':
                    tibboDS.ProgrammingMode = DSProgrammingMode.InbandTCPOrCommandPhaseTCP;
                    break;
                default:
                    tibboDS.ProgrammingMode = DSProgrammingMode.None;
                    break;
            }

            switch (fields[2][2])
            {
                case '*':
                    tibboDS.ErrorStatus = DSErrorStatus.NoErrorsDetected;
                    break;
                case 'E':
                    tibboDS.ErrorStatus = DSErrorStatus.RunningInTheErrorMode;
                    break;
                case 'N':
                    tibboDS.ErrorStatus = DSErrorStatus.EthernetPortFailure;
                    break;
                default:
                    tibboDS.ErrorStatus = DSErrorStatus.NoErrorsDetected;
                    break;
            }

            switch (fields[2][3])
            {
                case '*':
                    tibboDS.IPAddressStatus = DSIPAddressStatus.NotObtainedYet;
                    break;
                case 'I':
                    tibboDS.IPAddressStatus = DSIPAddressStatus.ObtainedViaDHCP;
                    break;
                case 'M':
                    tibboDS.IPAddressStatus = DSIPAddressStatus.FixedSetManually;
                    break;
                default:
                    tibboDS.IPAddressStatus = DSIPAddressStatus.NotObtainedYet;
                    break;
            }

            switch (fields[2][4])
            {
                case '*':
                    tibboDS.DataConnectionStatus = DSDataConnectionStatus.Closed;
                    break;
                case 'A':
                    tibboDS.DataConnectionStatus = DSDataConnectionStatus.SendingARPOrEstablishingPPPLink;
                    break;
                case 'O':
                    tibboDS.DataConnectionStatus = DSDataConnectionStatus.BeingEstablished;
                    break;
                case 'C':
                    tibboDS.DataConnectionStatus = DSDataConnectionStatus.TCPConnectionEstablishedOrBeingClosed;
                    break;
                case 'U':
                    tibboDS.DataConnectionStatus = DSDataConnectionStatus.UDPConnectionEstablished;
                    break;
                case 'R':
                    tibboDS.DataConnectionStatus = DSDataConnectionStatus.ResetByRemoteHost;
                    break;
                case 'F':
                    tibboDS.DataConnectionStatus = DSDataConnectionStatus.LinkServerLoginFailed;
                    break;
                case 'L':
                    tibboDS.DataConnectionStatus = DSDataConnectionStatus.LinkServerLoginInProgress;
                    break;
                default:
                    tibboDS.DataConnectionStatus = DSDataConnectionStatus.Closed;
                    break;
            }
          
            // The overflow flags start at index 0 of field 3, unlike field 2, whose index 0 is
            // skipped.
            switch (fields[3][0])
            {
                case '*':
                    tibboDS.EthernetToSerialBufferOverflowState = DSOverflowState.NoOverflow;
                    break;
                case 'E':
                    tibboDS.EthernetToSerialBufferOverflowState = DSOverflowState.OverflowDetected;
                    break;
                default:
                    tibboDS.EthernetToSerialBufferOverflowState = DSOverflowState.NoOverflow;
                    break;
            }
            switch (fields[3][1])
            {
                case '*':
                    tibboDS.SerialToEthernetBufferOverflowState = DSOverflowState.NoOverflow;
                    break;
                case 'S':
                    tibboDS.SerialToEthernetBufferOverflowState = DSOverflowState.OverflowDetected;
                    break;
                default:
                    tibboDS.SerialToEthernetBufferOverflowState = DSOverflowState.NoOverflow;
                    break;
            }

            // Fields after index 5 are ignored.
            tibboDS.OwnerName = fields[4];

            tibboDS.DeviceName = fields[5];

            return tibboDS;
        }

        /// <summary>
        /// Tries to parse data string into TibboDS object.
        /// Returns False if supplied data string format is invalid
        /// </summary>
        /// <param name="data">Data string</param>
        /// <param name="tibboDS">TibboDS object</param>
        /// <returns>Returns False if supplied data string format is invalid</returns>
        public static bool TryPars(string data, out TibboDS tibboDS)
        {
            // Any exception from Pars, including index, null and format errors, gives false with a
            // null device.
            try
            {
                tibboDS = Pars(data);
                return true;
            }
            catch
            {
                tibboDS = null;
                return false;
            }
        }
    }
}
