/*
 * Drives a Hayes-style modem over a serial port inherited from SerialConnection: it dials a
 * telephone number with AT commands, waits for the modem's result line, and hangs up on
 * disconnect. Connect opens the port if needed and then dials through Initialize, which can hand
 * off to InitializeOld. Both dialing paths check that the modem answers AT with OK, send ATDT or
 * ATDP with the number, then poll for a result and map CONNECT, NO D, NO CA or BUSY to success or
 * a ModemException. Disconnect calls FinalizeConnection, which sends the +++ escape and then ath0.
 * The shared Initialized flag records whether a call is up, and IsInModemCommandMode is raised
 * around each modem exchange.
 */
using System;
using System.IO.Ports;
using System.Linq;

namespace TorleTor
{
    /// <summary>
    /// A serial connection whose link only counts as connected once a dial has produced a CONNECT
    /// result.
    /// </summary>
    public class ModemConnection : SerialConnection
    {
        #region Class Properties

        /// <summary>
        /// Inserted unchanged into the dial command; if it was never set, concatenating null adds
        /// nothing, so the modem receives a dial command with no number.
        /// </summary>
        private string _telephoneNumber;
        public string TelephoneNumber
        {
            get
            {
                return _telephoneNumber;
            }
            set
            {
                _telephoneNumber = value;
            }
        }
        /// <summary>
        /// Chooses the ATDP (pulse) command over ATDT (tone) when building the dial string.
        /// </summary>
        public bool IsPulseDialing { get; set; }
        /// <summary>
        /// When true, Initialize hands the whole dialing sequence to InitializeOld; the constructor
        /// starts it as false.
        /// </summary>
        public bool WithOldInitialize { get; set; }

        #endregion

        #region Constructor

        public ModemConnection(int portNumber, int baudRate, Parity parity, int readTimeOut, int writeTimeOut)
            : base(portNumber, baudRate, parity, readTimeOut, writeTimeOut)
        {
            WithOldInitialize = false;
            // The timeouts are read back from the base properties, so the log shows what the base
            // stored rather than the raw arguments.
            Logger.Log(System.Diagnostics.TraceEventType.Verbose, "Create Modem Connention With This Properties: " + Environment.NewLine +
                                                                  "Port Name: " + portNumber.ToString() + Environment.NewLine +
                                                                  "BaudRate: " + baudRate.ToString() + Environment.NewLine +
                                                                  "Parity: " + parity.ToString() + Environment.NewLine +
                                                                  "ReadTimeout: " + ReadTimeout.ToString() + Environment.NewLine +
                                                                  "WriteTimeout: " + WriteTimeout.ToString() + Environment.NewLine);
        }

        #endregion

        /// <summary>
        /// Each step is guarded, so calling Connect again on a dialed connection neither reopens
        /// the port nor redials.
        /// </summary>
        public override void Connect()
        {
            if (!base.Connected)
                base.Connect();

            if (!Initialized)
            {
                Initialize();
            }
        }

        /// <summary>
        /// The HDLC session check and the hang-up run only while a call is up, and before the port
        /// itself is closed, so they still have a live line.
        /// </summary>
        public override void Disconnect(bool closeHdlcSession = true)
        {
            if (Initialized)
            {
                CheckHdlcProtocolAndCloseHdlcSession();
                FinalizeConnection();
            }
            base.Disconnect(closeHdlcSession);
        }

        public override bool Connected
        {
            get
            {
                // An open port alone is not enough; a successful dial must also have set
                // Initialized.
                return base.Connected && Initialized;
            }
        }

        public override int RetryCount
        {
            get
            {
                // Fixed at 5 for modem links, whatever the base class uses.
                return 5;
            }
        }

        public override bool Initialize()
        {
            if (Initialized)
                return true;

            if (WithOldInitialize)
            {
                return InitializeOld();
            }

            if (!base.Connected)
                base.Connect();

            // Set before dialing; every failure branch below clears it again before throwing, and
            // the finally block does not touch it.
            Initialized = true;
            // Marks the port as carrying modem commands while the modem is being driven. The
            // finally block clears it on every exit path, and puts back the caller's read timeout.
            IsInModemCommandMode = true;
            int savedReadTimeout = ReadTimeout;
            try
            {
                // Each read is allowed 7 s while waiting for the modem to answer AT.
                ReadTimeout = 7000;
                bool result = SendCommandWithoutEncoding("AT\r");
                Logger.Log(System.Diagnostics.TraceEventType.Verbose, "Initialize Modem SendCommandWithoutEncoding result**=" + result.ToString());
                string lResult = "";
                try
                {
                    // Up to five reads for the OK reply; DoEvents keeps the UI pumping so a cancel
                    // request can set IsOperationCanceled between reads.
                    for (int i = 0; i < 5; i++)
                    {
                        System.Windows.Forms.Application.DoEvents();

                        if (IsOperationCanceled)
                        {
                            throw new OperationCanceledException();
                        }

                        lResult = GetResultWithoutDecoding("OK");
                        if (!string.IsNullOrEmpty(lResult)
                             && lResult.IndexOf("\r\n") >= 0)
                            break;
                    }

                    // If every read came back empty, lResult is "" and IndexOf returns -1, so this
                    // reports that no modem answered.
                    if (lResult.IndexOf("OK") < 0)
                    {
                        Initialized = false;
                        throw new ModemException("Modem not found!");
                    }
                    Logger.Log(System.Diagnostics.TraceEventType.Verbose, "result AT : " + lResult);
                }
                catch (OperationCanceledException)
                {
                    Initialized = false;
                    throw new ModemException("Canceled");
                }

                string lCommandToSend;
                // Pulse dialing puts "p" in front of the number, tone dialing does not; e.g.
                // number 5551234 gives "ATDP p5551234\r".
                if (IsPulseDialing)
                    lCommandToSend = "ATDP p" + _telephoneNumber + '\r';
                else
                    lCommandToSend = "ATDT " + _telephoneNumber + '\r';

                Logger.Log(System.Diagnostics.TraceEventType.Verbose, "Command : " + lCommandToSend);
                SendCommandWithoutEncoding(lCommandToSend);

                // Bytes that arrive during this pause are discarded, so the polling below starts
                // from an empty input buffer.
                System.Threading.Thread.Sleep(1000);
                ClearInputBuffer(false);

                // Cleared so that only a cancel raised while waiting for the dial result is acted
                // on.
                IsOperationCanceled = false;
                lResult = string.Empty;
                ReadTimeout = 7000;

                try
                {
                    // Integer division: 90000 / 7000 = 12 reads of up to 7 s each.
                    int lCount = 90000 / ReadTimeout;
                    for (int i = 0; i < lCount; i++)
                    {
                        System.Windows.Forms.Application.DoEvents();
                        if (IsOperationCanceled)
                        {
                            // On cancel a single "C" is written to the modem before leaving the
                            // loop; the cancel flag is then handled after the loop.
                            SendCommandWithoutEncoding("C");
                            break;
                        }
                        lResult += GetResultWithoutDecoding("\n");
                        // A full line that is not CONNECT, such as "BUSY\r\n", gets one more read
                        // and a 500 ms pause before the wait stops, so any trailing text is also
                        // captured.
                        if ((lResult.IndexOf("\r\n") >= 0) &&
                            (!lResult.Contains("CONNECT")))
                        {
                            Logger.Log(System.Diagnostics.TraceEventType.Verbose, "result A : " + lResult);
                            lResult += GetResultWithoutDecoding("\n");
                            Logger.Log(System.Diagnostics.TraceEventType.Verbose, "result B : " + lResult);
                            System.Threading.Thread.Sleep(500);
                            break;
                        }
                        // A complete CONNECT line ends the wait too.
                        if (lResult.Contains("CONNECT") && lResult.EndsWith("\n"))
                            break;
                    }
                    Logger.Log(System.Diagnostics.TraceEventType.Verbose, "result C : " + lResult);
                    ReadTimeout = savedReadTimeout;
                }
                catch (Exception ex)
                {
                    ReadTimeout = savedReadTimeout;
                    Initialized = false;
                    Logger.Log(System.Diagnostics.TraceEventType.Verbose, "result D : " + lResult + " Exception : " + ex.Message);
                }

                if (IsOperationCanceled)
                {
                    Logger.Log(System.Diagnostics.TraceEventType.Verbose, "Initialize Modem Connection Canceled");
                    Initialized = false;
                    throw new ModemException("Operation Canceled ...");
                }

                // CONNECT is tested first, so it wins even when the text also holds another result
                // word.
                if (lResult.IndexOf("CONNECT") > -1)
                {
                    Logger.Log(System.Diagnostics.TraceEventType.Verbose, "Successfully Initialize ModemConnection class :" + Environment.NewLine + lResult);
                    // Records the dialed state under this port's name in the shared list of active
                    // ports.
                    SetInitializedStateInActiveSerialPortsList(_serialPort.PortName, Initialized);
                    return true;
                }
                else if (lResult.IndexOf("NO D") > -1) //No Dial Tone
                {
                    Logger.Log(System.Diagnostics.TraceEventType.Verbose, "Initialize Modem Connection Faild in ModemConnection class:" + Environment.NewLine + lResult);
                    Initialized = false;
                    throw new ModemException("No Dial Tone");
                }
                else if (lResult.IndexOf("NO CA") > -1)  //No Carrier
                {
                    Logger.Log(System.Diagnostics.TraceEventType.Verbose, "Initialize Modem Connection Faild in ModemConnection class:" + Environment.NewLine + lResult);
                    Initialized = false;
                    throw new ModemException("No Carrier");
                }
                else if (lResult.IndexOf("BUSY") > -1)
                {
                    Logger.Log(System.Diagnostics.TraceEventType.Verbose, "Initialize Modem Connection Faild in ModemConnection class:" + Environment.NewLine + lResult);
                    Initialized = false;
                    throw new ModemException("Line is busy");
                }
                else
                {
                    Logger.Log(System.Diagnostics.TraceEventType.Error, "Initialize Modem Connection Faild in ModemConnection class:" + Environment.NewLine + "Timeout");
                    Initialized = false;
                    // The message quotes the caller's read timeout, not the time waited.
                    throw new ModemException(string.Format("Timeout!! --- ReadTimeout : {0} ", ReadTimeout));
                }
            }
            finally
            {
                // Runs on success, on each thrown ModemException and on cancel, so the port never
                // stays flagged as being in command mode.
                IsInModemCommandMode = false;
                ReadTimeout = savedReadTimeout;
            }
        }

        /// <summary>
        /// Older dialing sequence with the same result handling as Initialize. It makes one read
        /// for the OK reply, adds no "p" before a pulse-dialed number, and polls in 1 s steps. It
        /// stops at the first line end even without CONNECT. The read timeout is only saved and
        /// restored around the dial wait.
        /// </summary>
        public bool InitializeOld()
        {
            if (Initialized)
                return true;

            if (!base.Connected)
                base.Connect();

            Initialized = true;
            IsInModemCommandMode = true;
            try
            {
                // No read timeout is set here, so the AT check uses whatever ReadTimeout the
                // caller configured.
                SendCommandWithoutEncoding("AT\r");
                try
                {
                    if (GetResultWithoutDecoding("OK").IndexOf("OK") < 0)
                    {
                        Initialized = false;
                        throw new ModemException("Modem not found!");
                    }
                }
                catch (OperationCanceledException)
                {
                    Initialized = false;
                    throw new ModemException("Canceled");
                }

                SendCommandWithoutEncoding(IsPulseDialing ? "ATDP " + _telephoneNumber + '\r' : "ATDT " + _telephoneNumber + '\r');
                System.Threading.Thread.Sleep(1000);
                ClearInputBuffer(false);

                IsOperationCanceled = false;
                var lResult = string.Empty;
                var savedReadTimeout = ReadTimeout;
                ReadTimeout = 1000;
                try
                {
                    // 120000 / 1000 = 120 reads of up to 1 s each.
                    var lCount = 120000 / ReadTimeout;
                    for (var i = 0; i < lCount; i++)
                    {
                        System.Windows.Forms.Application.DoEvents();
                        if (IsOperationCanceled)
                        {
                            SendCommandWithoutEncoding("C");
                            break;
                        }
                        lResult += GetResultWithoutDecoding("\n");
                        // Stops at the first complete line, whatever it says, and leaves the
                        // classification to the checks below.
                        if (lResult.IndexOf("\r\n") >= 0)
                            break;
                    }
                    ReadTimeout = savedReadTimeout;
                }
                catch
                {
                    ReadTimeout = savedReadTimeout;
                    Initialized = false;
                }

                if (IsOperationCanceled)
                {
                    Logger.Log(System.Diagnostics.TraceEventType.Verbose, "Initialize Modem Connection Canceled");
                    Initialized = false;
                    throw new ModemException("Canceled");
                }

                if (lResult.IndexOf("CONNECT") > -1)
                {
                    Logger.Log(System.Diagnostics.TraceEventType.Verbose, "Successfully Initialize ModemConnection class :" + Environment.NewLine + lResult);
                    SetInitializedStateInActiveSerialPortsList(_serialPort.PortName, Initialized);
                    return true;
                }
                else if (lResult.IndexOf("NO D") > -1)
                {
                    Logger.Log(System.Diagnostics.TraceEventType.Verbose, "Initialize Modem Connection Faild in ModemConnection class:" + Environment.NewLine + lResult);
                    Initialized = false;
                    throw new ModemException("No Dial Tone");
                }
                else if (lResult.IndexOf("NO CA") > -1)
                {
                    Logger.Log(System.Diagnostics.TraceEventType.Verbose, "Initialize Modem Connection Faild in ModemConnection class:" + Environment.NewLine + lResult);
                    Initialized = false;
                    throw new ModemException("No Carrier");
                }
                else if (lResult.IndexOf("BUSY") > -1)
                {
                    Logger.Log(System.Diagnostics.TraceEventType.Verbose, "Initialize Modem Connection Faild in ModemConnection class:" + Environment.NewLine + lResult);
                    Initialized = false;
                    throw new ModemException("Line is busy");
                }
                else
                {
                    Logger.Log(System.Diagnostics.TraceEventType.Error, "Initialize Modem Connection Faild in ModemConnection class:" + Environment.NewLine + "Timeout");
                    Initialized = false;
                    throw new ModemException("Timeout!!");
                }
            }
            finally
            {
                IsInModemCommandMode = false;
            }
        }

        /// <summary>
        /// Returns true at once when no call is up. Otherwise it escapes to command mode and hangs
        /// up.
        /// </summary>
        public override bool FinalizeConnection()
        {
            if (!Initialized)
                return true;

            if (!base.Connected)
                base.Connect();

            // The pause after resetting the read abort gives the modem quiet time before the +++
            // escape, as Hayes modems require to recognize it.
            ResetAbortRead();
            System.Threading.Thread.Sleep(1000);

            IsInModemCommandMode = true;
            try
            {
                string lCommandToSend = "+++";
                SendCommandWithoutEncoding(lCommandToSend);
                // A second quiet pause follows the escape before the modem's reply is read.
                System.Threading.Thread.Sleep(500);
                string aResult = GetResultWithoutDecoding("\n");
                // Only an OK reply leads to the ath0 hang-up and to clearing Initialized and the
                // shared port entry.
                if (aResult.IndexOf("OK") > -1)
                {
                    lCommandToSend = "ath0\r";
                    SendCommandWithoutEncoding(lCommandToSend);
                    Logger.Log(System.Diagnostics.TraceEventType.Verbose, "Successfully finalize Modem Connection in ModemConnection class,FinalizeConnection method:" + Environment.NewLine + aResult);
                    Initialized = false;
                    SetInitializedStateInActiveSerialPortsList(_serialPort.PortName, Initialized);
                    return true;
                }
                else
                {
                    // On failure Initialized stays true, so Connected can still report true;
                    // Disconnect ignores the false result and closes the port anyway.
                    Logger.Log(System.Diagnostics.TraceEventType.Verbose, "Finalize Modem Connection Faild in ModemConnection class,FinalizeConnection method:" + Environment.NewLine);
                    return false;
                }
            }
            finally
            {
                IsInModemCommandMode = false;
            }
        }
    }
}
