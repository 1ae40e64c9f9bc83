/*
 * Wraps an inner EClocks_E512 instance and forwards each device operation to it, so device work
 * runs in that inner object while this class's own base part is only constructed with the same
 * arguments. Most query and update calls run inside try/finally. While HasDisconnectE512 is true,
 * they close the inner connection after returning or throwing, so each call gets its own
 * connection. Connect, TestConnection, NextRecord, SetUserInfo, OpenGate and the verify-mode and
 * I/O-type setters leave the connection as it is. Several properties fall back to 0, false or an
 * empty string when the inner object is null.
 */
using System;
using System.Collections.Generic;


namespace TorleTor
{
    public class EClock_E512 : EClocks_E512
    {

        /// <summary>
        /// Target of every forwarded call; each constructor assigns it to an instance built from
        /// the same connection, password and device name that go to the base.
        /// </summary>
        private EClocks_E512 _eClocks_E512 = null;
        /// <summary>
        /// Defaults to true, so each wrapped call ends by disconnecting the inner instance; setting
        /// it false keeps the link open across a series of calls, leaving the caller to call
        /// Disconnect explicitly.
        /// </summary>
        public override bool HasDisconnectE512 { get; set; } = true;
        /// <summary>
        /// The base and the inner instance both receive the connection and password; DeviceName is
        /// then set again on the inner object after it is built.
        /// </summary>
        public EClock_E512(TCPIPConnection connection, int password) : base(connection, password, "EClock_E512")
        {

            string deviceName = "EClock_E512";
            _eClocks_E512 = new EClocks_E512(connection, password, deviceName);
            _eClocks_E512.DeviceName = deviceName;
        }

        /// <summary>
        /// Same pattern as the first constructor, with deviceId passed to both the base and the
        /// inner instance.
        /// </summary>
        public EClock_E512(TCPIPConnection connection, int password, int deviceId) : base(connection, password, deviceId, "EClock_E512")
        {
            string deviceName = "EClock_E512";
            _eClocks_E512 = new EClocks_E512(connection, password, deviceId, deviceName);
            _eClocks_E512.DeviceName = deviceName;
        }

        /// <summary>
        /// The bufferRecords list is passed to both the base and the inner instance; BufferCount
        /// and SetAllRecordsBuffer below read and write through the inner one.
        /// </summary>
        public EClock_E512(TCPIPConnection connection, int password, int deviceId, List<FaceIdRecord> bufferRecords) : base(connection, password, deviceId, bufferRecords, "EClock_E512")
        {
            string deviceName = "EClock_E512";
            _eClocks_E512 = new EClocks_E512(connection, password, deviceId, bufferRecords, deviceName);
            _eClocks_E512.DeviceName = deviceName;
        }

        public bool PingCheck
        {
            // Falls back to true when there is no inner object, unlike Connected, which falls back
            // to false.
            get { return _eClocks_E512?.PingCheck ?? true; }
            set { if (_eClocks_E512 != null) _eClocks_E512.PingCheck = value; }
        }

        public int BufferCount
        {
            get => _eClocks_E512?.BufferCount ?? 0;
        }

        public override bool Connected
        {
            get => _eClocks_E512?.Connected ?? false;
        }

        public override bool DoCreateFaceZLog
        {
            // This property has no null guard, so it throws if the inner object is null instead of
            // returning a default.
            get => _eClocks_E512.DoCreateFaceZLog;
            set => _eClocks_E512.DoCreateFaceZLog = value;
        }

        public string UserName
        {
            get { return _eClocks_E512?.UserName ?? string.Empty; }
            set { if (_eClocks_E512 != null) _eClocks_E512.UserName = value; }
        }

        public int EnrolledTemplateIndex
        {
            get { return _eClocks_E512?.EnrolledTemplateIndex ?? 0; }
            set { if (_eClocks_E512 != null) _eClocks_E512.EnrolledTemplateIndex = value; }
        }

        public bool ForceDeleteReadRecord
        {
            get { if (_eClocks_E512 != null) return _eClocks_E512.ForceDeleteReadRecord; else return false; }
            set { if (_eClocks_E512 != null) _eClocks_E512.ForceDeleteReadRecord = value; }
        }

        /// <summary>
        /// An exception from the inner call and a false result both come back as false; no
        /// disconnect follows, whatever HasDisconnectE512 is.
        /// </summary>
        public bool OpenGate(int delay = 2)
        {
            try
            {
                return _eClocks_E512.OpenGate(delay);
            }
            catch (Exception)
            { return false; }
        }


        public void Dispose()
        {
            _eClocks_E512.Dispose();
        }

        public override StFaceType GetDeviceType()
        {
            return StFaceType.EClock_E512;
        }

        /// <summary>
        /// Opens the inner connection; any later wrapped call may close it again while
        /// HasDisconnectE512 is true.
        /// </summary>
        public override void Connect()
        {
            _eClocks_E512.Connect();
        }

        /// <summary>
        /// The finally block runs whether the inner call sets the out value or throws, so the
        /// disconnect happens on both paths and any exception still propagates to the caller.
        /// </summary>
        public override bool GetSerialNumber(out string serialNumber)
        {
            try { return _eClocks_E512.GetSerialNumber(out serialNumber); }
            finally
            {
                if (HasDisconnectE512) _eClocks_E512.Disconnect();
            }
        }

        public override string GetSerial()
        {
            try { return _eClocks_E512.GetSerial(); }
            finally
            {
                if (HasDisconnectE512) _eClocks_E512.Disconnect();
            }
        }

        public override int EnrolledFingerPrintCount
        {
            get
            {
                try { return _eClocks_E512.EnrolledFingerPrintCount; }
                finally
                {
                    if (HasDisconnectE512) _eClocks_E512.Disconnect();
                }
            }
        }

        /// <summary>
        /// Reading this property has a side effect: with HasDisconnectE512 true, the getter closes
        /// the connection after fetching the count.
        /// </summary>
        public int GetDeviceRecordCount
        {
            get
            {
                try { return _eClocks_E512.GetDeviceRecordCount; }
                finally
                {
                    if (HasDisconnectE512) _eClocks_E512.Disconnect();
                }
            }
        }

        /// <summary>
        /// Pure forwarding with no disconnect, so checking a serial string does not touch the
        /// connection state.
        /// </summary>
        public override bool IsValidBrirariaZkSerialNumber(string serialNumber)
        {
            return _eClocks_E512.IsValidBrirariaZkSerialNumber(serialNumber);
        }

        public override void Disconnect()
        {
            _eClocks_E512.Disconnect();
        }

        /// <summary>
        /// Connection handling here is left to the two flags passed in; no disconnect follows,
        /// whatever HasDisconnectE512 is.
        /// </summary>
        public override bool TestConnection(bool connectModemConnection, bool disconnectModemConnection, bool hasCheckEmpty = true)
        {
            return _eClocks_E512.TestConnection(connectModemConnection, disconnectModemConnection, hasCheckEmpty);
        }

        public override DateTime GetDateTime()
        {
            try { return _eClocks_E512.GetDateTime(); }
            finally
            {
                if (HasDisconnectE512) _eClocks_E512.Disconnect();
            }
        }

        public override void SetDateTime(DateTime dateTime)
        {
            try { _eClocks_E512.SetDateTime(dateTime); }
            finally
            {
                if (HasDisconnectE512) _eClocks_E512.Disconnect();
            }
        }

        public override bool ChangeDeviceAbility(bool enabled)
        {
            try { return _eClocks_E512.ChangeDeviceAbility(enabled); }
            finally
            {
                if (HasDisconnectE512) _eClocks_E512.Disconnect();
            }
        }

        public override string GetModel()
        {
            return _eClocks_E512.GetModel();
        }

        public override string GetFirmwareVersion()
        {
            try { return _eClocks_E512.GetFirmwareVersion(); }
            finally
            {
                if (HasDisconnectE512) _eClocks_E512.Disconnect();
            }
        }

        public override bool IsEmpty()
        {
            try { return _eClocks_E512.IsEmpty(); }
            finally
            {
                if (HasDisconnectE512) _eClocks_E512.Disconnect();
            }
        }

        /// <summary>
        /// With HasDisconnectE512 true, a loop of HasNextRecord, GetRecord and NextRecord
        /// disconnects after the first two calls of each step, while NextRecord leaves the link
        /// alone.
        /// </summary>
        public bool HasNextRecord()
        {
            try { return _eClocks_E512.HasNextRecord(); }
            finally
            {
                if (HasDisconnectE512) _eClocks_E512.Disconnect();
            }
        }

        public override Record GetRecord()
        {
            try { return _eClocks_E512.GetRecord(); }
            finally
            {
                if (HasDisconnectE512) _eClocks_E512.Disconnect();
            }
        }

        public override void NextRecord()
        {
            _eClocks_E512.NextRecord();
        }

        /// <summary>
        /// Calls the E512-named log reader on the inner instance, not its GetGeneralLogData, and
        /// fills the caller's list through the out parameter.
        /// </summary>
        public override void GetGeneralLogData(out List<FaceIdRecord> records)
        {
            try { _eClocks_E512.GetGeneralLogData_E512(out records); }
            finally
            {
                if (HasDisconnectE512) _eClocks_E512.Disconnect();
            }
        }

        public override bool DeleteDeviceRecords()
        {
            try { return _eClocks_E512.DeleteDeviceRecords(); }
            finally
            {
                if (HasDisconnectE512) _eClocks_E512.Disconnect();
            }
        }

        /// <summary>
        /// No disconnect follows this call, unlike DeleteDeviceRecords just above.
        /// </summary>
        public override bool SetAllRecordsBuffer(List<FaceIdRecord> records)
        {
            return _eClocks_E512.SetAllRecordsBuffer(records);
        }

        /// <summary>
        /// The record is passed by ref, so changes the inner method makes to it land in the
        /// caller's variable; the E500 and E512 variants of both setters forward unchanged.
        /// </summary>
        public override void SetVerifyMode_E500(int verifyMode, ref FaceIdRecord record)
        {
            _eClocks_E512.SetVerifyMode_E500(verifyMode, ref record);
        }

        public override void SetVerifyMode_E512(int verifyMode, ref FaceIdRecord record)
        {
            _eClocks_E512.SetVerifyMode_E512(verifyMode, ref record);
        }

        public override void SetIoType_E500(int ioType, ref FaceIdRecord record)
        {
            _eClocks_E512.SetIoType_E500(ioType, ref record);
        }

        public override void SetIoType_E512(int ioType, ref FaceIdRecord record)
        {
            _eClocks_E512.SetIoType_E512(ioType, ref record);
        }

        /// <summary>
        /// Disconnects afterwards on success or failure; a false result is passed back as is.
        /// </summary>
        public override bool DeleteAllUsers()
        {
            try { return _eClocks_E512.DeleteAllUsers(); }
            finally
            {
                if (HasDisconnectE512) _eClocks_E512.Disconnect();
            }
        }

        public override bool DeleteUser(long userId)
        {
            try { return _eClocks_E512.DeleteUser(userId); }
            finally
            {
                if (HasDisconnectE512) _eClocks_E512.Disconnect();
            }
        }

        public override bool EnrollFinger(long personNo, int fingerNo)
        {
            try { return _eClocks_E512.EnrollFinger(personNo, fingerNo); }
            finally
            {
                if (HasDisconnectE512) _eClocks_E512.Disconnect();
            }
        }

        /// <summary>
        /// Despite the Async name, this call returns only after the inner call finishes, because
        /// its results come back through the out list and the bool return value.
        /// </summary>
        public override bool GetOnlyUserListAsync(out List<StFaceFingerUserInfo> stFaceUserInfoList)
        {
            try { return _eClocks_E512.GetOnlyUserListAsync(out stFaceUserInfoList); }
            finally
            {
                if (HasDisconnectE512) _eClocks_E512.Disconnect();
            }
        }

        public override bool DeleteUserFingerTemplate(long perno, int fingerIndex)
        {
            try { return _eClocks_E512.DeleteUserFingerTemplate(perno, fingerIndex); }
            finally
            {
                if (HasDisconnectE512) _eClocks_E512.Disconnect();
            }
        }

        public override StFaceFingerUserInfo GetUserInfo(long userId)
        {
            try { return _eClocks_E512.GetUserInfo(userId); }
            finally
            {
                if (HasDisconnectE512) _eClocks_E512.Disconnect();
            }
        }

        public override List<StFaceFingerUserInfo> GetUserList()
        {
            try { return _eClocks_E512.GetUserList(); }
            finally
            {
                if (HasDisconnectE512) _eClocks_E512.Disconnect();
            }
        }

        public override bool GetUserListAsync(out List<StFaceFingerUserInfo> stFaceUserInfoList)
        {
            try { return _eClocks_E512.GetUserListAsync(out stFaceUserInfoList); }
            finally
            {
                if (HasDisconnectE512) _eClocks_E512.Disconnect();
            }
        }

        /// <summary>
        /// Writes a user without a following disconnect, so the connection stays in whatever state
        /// the inner call leaves it.
        /// </summary>
        public override bool SetUserInfo(StFaceFingerUserInfo userInfo)
        {
            return _eClocks_E512.SetUserInfo(userInfo);
        }

        public override bool DeleteUserFaceTemplate(long perno, int fingerIndex)
        {
            try { return _eClocks_E512.DeleteUserFaceTemplate(perno, fingerIndex); }
            finally
            {
                if (HasDisconnectE512) _eClocks_E512.Disconnect();
            }
        }

        /// <summary>
        /// The fingerprint capacity query does not disconnect, while the face-capacity query below
        /// does.
        /// </summary>
        public override int GetDeviceAvailableFingerPrint()
        {
            return _eClocks_E512.GetDeviceAvailableFingerPrint();
        }

        public override int GetDeviceAvailableFacePrint()
        {
            try { return _eClocks_E512.GetDeviceAvailableFacePrint(); }
            finally
            {
                if (HasDisconnectE512) _eClocks_E512.Disconnect();
            }
        }

        /// <summary>
        /// dayIndex is not checked here and goes to the inner instance as given.
        /// </summary>
        public List<EClock.DailySchedule> GetDailySchedule(int dayIndex)
        {
            try { return _eClocks_E512.GetDailySchedule(dayIndex); }
            finally
            {
                if (HasDisconnectE512) _eClocks_E512.Disconnect();
            }
        }

        public bool SetDailySchedule(int dayIndex, List<EClock.DailySchedule> dailySchedule)
        {
            try { return _eClocks_E512.SetDailySchedule(dayIndex, dailySchedule); }
            finally
            {
                if (HasDisconnectE512) _eClocks_E512.Disconnect();
            }
        }

        /// <summary>
        /// The result can be null; this method takes dayIndex while SetWeeklySchedule takes
        /// weekIndex, and both are forwarded as given.
        /// </summary>
        public EClock.WeeklySchedule? GetWeeklySchedule(int dayIndex)
        {
            try { return _eClocks_E512.GetWeeklySchedule(dayIndex); }
            finally
            {
                if (HasDisconnectE512) _eClocks_E512.Disconnect();
            }
        }

        /// <summary>
        /// Like the other schedule calls, it disconnects after the write when HasDisconnectE512 is
        /// true, even if the inner call throws.
        /// </summary>
        public bool SetWeeklySchedule(int weekIndex, EClock.WeeklySchedule weeklySchedule)
        {
            try { return _eClocks_E512.SetWeeklySchedule(weekIndex, weeklySchedule); }
            finally
            {
                if (HasDisconnectE512) _eClocks_E512.Disconnect();
            }
        }

    }
}
