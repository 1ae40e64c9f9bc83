/*
 * Wraps the base EClock device so that connecting or reading the serial number also passes the
 * serial through IsValidBrirariaZkSerialNumber. When that check fails, the device is disconnected.
 * An AuthenticationException is then thrown, unless the serial is empty, in which case the caller
 * only sees a disconnected device. Connect does this check once per instance, while
 * GetSerialNumber and GetSerial connect on demand and repeat it on every call.
 */
using System.Security.Authentication;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TorleTor
{
    public class EClocks_E512 : EClock
    {
        public override bool Connected
        {
            get { return base.Connected; }
        }

        public override FaceFingerDevice.MediaSupport? TemplateFilterType
        {
            get; set;
        }

        /// <summary>
        /// Set only after a non-empty serial passes the check, so later Connect calls skip it; an
        /// empty serial leaves it false and the next Connect checks again.
        /// </summary>
        private bool _checkedSerial = false;

        public EClocks_E512(TCPIPConnection connection, int password, string model = "EClock_E512") : base(connection, password)
        {
            DeviceName = model;
        }

        public EClocks_E512(TCPIPConnection connection, int passowrd, int deviceId, string model = "EClock_E512") : base(connection, passowrd, deviceId)
        {
            DeviceName = model;
        }

        public EClocks_E512(TCPIPConnection connection, int passowrd, int deviceId, List<TorleTor.FaceIdRecord> bufferRecords, string model = "EClock_E512") : base(connection, passowrd, deviceId, bufferRecords)
        {
            DeviceName = model;
        }

        public override void Connect()
        {
            base.Connect();
            if (Connected && !_checkedSerial)
            {
                string sn = string.Empty;
                // This calls the override below, which may already disconnect or throw before the
                // check that follows.
                GetSerialNumber(out sn);
                if (!IsValidBrirariaZkSerialNumber(sn))
                {
                    Disconnect();

                    // An empty serial disconnects without an exception.
                    if (!string.IsNullOrEmpty(sn))
                        throw new AuthenticationException("Serial " + sn + " not found in TorleTor");
                }
                else _checkedSerial = !string.IsNullOrEmpty(sn);
            }
        }

        #region Required functions

        public override void CancelOperation()
        {
            _operationCanceled = true;
            _connection.CancelOperation();
        }

        public override bool GetSerialNumber(out string serialNumber)
        {
            // Connect calls back into this method only while Connected is true, so the two do not
            // recurse.
            if (!Connected) Connect();
            bool success = base.GetSerialNumber(out serialNumber);
            if (!IsValidBrirariaZkSerialNumber(serialNumber))
            {
                Disconnect();

                if (!string.IsNullOrEmpty(serialNumber))
                    throw new AuthenticationException("Serial " + serialNumber + " not found in TorleTor");
            }
            return success;
        }

        public override string GetSerial()
        {
            if (!Connected) Connect();
            string ret = base.GetSerial();
            if (!IsValidBrirariaZkSerialNumber(ret))
            {
                Disconnect();

                if (!string.IsNullOrEmpty(ret))
                    throw new AuthenticationException("Serial " + ret + " not found in TorleTor");
            }
            // An empty serial is returned after the silent disconnect.
            return ret;
        }

        public override StFaceType GetDeviceType()
        {
            return StFaceType.EClock_E512;
        }

        #endregion
    }
}
