using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Net.Sockets;
using System.Net;

namespace TorleTor
{
    /// <summary>
    /// Tibbo Device Server programming tips:
    /// To enable configuration of the TiCon from the ethernet connection,
    /// To connect the Ticon's serial port to GSM modem and be able to use remote device configuration utility through the modem,
    /// Follow these guidelines:
    /// 1.To enable configuration of the TiCon from the ethernet connection, 
    /// you need to set the RM (Routing Mode) variable to '2'. See RM (Routing Mode) Variable.
    /// 2.To be able to open two connections simultaneously,
    /// you need to set the RM (Routing Mode) variable to '1'. See RM (Routing Mode) Variable.
    /// 3.To allow the TiCon to reply on DDP requests,
    /// you need to set the UM (UDP Mode) variable to '0', and the PT (Protocol) variable to '0' or '1'.
    /// (Note that if UM is greater than '0' and PT is greater than '0', DDP makes no sense) 
    /// </summary>

    public class NewTibboDS
    {
        private const int MaxRetryCout = 10;
        private const string LoginCommand = "L";
        private const string LogoutCommand = "O";
        private const string OkReply  = "A";
        private const string RejectedReply = "R";
        private const string DeniedReply = "D";

        private UdpClient _udpClient;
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
        public string IPAddress { get; set; }

        public NewTibboDS(string macAddress)
        {
            MACAddress = macAddress;
        }

        private static void SendCommand(NewConnection connection, string command)
        {
            // Each command is framed with STX (0x02) before it and CR after it.
            var localCommand = "\x02" + command + "\r";

            var retryCount = 0;
            while (true)
            {
                try
                {
                    // Failed sends are retried. The last exception is rethrown only when the
                    // failure count equals connection.RetryCount; if RetryCount is zero or below,
                    // that count is never reached and the loop keeps retrying.
                    connection.SendCommandWithoutEncoding(localCommand);
                }
                catch 
                {
                    retryCount++;
                    if (retryCount == connection.RetryCount)
                        throw;
                    continue;
                }
                return;
            }
        }

        private static string GetResult(NewConnection connection, int resultLength)
        {
            // Reads two more characters than the payload and strips the first and last, the frame
            // markers. For a payload length of 1, it reads 3 characters and returns the middle
            // one.
            var result = connection.GetResultWithoutDecoding(resultLength + 2);
            result = result.Substring(1, result.Length - 2);
            return result;
        }

        private static string GetLogoutResult(NewConnection connection)
        {
            return connection.GetResultWithoutDecoding(1);
        }

        public static bool Login(NewConnection connection, string loginPassword)
        {
            try
            {
                // A null password becomes empty, and longer passwords are cut to the first six
                // characters. For "abcdefgh", "abcdef" is sent.
                if (loginPassword == null)
                    loginPassword = string.Empty;
                if (loginPassword.Length > 6)
                    loginPassword = loginPassword.Substring(0, 6);

                var localCommand = LoginCommand + loginPassword;
                SendCommand(connection, localCommand);
                var result = GetResult(connection, 1);
                if (result == OkReply)
                    return true;

                return false;
            }
            catch
            {
                throw new TibboDSLoginException();
            }
        }

        public static void Logout(NewConnection connection)
        {
            // The logout reply is read as a single unframed character and then discarded.
            SendCommand(connection, LogoutCommand);
            var result = GetLogoutResult(connection);
        }


        public bool Connect(string ipAddress)
        {
            try
            {
                // Reuses an existing socket only while Client.Connected is true. Otherwise a new
                // client replaces it without closing the old one.
                if (_udpClient != null && _udpClient.Client.Connected)
                    return true;

                _udpClient = new UdpClient();
                // Connecting UDP only fixes the default remote endpoint, with no handshake.
                // Success here does not prove a device is listening at that address.
                _udpClient.Connect(ipAddress, 32767);
                return true;
            }
            catch 
            {
                // On any failure the client is cleared, so SendCommand and GetResult return false
                // or an empty string until Connect succeeds.
                _udpClient = null;
                return false;
            }
        }

        public void Disconnect()
        {
            if (_udpClient != null)
            {
                _udpClient.Close();
                _udpClient = null;
            }
        } 

        private bool SendCommand(string command)
        {
            if (_udpClient != null && _udpClient.Client.Connected)
            {
                try
                {
                    // Code page 1252 maps the command string to bytes, and the same code page
                    // decodes the reply. Any character outside that page is not sent as typed.
                    var data = Encoding.GetEncoding(1252).GetBytes(command);
                    _udpClient.Send(data, data.Length);
                    return true;
                }
                catch 
                {
                    return false;
                }
            }

            return false;
        }

        private string GetResult()
        {
            if (_udpClient != null && _udpClient.Client.Connected)
            {
                try
                {
                    var ep = new IPEndPoint(System.Net.IPAddress.Any, 0);

                    var hasRetry = false;
                    Byte[] bytes = null;
                    // After the first datagram is read, the outer loop polls again, so a later
                    // datagram replaces an earlier one. It returns only once a full polling window
                    // passes with nothing new, so the result is the last datagram received.
                    while (!hasRetry)
                    {
                        int retryCount = 0;
                        // Polls every 50 ms for up to MaxRetryCout tries, about 500 ms in all, and
                        // pumps the Windows message loop so the form stays responsive. DoEvents
                        // can run other UI handlers in the middle of this call.
                        while (_udpClient.Available == 0)
                        {
                            if (_udpClient.Available == 0)
                            {
                                retryCount++;
                                if (retryCount >= MaxRetryCout)
                                {
                                    hasRetry = true;
                                    break;
                                }
                            }
                            System.Threading.Thread.Sleep(50);
                            System.Windows.Forms.Application.DoEvents();
                        }

                        if (!hasRetry)
                            bytes = _udpClient.Receive(ref ep);
                    }

                    // Null means nothing arrived in the window. A socket error also returns an
                    // empty string, so callers cannot tell a timeout from a failure.
                    if (bytes != null)
                        return Encoding.GetEncoding(1252).GetString(bytes);

                    return string.Empty;
                }
                catch 
                {
                    return string.Empty;
                }
            }
            else
            {
                return string.Empty;
            }

        }


        #region COMMANDS
        public bool Login(string loginPassword)
        {
            if (loginPassword == null)
                loginPassword = string.Empty;
            if (loginPassword.Length > 6)
                loginPassword = loginPassword.Substring(0, 6);

            if (SendCommand(LoginCommand + loginPassword))
                return GetResult() == OkReply;
            return false;
        }

        public bool Logout()
        {
            if (SendCommand(LogoutCommand))
                return GetResult() == OkReply;
            return false;
        }

        //Set the login password that must be provided at the
        //beginning of each session. Password length is between 1
        //and 6 characters. If password length is lesser than 6, it can
        //be entered or not at the login prompt
        public bool SetPassword(string loginPassword)
        {
            // No null check, unlike Login, so a null password throws here.
            if (loginPassword.Length > 6)
                loginPassword = loginPassword.Substring(0, 6);

            if (SendCommand("SPW" + loginPassword))
                return GetResult() == OkReply;
            return false;
        }

        //Set the value of the number of seconds that can elapse
        //between data transfers before the TCP connection is closed.
        //It is possible to specify a value up to 99 seconds. If
        //nnn=0, then no timeout is fixed
        public bool SetConnectionTimeout(uint timeout)
        {
            // Clamped to 0 to 99, and 0 turns the timeout off. For example, 150 is sent as
            // "SCT99".
            if (timeout > 99)
                timeout = 99;
            if (SendCommand("SCT" + timeout.ToString()))
                return GetResult() == OkReply;
            return false;
        }

        //Set Transport Protocol is configured to be used outside the
        //PPP tunnel
        public bool SetTransportProtocol(TransportProtocolMode transportProtocolMode)
        {
            // Sends the enum's integer value as decimal text, so the enum values have to match the
            // codes the device expects.
            if (SendCommand("STP" + ((int)transportProtocolMode).ToString()))
                return GetResult() == OkReply;

            return false;
        }

        //Set routing mode
        public bool SetRoutingMode(RoutingMode routingMode)
        {
            if (SendCommand("SRM" + ((int)routingMode).ToString()))
                return GetResult() == OkReply;

            return false;
        }

        //Set to 1 (Enable) to accept TCP/UDP packets only from IP
        //packets identical to the destination IP address of the TCP
        //sessions or UDP packets received on a specific UDP socket
        //mechanism	
        public bool SetSourceIPFiltering(bool Enable)
        {
            var value = Enable ? 1 : 0;
            if (SendCommand("SSF" + value.ToString()))
                return GetResult() == OkReply;

            return false;
        }

        //Set data login for further data communication
        public bool SetDataLogin(bool Enable)
        {
            var value = Enable ? 1 : 0;
            if (SendCommand("SDL" + value.ToString()))
                return GetResult() == OkReply;

            return false;
        }

        //Set serial port mode:
        //RS-232     '0'
        //RS-485 two-wire   '1'
        //RS-485 four-wire     '2'
        public bool SetSerialInterface(SerialInterfaceMode serialInterfaceMode)
        {
            if (SendCommand("SSI" + ((int)serialInterfaceMode).ToString()))
                return GetResult() == OkReply;

            return false;
        }

        //Set to 1 (Enable) to use hardware flow control (The
        //same speed and number of bits per byte must be used on
        //both devices
        public bool SetFlowControl(bool Enable)
        {
            var value = Enable ? 1 : 0;
            if (SendCommand("SFC" + value.ToString()))
                return GetResult() == OkReply;

            return false;
        }

        //Program mode (data terminal ready control)
        //DTR is serviced as standard
        //The device is always in programming mode and can be
        //programmed via its serial port
        //The device gets in and out of programming mode by a
        //command from a host via a data connection
        public bool SetDTRMode(DTRMode dtrMode)
        {
            if (SendCommand("SDT" + ((int)dtrMode).ToString()))
                return GetResult() == OkReply;

            return false;
        }

        //Get serial port baud rate
        public BaudrateMode GetBaudrate()
        {
            if (SendCommand("GBR"))
            {
                var result = GetResult();
                // The reply is "A" followed by a decimal number that is cast straight to
                // BaudrateMode. A non-numeric tail makes int.Parse throw, since nothing here
                // catches it.
                if (!string.IsNullOrEmpty(result) && result[0].ToString() == OkReply)
                    return (BaudrateMode)int.Parse(result.Substring(1, result.Length - 1));
                else
                {
                    // A failed or empty reply gives B300, which looks the same as a real B300
                    // reading.
                    return BaudrateMode.B300;
                }
            }
            return BaudrateMode.B300;
        }

        //Set serial port baud rate
        public bool SetBaudrate(BaudrateMode baudrateMode)
        {
            if (SendCommand("SBR" + ((int)baudrateMode).ToString()))
                return GetResult() == OkReply;

            return false;
        }

        //Set serial port parity
        public bool SetParity(ParityMode parityMode)
        {
            if (SendCommand("SPR" + ((int)parityMode).ToString()))
                return GetResult() == OkReply;

            return false;
        }

        //Set serial port number of bits per byte
        public bool SetBitsPerByte(BitsPerByteMode bitsPerByteMode)
        {
            if (SendCommand("SBB" + ((int)bitsPerByteMode).ToString()))
                return GetResult() == OkReply;

            return false;
        }

        //Set maximum serial data packet length in '001-255' bytes
        public bool SetMaximumPacketLength(uint length)
        {
            // Clamped to 1 to 255, sent with no leading zeros. For example, 0 becomes "SML1".
            if (length > 255)
                length = 255;
            if(length < 1)
                length = 1;

            if (SendCommand("SML" + length.ToString()))
                return GetResult() == OkReply;

            return false;
        }

        //Set serial port number intercharacter delay in
        //milliseconds '001-255'
        public bool SetMaximumIntercharacterDelay(uint delay)
        {
            // Only the upper bound of 255 is enforced, so 0 is sent as-is.
            if (delay > 255)
                delay = 255;

            if (SendCommand("SMD" + delay.ToString()))
                return GetResult() == OkReply;

            return false;
        }

        //Reset Command Closes all sessions, does a COLD boot of the 
        //device. The device rolls back its non-volatile settings, 
        //assumes the default non-volatile settings, saves them 
        //in non-volatile memory, and restarts. Since the device is 
        //totally reset, we do not have to logout prior to issuing 
        //this command;
        public bool Reset()
        {
            // Success here means no reply within the poll window, because the device restarts
            // without answering. A lost socket also yields an empty string and so also counts as
            // success.
            if (SendCommand("E"))
                return GetResult() == string.Empty;

            return false;
        } 

        //Set IP address of TiCon
        public bool SetIpAddress(System.Net.IPAddress ipAddress)
        {
            // The address is added through IPAddress.ToString. A null address adds nothing, and a
            // bare "SIP" is sent.
            if (SendCommand("SIP" + ipAddress))
                return GetResult() == OkReply;

            return false;
        }  

        #endregion

        #region PARSE

        //Tibbo DS Format
        //@ss.ss.ss.ss.p[1]d[1]TH[1]e[1]f[1]/XXXXXXXX/ZZZZZZZZ
        //The meaning of different parameters is explained below:

        //ss.ss.ss.ss = IP Address
        //p[1] = Program Mode
        //T = Error status bit signifying a general error
        //H[1] = IP Address status bit
        //e = Data Connection Status
        //f = EthernetToSerial Buffer Overflow Status bit
        //f = serial To EthernetBuffer Overflow Status bit
        //XXXXXXXX = Owner Name
        //ZZZZZZZZ = Device Name
        public static TibboDS Pars(string data)
        {
            // Split on '/' and index fixed slots 0 to 5, so a reply with fewer than six slots
            // throws IndexOutOfRange. A too-short slot 2 or 3, or a non-numeric slot 1, throws as
            // well; TryPars turns all of these into false.
            var strs = data.Split('/');

            // Slot 0 with its first character dropped becomes the constructor argument. For "@ABC"
            // the argument is "ABC".
            var tibboDS = new TibboDS(strs[0].Substring(1, strs[0].Length - 1));
            tibboDS.DataPortNumber = int.Parse(strs[1]);

            // Each status letter sits at a fixed position in slot 2, and position 0 is never read.
            // An unknown letter falls back to the same value as '*', so bad input cannot be told
            // apart from the "none" state.
            switch(strs[2][1])
            {
                case '*': tibboDS.ProgrammingMode = DSProgrammingMode.None; break;
                case 'S': tibboDS.ProgrammingMode = DSProgrammingMode.Serial; break;
                case 'U': tibboDS.ProgrammingMode = DSProgrammingMode.OutOfBandUDP; break;
                case 'T': tibboDS.ProgrammingMode = DSProgrammingMode.InbandTCPOrCommandPhaseTCP; break;
                default : tibboDS.ProgrammingMode = DSProgrammingMode.None; break;
            }

            switch (strs[2][2])
            {
                case '*': tibboDS.ErrorStatus = DSErrorStatus.NoErrorsDetected; break;
                case 'E': tibboDS.ErrorStatus = DSErrorStatus.RunningInTheErrorMode; break;
                case 'N': tibboDS.ErrorStatus = DSErrorStatus.EthernetPortFailure; break;
                default: tibboDS.ErrorStatus = DSErrorStatus.NoErrorsDetected; break;
            }

            switch (strs[2][3])
            {
                case '*': tibboDS.IPAddressStatus = DSIPAddressStatus.NotObtainedYet; break;
                case 'I': tibboDS.IPAddressStatus = DSIPAddressStatus.ObtainedViaDHCP; break;
                case 'M': tibboDS.IPAddressStatus = DSIPAddressStatus.FixedSetManually; break;
                default: tibboDS.IPAddressStatus = DSIPAddressStatus.NotObtainedYet; break;
            } 

            switch (strs[2][4])
            {
                case '*': tibboDS.DataConnectionStatus = DSDataConnectionStatus.Closed; break;
                case 'A': tibboDS.DataConnectionStatus = DSDataConnectionStatus.SendingARPOrEstablishingPPPLink; break;
                case 'O': tibboDS.DataConnectionStatus = DSDataConnectionStatus.BeingEstablished; break;
                case 'C': tibboDS.DataConnectionStatus = DSDataConnectionStatus.TCPConnectionEstablishedOrBeingClosed; break;
                case 'U': tibboDS.DataConnectionStatus = DSDataConnectionStatus.UDPConnectionEstablished; break;
                case 'R': tibboDS.DataConnectionStatus = DSDataConnectionStatus.ResetByRemoteHost; break;
                case 'F': tibboDS.DataConnectionStatus = DSDataConnectionStatus.LinkServerLoginFailed; break;
                case 'L': tibboDS.DataConnectionStatus = DSDataConnectionStatus.LinkServerLoginInProgress; break;
                default: tibboDS.DataConnectionStatus = DSDataConnectionStatus.Closed; break;
            }

            // Slot 3 holds the two overflow flags, Ethernet-to-serial first and serial-to-Ethernet
            // second.
            switch (strs[3][0])
            {
                case '*': tibboDS.EthernetToSerialBufferOverflowState = DSOverflowState.NoOverflow; break;
                case 'E': tibboDS.EthernetToSerialBufferOverflowState = DSOverflowState.OverflowDetected; break;
                default: tibboDS.EthernetToSerialBufferOverflowState = DSOverflowState.NoOverflow; break;
            }

            switch (strs[3][1])
            {
                case '*': tibboDS.SerialToEthernetBufferOverflowState = DSOverflowState.NoOverflow; break;
                case 'S': tibboDS.SerialToEthernetBufferOverflowState = DSOverflowState.OverflowDetected; break;
                default: tibboDS.SerialToEthernetBufferOverflowState = DSOverflowState.NoOverflow; break;
            }

            tibboDS.OwnerName = strs[4];
            tibboDS.DeviceName = strs[5];

            return tibboDS;
        }

        /// <summary>
        /// Any failure in Pars, including a null string, gives false and a null out value.
        /// Exceptions never escape.
        /// </summary>
        public static bool TryPars(string data, out TibboDS tibboDS)
        {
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

        #endregion
    }
}
