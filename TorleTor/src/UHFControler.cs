/*
 * Polls a UHF reader over TCP and raises GetRecordRaised for each tag whose ID matches a fixed
 * marker pattern. Connect checks the network, then opens the reader socket, and GetDeviceInfo
 * connects lazily before it reads the firmware version. Start switches on two timers: one polls
 * tags every 10 ms and one retries the connection every 3 s. Both timers share _status and
 * serialize their reader calls on _apiLock. Disconnect disposes both timers before it closes the
 * socket.
 */
using System;
using System.Threading;
using System.Timers;
using MR6100Api;

namespace TorleTor
{
    public class UHFControler : IDisposable
    {
        #region Members && Finalizer

        /// <summary>
        /// The reconnect tick tries Connect(true) only when the last reader call left _status at
        /// this value.
        /// </summary>
        private const int ERR_SCMND_FAIL = 2009;
        private static Record _lastRecord;
        private const string DefaultDateTimeFormat = "yyyy/MM/dd HH:mm:ss";

        private int _devicePort;
        public event EventHandler<RecordEvent.RecordEventArgs> GetRecordRaised;
        /// <summary>
        /// Keeps tag polls from overlapping, while _apiLock serializes each call into _api across
        /// the poll, the reconnect tick and GetDeviceInfo.
        /// </summary>
        private readonly object _uhfAccessLock = new object();
        private readonly object _apiLock = new object();
        private MR6100Api.MR6100Api _api = null;

        /// <summary>
        /// Start allocates this before a poll can run, and the reader fills it on each poll, one
        /// 14-byte row per tag.
        /// </summary>
        private byte[,] _tagData = null;
        private int tagCount = 0;
        /// <summary>
        /// Last reader status, written by Connect and by each poll, then read by the reconnect
        /// tick.
        /// </summary>
        private int _status = 0;
        private bool _continue = false;

        private string _deviceIp = string.Empty;
        private System.Timers.Timer _reConnectTimer = null;
        private System.Timers.Timer _getRecordTimer = null;

        private bool _connected = false;
        /// <summary>
        /// Set by Disconnect so the reconnect tick stops reopening a connection that Disconnect
        /// closed.
        /// </summary>
        private bool _disConnected = false;

        public UHFControler(string deviceIp, int devicePort = 100)
        {
            _deviceIp = deviceIp;
            _devicePort = devicePort;
            _api = new MR6100Api.MR6100Api();
            _continue = false;
        }

        ~UHFControler()
        {
            Disconnect();
        }
        #endregion

        public string ErrorMessage { get; set; } = string.Empty;

        public string FirmwareVersion { get; set; } = string.Empty;

        /// <summary>
        /// True when a firmware query succeeds, so reading it may connect and may overwrite
        /// FirmwareVersion and ErrorMessage.
        /// </summary>
        public bool IsConnected { get { return !string.IsNullOrEmpty(GetDeviceInfo()); } }

        public bool Disconnect()
        {
            try
            {
                // Stop disposes both timers and sets them to null, so a later Start gets fresh
                // ones through the lazy getters.
                Stop();
                this._continue = false;
                _disConnected = true;
                _connected = false;
                int status = _api.TcpCloseConnect();
                return (status == MR6100Api.MR6100Api.SUCCESS_RETURN);
            }
            catch (Exception ex)
            {
                // Without an inner exception this gives, for example, "msg - Inner exception : -".
                ErrorMessage = ex.Message + " - Inner exception : " + ((ex.InnerException != null) ? ex.InnerException.Message : "-");
            }
            return false;
        }

        public bool Start()
        {
            this._continue = true;
            // 500 rows of 14 bytes, reallocated on each Start, so a restart discards the previous
            // poll's bytes.
            this._tagData = new byte[500, 14];
            if (!ReconnectTimer.Enabled)
                ReconnectTimer.Enabled = true;
            if (!GetRecordTimer.Enabled)
                GetRecordTimer.Enabled = true;
            return true;
        }

        public bool Connect(bool checkPortType = false)
        {
            try
            {
                // With checkPortType it returns false and does not connect unless the library's
                // PortType is 1, and the reconnect tick always passes true.
                if (checkPortType && MR6100Api.MR6100Api.PortType != 1)
                    return false;

                if (!_api.isNetWorkConnect(_deviceIp))
                    throw new Exception("ارتباط شبکه دستگاه ، با خطا مواجه شده است");

                this._status = _api.TcpConnectReader(_deviceIp, _devicePort);
                if (this._status != MR6100Api.MR6100Api.SUCCESS_RETURN)
                    throw new Exception("اتصال به ریدر دستگاه ، با خطا مواجه شده است");
                this._connected = true; // now device is connected
                this._disConnected = false;
                return true;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message + " - Inner exception : " + ((ex.InnerException != null) ? ex.InnerException.Message : "-");
            }
            return false;
        }

        public string GetDeviceInfo()
        {
            lock (this._apiLock)
            {
                // Its result is ignored, so a failed connect only shows up as a failed firmware
                // query below.
                if (!this._connected)
                    this.Connect();
                string deviceInfo = string.Empty;
                try
                {
                    Byte major = 0, minor = 0;

                    int status = 0;
                    status = _api.GetFirmwareVersion(255, ref major, ref minor);
                    if (status != MR6100Api.MR6100Api.SUCCESS_RETURN)
                        throw new Exception("اتصال به دستگاه، با خطا مواجه شده است");

                    // Major 1 and minor 5 give "Ver: 01.05".
                    FirmwareVersion = string.Format(@"Ver: {0:d2}.{1:d2}", major, minor);
                    deviceInfo = "UHF LongRangeReader " + FirmwareVersion;
                }
                catch (Exception ex)
                {
                    ErrorMessage = ex.Message + " - Inner exception : " + ((ex.InnerException != null) ? ex.InnerException.Message : "-");
                }
                return deviceInfo;
            }
        }

        public void Dispose()
        {
            this.Disconnect();
        }

        #region Methods (some private)

        /// <summary>
        /// The timer is created on first access, disabled, and bound to the reconnect handler, so
        /// Start must enable it.
        /// </summary>
        private System.Timers.Timer ReconnectTimer
        {
            get
            {
                if (this._reConnectTimer == null)
                {
                    this._reConnectTimer = new System.Timers.Timer();
                    this._reConnectTimer.Elapsed += new ElapsedEventHandler(OnTimedReconnectEvent);
                    this._reConnectTimer.Interval = 3000;  // every 3 secs
                    this._reConnectTimer.Enabled = false;
                }
                return this._reConnectTimer;
            }
            set
            {
                this._reConnectTimer = value;
            }
        }

        private System.Timers.Timer GetRecordTimer
        {
            get
            {
                if (this._getRecordTimer == null)
                {
                    this._getRecordTimer = new System.Timers.Timer();
                    this._getRecordTimer.Elapsed += new ElapsedEventHandler(OnTimedGetRecordEvent);
                    this._getRecordTimer.Interval = 10;  // every 10 ms
                    this._getRecordTimer.Enabled = false;
                }
                return this._getRecordTimer;
            }
            set
            {
                this._getRecordTimer = value;
            }
        }

        private void OnTimedReconnectEvent(object sender, ElapsedEventArgs e)
        {
            if (!this._continue)
                return;

            lock (this._apiLock)
            {
                // Reconnects only after a failure with ERR_SCMND_FAIL and only while Disconnect
                // has not run, and it holds _apiLock so the attempt cannot interleave with a poll.
                if (this._status == ERR_SCMND_FAIL && !this._disConnected)
                    this.Connect(true);
            }
        }

        private void OnTimedGetRecordEvent(object sender, ElapsedEventArgs e)
        {
            // A 10 ms timer can fire again before the previous poll ends; a call that finds the
            // lock held returns and leaves the poll to a later tick instead of overlapping on _tagData.
            if (!this._continue)
                return;
            if (!Monitor.TryEnter(this._uhfAccessLock))
                return;
            try
            {
                Byte flag = 0;

                // Reset before each call, so the loop below never walks a count from an earlier
                // poll.
                this.tagCount = 0;

                lock (this._apiLock)
                    this._status = _api.EpcMultiTagIdentify(255, ref _tagData, ref tagCount, ref flag);
                if (this._status == MR6100Api.MR6100Api.SUCCESS_RETURN)
                {
                    string count = string.Empty;
                    String EPCId = String.Empty;
                    String byteHex = String.Empty;
                    int i = 0, j;
                    // Only the first tagCount rows of _tagData are valid for this poll.
                    while (i < this.tagCount)
                    {
                        j = 0;
                        EPCId = String.Empty;

                        count = String.Format(@"{0:X2}", _tagData[i, 1]);
                        // Bytes 2 to 13 of the row become 24 hex characters, two per byte in
                        // uppercase.
                        for (j = 2; j < 14; j++)
                        {
                            byteHex = String.Format(@"{0:X2}", _tagData[i, j]);
                            EPCId = EPCId + byteHex;
                        }
                        // A row that is all zero in bytes 2 to 13 is skipped without raising an
                        // event.
                        if (EPCId == "000000000000000000000000")
                        {
                            i++;
                            continue;
                        }

                        // The ID must begin with "4040" and carry "4040" again at characters 12 to
                        // 15. For example, bytes 40 40 00 00 12 34 40 40 00 00 00 00 pass the
                        // check, and Data is characters 4 to 11, "00001234".
                        if (EPCId.Length == 24 && EPCId.Substring(0, 4).Equals("4040") && EPCId.Substring(EPCId.Length - 12, 4).Equals("4040"))
                        {
                            RecordEvent.InstantRecord rec = new RecordEvent.InstantRecord()
                            {
                                Data = EPCId.Substring(4, 8),
                                DateTime = DateTime.Now
                            };
                            // Handlers run on a timer pool thread while _uhfAccessLock is held, so
                            // a slow handler delays the next poll.
                            GetRecordRaised?.Invoke(this, new RecordEvent.RecordEventArgs(rec));
                        }
                        i++;
                    }
                }
            }
            finally
            {
                Monitor.Exit(this._uhfAccessLock);
            }
        }

        private void Stop()
        {
            // Each getter recreates a missing timer, so Stop works even before Start, but it then
            // builds timers only to dispose them.
            ReconnectTimer.Enabled = false;
            ReconnectTimer.Dispose();
            ReconnectTimer = null;
            GetRecordTimer.Enabled = false;
            GetRecordTimer.Dispose();
            GetRecordTimer = null;
        }
        #endregion

    }
}
