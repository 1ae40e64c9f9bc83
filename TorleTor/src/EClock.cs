using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using TorleTor.Exceptions;

namespace TorleTor
{
    /// <summary>
    /// E500/E512 clock terminal (fingerprints, faces, cards) on a TCPIPConnection. Commands are UTF-8 text in HDLC frames
    /// (the device id is the terminal's address), written as the face terminals write theirs: Name(key="value" ...); the
    /// terminal answers Return(result="success" ...) or Return(result="fail" reason="..."). Connect logs in with the
    /// password; a command on a terminal that is not connected connects first. The log and the user list come a page at
    /// a time from the index that the command names (from="n"); a page without entries ends them. Dates are
    /// "yyyy-MM-dd HH:mm:ss".
    /// </summary>
    public class EClock : FaceFingerDevice
    {
        private const string ConnectCommand = "Connect(password=\"{0}\")";
        private const string GetDeviceInfoCommand = "GetDeviceInfo()";
        private const string SetTimeCommand = "SetDeviceInfo(time=\"{0}\")";
        private const string EnableDeviceCommand = "EnableDevice(enable=\"{0}\")";
        private const string GetRecordCommand = "GetRecord(from=\"{0}\")";
        private const string DeleteAllRecordCommand = "DeleteAllRecord()";
        private const string GetUserListCommand = "GetEmployeeList(from=\"{0}\" templates=\"{1}\")";
        private const string GetUserInfoCommand = "GetEmployee(id=\"{0}\")";
        private const string SetUserInfoCommand = "SetEmployee({0})";
        private const string DeleteUserCommand = "DeleteEmployee(id=\"{0}\")";
        private const string DeleteAllUsersCommand = "DeleteAllEmployee()";
        private const string DeleteTemplateCommand = "DeleteTemplate(id=\"{0}\" type=\"{1}\" index=\"{2}\")";
        private const string EnrollFingerCommand = "EnrollFinger(id=\"{0}\" finger=\"{1}\")";
        private const string GetDailyScheduleCommand = "GetDailySchedule(index=\"{0}\")";
        private const string SetDailyScheduleCommand = "SetDailySchedule(index=\"{0}\"{1})";
        private const string GetWeeklyScheduleCommand = "GetWeeklySchedule(index=\"{0}\")";
        private const string SetWeeklyScheduleCommand = "SetWeeklySchedule(index=\"{0}\" days=\"{1}\")";
        private const string OpenDoorCommand = "OpenDoor(delay=\"{0}\")";
        private const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";

        private readonly int _password;
        /// <summary>
        /// The records read from the terminal since its log was last deleted: a read leaves them out.
        /// </summary>
        private List<FaceIdRecord> _bufferRecords;
        private List<FaceIdRecord> _records;
        private int _currentRecordIndex;

        public EClock(TCPIPConnection connection, int password) : this(connection, password, 1)
        {
        }

        public EClock(TCPIPConnection connection, int password, int deviceId) : this(connection, password, deviceId, new List<FaceIdRecord>())
        {
        }

        /// <summary>
        /// bufferRecords: the records that an earlier instance read and did not delete from the terminal (BufferCount of
        /// them); the list is kept, not copied.
        /// </summary>
        public EClock(TCPIPConnection connection, int password, int deviceId, List<FaceIdRecord> bufferRecords)
        {
            _password = password;
            _bufferRecords = bufferRecords ?? new List<FaceIdRecord>();
            SetConnection(connection);
            SetProtocol(ProtocolType.Hdlc, 1, deviceId, EncryptionMode.None);
        }

        public string DeviceName { get; set; } = "EClock";

        /// <summary>
        /// Connect first pings the terminal's IP and refuses one that does not answer.
        /// </summary>
        public bool PingCheck { get; set; } = true;

        public virtual bool HasDisconnectE512 { get; set; }

        /// <summary>
        /// DeleteDeviceRecords first writes the records it deletes to FaceZLog/&lt;ip&gt;.txt beside the program, in the
        /// deleted-log form that StFile reads from E500/E512 files.
        /// </summary>
        public virtual bool DoCreateFaceZLog { get; set; }

        /// <summary>
        /// With it a read deletes the terminal's log once it has read new records.
        /// </summary>
        public bool ForceDeleteReadRecord { get; set; }

        /// <summary>
        /// The finger that the last EnrollFinger stored, as the terminal told it.
        /// </summary>
        public int EnrolledTemplateIndex { get; set; }

        public int BufferCount
        {
            get { return _bufferRecords.Count; }
        }

        public int GetDeviceRecordCount
        {
            get { return GetDeviceInfoNumber("records"); }
        }

        public override MediaSupport? TemplateFilterType { get; set; }

        /// <summary>
        /// The fingerprint templates the terminal holds; it is not set from here.
        /// </summary>
        public override int EnrolledFingerPrintCount
        {
            get { return GetDeviceInfoNumber("fingerprints"); }
            set { throw new NotImplementedException(); }
        }

        /// <summary>
        /// The licence check: whether the terminal's serial is one this library is licensed for. The list of such serials
        /// is not part of this code, so no serial is approved.
        /// </summary>
        public virtual bool IsValidBrirariaZkSerialNumber(string serialNumber)
        {
            return false;
        }

        #region Link

        /// <summary>
        /// Opens the link and logs in with the password; a refused password disconnects and throws DeviceLoginExeption.
        /// A ping that cannot be sent from here (no permission) does not refuse the terminal.
        /// </summary>
        public override void Connect()
        {
            var ip = ((TCPIPConnection)_connection).IP;
            if (PingCheck)
            {
                try
                {
                    using (var ping = new Ping())
                        if (ping.Send(ip, _connection.ReadTimeout).Status != IPStatus.Success)
                            throw new HardwareException(DeviceName + ": " + ip + " does not answer a ping");
                }
                catch (PingException ex)
                {
                    Logger.Log(TraceEventType.Warning, DeviceName + ": no ping to " + ip + ": " + ex.Message);
                }
            }
            _connection.Connect();
            if (!IsSuccess(Send(string.Format(ConnectCommand, _password))))
            {
                _connection.Disconnect();
                throw new DeviceLoginExeption(DeviceName + " at " + ip + " refused the password");
            }
            Connected = true;
        }

        public override void Disconnect()
        {
            Connected = false;
            _connection.Disconnect();
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// The terminal's reply to the command; HardwareException when it gives none.
        /// </summary>
        private string Send(string command)
        {
            var reply = _connection.SendCommandAndGetHdlcResult(Encoding.UTF8.GetBytes(command));
            if (reply == null)
                throw new HardwareException(DeviceName + ": no reply to " + command.Substring(0, command.IndexOf('(')));
            return Encoding.UTF8.GetString(reply);
        }

        private static bool IsSuccess(string reply)
        {
            return FaceIdUtilities.ExtractTokenData(reply, "result") == "success";
        }

        /// <summary>
        /// Connects when not connected, sends the command and gives the reply; false when the terminal refused it.
        /// </summary>
        private bool Execute(string command, out string reply)
        {
            if (!Connected)
                Connect();
            reply = Send(command);
            if (IsSuccess(reply))
                return true;
            Logger.Log(TraceEventType.Error, DeviceName + ": " + command + " failed: " + reply);
            return false;
        }

        private bool Execute(string command)
        {
            string reply;
            return Execute(command, out reply);
        }

        /// <summary>
        /// The entries of a list reply: each runs from a token of that name to the next.
        /// </summary>
        private static List<string> Entries(string reply, string firstToken)
        {
            var entries = new List<string>();
            var mark = " " + firstToken + "=\"";
            for (int at = reply.IndexOf(mark), next; at >= 0; at = next)
            {
                next = reply.IndexOf(mark, at + 1);
                entries.Add(next < 0 ? reply.Substring(at) : reply.Substring(at, next - at));
            }
            return entries;
        }

        private string GetDeviceInfo(string name)
        {
            string reply;
            if (!Execute(GetDeviceInfoCommand, out reply))
                throw new HardwareException(DeviceName + ": no device info");
            return FaceIdUtilities.ExtractTokenData(reply, name);
        }

        private int GetDeviceInfoNumber(string name)
        {
            return int.Parse(GetDeviceInfo(name), CultureInfo.InvariantCulture);
        }

        #endregion

        #region Device

        public override bool GetSerialNumber(out string serialNumber)
        {
            serialNumber = GetDeviceInfo("serial");
            return serialNumber != string.Empty;
        }

        public override string GetSerial()
        {
            return GetDeviceInfo("serial");
        }

        public override string GetModel()
        {
            return GetDeviceInfo("model");
        }

        public override string GetFirmwareVersion()
        {
            return GetDeviceInfo("firmware");
        }

        public override StFaceType GetDeviceType()
        {
            return StFaceType.EClock_E500;
        }

        public override DateTime GetDateTime()
        {
            return FaceIdUtilities.ConvertToDateTime(GetDeviceInfo("time"));
        }

        public override void SetDateTime(DateTime dateTime)
        {
            if (!Execute(string.Format(SetTimeCommand, dateTime.ToString(DateTimeFormat, CultureInfo.InvariantCulture))))
                throw new HardwareException(DeviceName + ": the time was not set");
        }

        /// <summary>
        /// Enables or disables the terminal's keypad and readers (while a batch of changes is written).
        /// </summary>
        public override bool ChangeDeviceAbility(bool enable)
        {
            return Execute(string.Format(EnableDeviceCommand, enable ? 1 : 0));
        }

        public bool OpenGate(int delay)
        {
            return Execute(string.Format(OpenDoorCommand, delay));
        }

        #endregion

        #region Records

        /// <summary>
        /// The records of the terminal's log that were not read before (with the E500's in/out and verify codes).
        /// </summary>
        public virtual void GetGeneralLogData(out List<FaceIdRecord> records)
        {
            GetGeneralLogData(false, out records);
        }

        public void GetGeneralLogData_E512(out List<FaceIdRecord> records)
        {
            GetGeneralLogData(true, out records);
        }

        /// <summary>
        /// Reads the whole log; each entry reads time, id, name, io (in/out code) and verify (verify code). The records
        /// not in the buffer join it and are given; with ForceDeleteReadRecord the log is then deleted.
        /// </summary>
        private void GetGeneralLogData(bool isE512, out List<FaceIdRecord> records)
        {
            records = new List<FaceIdRecord>();
            var read = 0;
            while (true)
            {
                string reply;
                if (!Execute(string.Format(GetRecordCommand, read), out reply))
                    throw new HardwareException(DeviceName + ": the log was not read");
                var entries = Entries(reply, "time");
                if (entries.Count == 0)
                    break;
                read += entries.Count;
                foreach (var entry in entries)
                {
                    var record = new FaceIdRecord
                    {
                        ID = long.Parse(FaceIdUtilities.ExtractTokenData(entry, "id"), CultureInfo.InvariantCulture),
                        UserName = FaceIdUtilities.ExtractTokenData(entry, "name"),
                        DateTime = FaceIdUtilities.ConvertToDateTime(FaceIdUtilities.ExtractTokenData(entry, "time"))
                    };
                    int ioType = int.Parse(FaceIdUtilities.ExtractTokenData(entry, "io"), CultureInfo.InvariantCulture);
                    int verifyMode = int.Parse(FaceIdUtilities.ExtractTokenData(entry, "verify"), CultureInfo.InvariantCulture);
                    if (isE512)
                    {
                        SetIoType_E512(ioType, ref record);
                        SetVerifyMode_E512(verifyMode, ref record);
                    }
                    else
                    {
                        SetIoType_E500(ioType, ref record);
                        SetVerifyMode_E500(verifyMode, ref record);
                    }
                    record.UpdateRecTypesAndRawData(true);
                    if (_bufferRecords.Exists(r => r.ID == record.ID && r.DateTime == record.DateTime))
                        continue;
                    _bufferRecords.Add(record);
                    records.Add(record);
                }
            }
            if (ForceDeleteReadRecord && records.Count > 0)
                DeleteDeviceRecords();
        }

        /// <summary>
        /// Deletes the terminal's log, and with it the buffer of records read from it.
        /// </summary>
        public virtual bool DeleteDeviceRecords()
        {
            if (!Execute(DeleteAllRecordCommand))
                return false;
            if (DoCreateFaceZLog)
                SaveFaceZLog();
            _bufferRecords.Clear();
            return true;
        }

        private void SaveFaceZLog()
        {
            var log = new StringBuilder();
            log.AppendFormat("{0:yyyy/MM/dd HH:mm}  Fill Buffer. BufferCount = {1}{2}", DateTime.Now, _bufferRecords.Count, Environment.NewLine);
            foreach (var record in _bufferRecords)
                log.AppendFormat(CultureInfo.InvariantCulture, "({0}_{1:yyyy-MM-dd HH:mm:ss}) , ", record.ID, record.DateTime);
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FaceZLog");
            Directory.CreateDirectory(path);
            File.AppendAllText(Path.Combine(path, ((TCPIPConnection)_connection).IP.Replace('.', '_') + ".txt"), log + Environment.NewLine);
        }

        /// <summary>
        /// Takes these records as the ones read before (the list is kept, not copied).
        /// </summary>
        public virtual bool SetAllRecordsBuffer(List<FaceIdRecord> records)
        {
            _bufferRecords = records;
            return true;
        }

        public override bool IsEmpty()
        {
            if (_records == null || _currentRecordIndex >= _records.Count)
            {
                _currentRecordIndex = 0;
                GetGeneralLogData(out _records);
            }
            return _records.Count == 0;
        }

        public override Record GetRecord()
        {
            if (IsEmpty())
                throw new HardwareIsEmptyException();
            return _records[_currentRecordIndex];
        }

        public override void NextRecord()
        {
            _currentRecordIndex++;
        }

        /// <summary>
        /// True while an unread record follows the current one.
        /// </summary>
        public bool HasNextRecord()
        {
            return _records != null && _records.Count > _currentRecordIndex + 1;
        }

        /// <summary>
        /// In/out codes 1 to 5 (StFile.SetIoType).
        /// </summary>
        public virtual void SetIoType_E500(int ioType, ref FaceIdRecord record)
        {
            new StFile().SetIoType(ioType, ref record);
        }

        /// <summary>
        /// The E512 writes the E500's codes (StFile reads the files of both with one table).
        /// </summary>
        public virtual void SetIoType_E512(int ioType, ref FaceIdRecord record)
        {
            SetIoType_E500(ioType, ref record);
        }

        /// <summary>
        /// Verify codes 1/7 fingerprint, 3/5 card, 4/6 both, 8 face (StFile.SetVerifyMode).
        /// </summary>
        public virtual void SetVerifyMode_E500(int verifyMode, ref FaceIdRecord record)
        {
            new StFile().SetVerifyMode(verifyMode, ref record);
        }

        public virtual void SetVerifyMode_E512(int verifyMode, ref FaceIdRecord record)
        {
            SetVerifyMode_E500(verifyMode, ref record);
        }

        #endregion

        #region Users and templates

        /// <summary>
        /// The user with its templates (those that TemplateFilterType selects); null when the terminal has no such user.
        /// </summary>
        public override StFaceFingerUserInfo GetUserInfo(long userId)
        {
            string reply;
            StFaceFingerUserInfo user;
            if (!Execute(string.Format(GetUserInfoCommand, userId), out reply) || !StFaceFingerUserInfo.TryParse(reply, out user))
                return null;
            return FilterTemplates(user);
        }

        public override bool SetUserInfo(StFaceFingerUserInfo userInfo)
        {
            return Execute(string.Format(SetUserInfoCommand, userInfo));
        }

        public override List<StFaceFingerUserInfo> GetUserList()
        {
            return ReadUsers(true);
        }

        public override bool GetUserListAsync(out List<StFaceFingerUserInfo> stFaceUserInfoList)
        {
            stFaceUserInfoList = ReadUsers(true);
            return true;
        }

        /// <summary>
        /// The users without their templates.
        /// </summary>
        public override bool GetOnlyUserListAsync(out List<StFaceFingerUserInfo> stFaceUserInfoList)
        {
            stFaceUserInfoList = ReadUsers(false);
            return true;
        }

        private List<StFaceFingerUserInfo> ReadUsers(bool withTemplates)
        {
            var users = new List<StFaceFingerUserInfo>();
            var read = 0;
            while (true)
            {
                string reply;
                if (!Execute(string.Format(GetUserListCommand, read, withTemplates ? 1 : 0), out reply))
                    throw new HardwareException(DeviceName + ": the users were not read");
                var entries = Entries(reply, "id");
                if (entries.Count == 0)
                    return users;
                read += entries.Count;
                foreach (var entry in entries)
                {
                    StFaceFingerUserInfo user;
                    if (StFaceFingerUserInfo.TryParse(entry, out user))
                        users.Add(FilterTemplates(user));
                }
            }
        }

        private StFaceFingerUserInfo FilterTemplates(StFaceFingerUserInfo user)
        {
            if (TemplateFilterType.HasValue && (TemplateFilterType.Value & MediaSupport.FingerPrint) == 0)
                user.FingerData.Clear();
            if (TemplateFilterType.HasValue && (TemplateFilterType.Value & MediaSupport.FacePrint) == 0)
                user.FaceData.Clear();
            return user;
        }

        public override bool DeleteUser(long userId)
        {
            return Execute(string.Format(DeleteUserCommand, userId));
        }

        public override bool DeleteAllUsers()
        {
            return Execute(DeleteAllUsersCommand);
        }

        public override bool DeleteUserFingerTemplate(long perno, int fingerIndex)
        {
            return Execute(string.Format(DeleteTemplateCommand, perno, "finger", fingerIndex));
        }

        public override bool DeleteUserFaceTemplate(long perno, int fingerIndex)
        {
            return Execute(string.Format(DeleteTemplateCommand, perno, "face", fingerIndex));
        }

        /// <summary>
        /// The terminal takes the finger from its sensor and stores its template for the user (who must be on it);
        /// EnrolledTemplateIndex tells the finger stored.
        /// </summary>
        public override bool EnrollFinger(long personNo, int fingerNo)
        {
            string reply;
            if (!Execute(string.Format(EnrollFingerCommand, personNo, fingerNo), out reply))
                return false;
            EnrolledTemplateIndex = int.Parse(FaceIdUtilities.ExtractTokenData(reply, "finger"), CultureInfo.InvariantCulture);
            return true;
        }

        public override bool EnrollFinger(int personNo, int fingerNo)
        {
            return EnrollFinger((long)personNo, fingerNo);
        }

        /// <summary>
        /// The fingerprint templates on the terminal.
        /// </summary>
        public override int GetDeviceAvailableFingerPrint()
        {
            return GetDeviceInfoNumber("fingerprints");
        }

        /// <summary>
        /// The face templates on the terminal.
        /// </summary>
        public override int GetDeviceAvailableFacePrint()
        {
            return GetDeviceInfoNumber("faces");
        }

        #endregion

        #region Schedules

        /// <summary>
        /// One time range of a daily schedule.
        /// </summary>
        public class DailySchedule
        {
            public TimeSpan Start { get; set; }
            public TimeSpan End { get; set; }
        }

        /// <summary>
        /// The daily schedule (its index; 0 none) that holds on each day of the week.
        /// </summary>
        public struct WeeklySchedule
        {
            public int Saturday, Sunday, Monday, Tuesday, Wednesday, Thursday, Friday;
        }

        /// <summary>
        /// The ranges of the daily schedule (start="HH:mm" end="HH:mm" each); null when the terminal has no such index.
        /// </summary>
        public List<DailySchedule> GetDailySchedule(int dayIndex)
        {
            string reply;
            if (!Execute(string.Format(GetDailyScheduleCommand, dayIndex), out reply))
                return null;
            var ranges = new List<DailySchedule>();
            int at = -1;
            string start;
            while ((start = FaceIdUtilities.ExtractNextTokenData(reply, "start", at + 1, out at)) != string.Empty)
                ranges.Add(new DailySchedule
                {
                    Start = TimeSpan.Parse(start, CultureInfo.InvariantCulture),
                    End = TimeSpan.Parse(FaceIdUtilities.ExtractNextTokenData(reply, "end", at, out at), CultureInfo.InvariantCulture)
                });
            return ranges;
        }

        public bool SetDailySchedule(int dayIndex, List<DailySchedule> dailySchedule)
        {
            var ranges = new StringBuilder();
            foreach (var range in dailySchedule)
                ranges.AppendFormat(CultureInfo.InvariantCulture, " start=\"{0:hh\\:mm}\" end=\"{1:hh\\:mm}\"", range.Start, range.End);
            return Execute(string.Format(SetDailyScheduleCommand, dayIndex, ranges));
        }

        /// <summary>
        /// days="..." holds the seven daily schedule indexes from Saturday on; null when the terminal has no such index.
        /// </summary>
        public WeeklySchedule? GetWeeklySchedule(int weekIndex)
        {
            string reply;
            if (!Execute(string.Format(GetWeeklyScheduleCommand, weekIndex), out reply))
                return null;
            var days = FaceIdUtilities.ExtractTokenData(reply, "days").Split(',').Select(int.Parse).ToArray();
            return new WeeklySchedule
            {
                Saturday = days[0], Sunday = days[1], Monday = days[2], Tuesday = days[3], Wednesday = days[4], Thursday = days[5], Friday = days[6]
            };
        }

        public bool SetWeeklySchedule(int weekIndex, WeeklySchedule weeklySchedule)
        {
            var w = weeklySchedule;
            return Execute(string.Format(SetWeeklyScheduleCommand, weekIndex, string.Join(",", w.Saturday, w.Sunday, w.Monday, w.Tuesday, w.Wednesday, w.Thursday, w.Friday)));
        }

        #endregion

        #region FaceFingerDevice members this terminal has no command for

        public override int GetDeviceCapacity() { throw new NotImplementedException(); }

        public override void SendImageToDevice(string personId, string path) { throw new NotImplementedException(); }

        public override void GetImageFromDevice(string personId, string path) { throw new NotImplementedException(); }

        public override bool GetIsItOldOrNot() { throw new NotImplementedException(); }

        public override bool DeleteUserPalmTemplate(long perno, int fingerIndex) { throw new NotImplementedException(); }

        public override bool UpdateFirmware(string filePath) { throw new NotImplementedException(); }

        public override int GetUserGroupIndex(long userId) { throw new NotImplementedException(); }

        public override bool SetUserGroupIndex(long userId, int userGroup) { throw new NotImplementedException(); }

        public override List<AccessControlDayZk> GetTimeZoneInfo(int timeZoneIndex) { throw new NotImplementedException(); }

        public override bool BeginBatchUpdate() { throw new NotImplementedException(); }

        public override bool EndBatchUpdate() { throw new NotImplementedException(); }

        public override bool CancelBatchUpdate() { throw new NotImplementedException(); }

        public override bool RefreshData() { throw new NotImplementedException(); }

        public override bool VerifyFinger(int personNo, int fingerNo) { throw new NotImplementedException(); }

        #endregion
    }
}
