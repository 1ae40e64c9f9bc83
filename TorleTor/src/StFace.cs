/*
 * Drives a TCP/IP terminal by sending text commands through the native HwDev_Execute call and
 * reading key="value" replies. Every command goes through SendCommandAndGetResult, which builds
 * the DeviceInfo header from the connection and maps the outcome to true, false or a
 * HardwareException. GetAllRecords fetches attendance records as one block, splits it on time= and
 * drops any record already in _allRecords, so each record is handed out once. IsEmpty, GetRecord
 * and NextRecord then serve those records. The GetDeviceInfo reply is cached in _deviceInfo for
 * the serial, firmware, type and capacity lookups. Its content also sets the record date window
 * and, through static flags shared by all instances, the text encoding.
 */
namespace TorleTor
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Text;
	using System.Globalization;
	using System.Runtime.InteropServices;

	using System.Text.RegularExpressions;
	using System.IO;
	using System.Windows.Forms;
	using System.Drawing;

	public class StFace : FaceDevice
	{
		/// <summary>
		/// Holds every record returned since the last successful delete. GetAllRecords skips any
		/// record text already in it, so repeated downloads of the same device log yield only new
		/// entries.
		/// </summary>
		private List<string> _allRecords = new List<string>();
		private const string DeviceInfoHeader = "DeviceInfo( dev_id = \"{0}\" dev_type = \"HW_HDCP\" comm_type = \"ip\" ip_address = \"{1}\" port_number = \"{2}\" {3} )";
		private const string DeviceInfoPasswordHeader = "password = \"{0}\"";
		private const string GetDeviceInfoCommand = "GetDeviceInfo()";
		private const string GetRecordCommand = "GetRecord(start_time= \"{0}\" end_time=\"{1}\" )";
		private const string DeleteAllRecordCommand = "DeleteAllRecord()";
		private const string SetTimeCommand = "SetDeviceInfo(time=\"{0}\")";
		/// <summary>
		/// Each record in a GetRecord reply starts with this token, and GetAllRecords cuts the
		/// reply at each occurrence.
		/// </summary>
		private const string RecordSeparator = "time=";
		private const string GetPictureCommand = "GetPicture(name=\"{0}\")";
		private const string GetUserIdsCommand = "GetEmployeeID()";
		private const string UserIdsSearchPattern = "id=\"([0-9]+)\"";
		private const string UserIdsTotalPattern = "total=\"([0-9]+)\"";
		private const string GetUserInfoCommand = "GetEmployee(id=\"{0}\")";
		/// <summary>
		/// F110, F710 and F710N are passed as the format specifier for userInfo, so the employee
		/// text depends on the terminal type that SetUserInfo chose.
		/// </summary>
		private const string SetUserInfoCommandSt110 = "SetEmployee({0:F110})";
		private const string SetUserInfoCommandSt710 = "SetEmployee({0:F710})";
		private const string SetUserInfoCommandSt710N = "SetEmployee({0:F710N})";
		private const string GetDayLightCommand = "GetDayLight()";
		private const string SetDayLightCommand = "SetDayLight(support=\"{0}\" start_time=\"{1}\" end_time=\"{2}\")";
		private const string SetUsersNameCommand = "SetNameTable({0})";
		private const string DeleteUserCommand = "DeleteEmployee(id=\"{0}\")";
		private const string DeleteAllUsersCommand = "DeleteAllEmployee()";
		private const string GetSecurityPicturesCommand = "GetPictureName(time=\"{0}\" type=\"{1}\")";

		private const string SetWorkCodeCommand = "SetWorkCode({0})";
		private const string ClearWorkCodesCommand = "ClearWorkCode()";
		private const string SetWorkStatusCommand = "SetWorkStatus({0})";
		
		public bool UseWindowsCurrentYear { get; set; } = false;
		public bool DoCreateFaceLog { get; set; } = false;
		/// <summary>
		/// When true, IsEmpty erases the device log once a download returns nothing new after one
		/// that did.
		/// </summary>
		public bool DeleteRecordAfterDumping { get; set; } = true;
		public string IpAddress { get; set; } = string.Empty;
		/// <summary>
		/// GetAllRecords sets this when it returns at least one new record. IsEmpty clears it after
		/// the automatic delete.
		/// </summary>
		bool dumpedYet = false;

		/// <summary>
		/// Holds the current batch from GetAllRecords. IsEmpty fetches a new batch once
		/// _currentRecordIndex passes the end.
		/// </summary>
		private List<string> _records;
		private int _currentRecordIndex;
		private DateType _deviceDateType;
		/// <summary>
		/// The first successful GetDateTime clears this, after setting _deviceDateType for
		/// FormatDateTime.
		/// </summary>
		private bool _mustCheckDeviceDateType = true;
		private DateTime _startGetRecordDateTime;
		private DateTime _endGetRecordDateTime;

		private StFaceType _deviceType;
		// For Caching Call To GetDeviceInfo()
		private string _deviceInfo;

		private PersianCalendar _persianCalendar = new PersianCalendar();

		private string _framwareVersion = "";


		/// <summary>
		/// This is static, so one terminal's reply sets the encoding for every instance. It is true
		/// when the device info contains no max.
		/// </summary>
		public static bool _isOldFaceSeries = false;

		/// <summary>
		/// Writes port 9922 onto the given connection object. Sets the default record window in the
		/// Persian calendar, from 1300-01-01 to the end of 1399-12-29. GetDeviceInfo and
		/// GetAllRecords replace the window's end for newer devices.
		/// </summary>
		public StFace(TCPIPConnection connection)
		{
			connection.Port = 9922;
			SetConnection(connection);
		
			var persianCalendar = new PersianCalendar();
			_startGetRecordDateTime = persianCalendar.ToDateTime(1300, 1, 1, 0, 0, 0, 0);
			_endGetRecordDateTime = persianCalendar.ToDateTime(1399, 12, 29, 23, 59, 59, 59);
			_deviceType = StFaceType.Unknown;
			IpAddress = connection.IP.Trim();
		}

		/// <summary>
		/// Works like the other constructor, except that it writes the given port onto the
		/// connection.
		/// </summary>
		public StFace(TCPIPConnection connection,int port)
		{
			connection.Port = port;
			SetConnection(connection);
			var persianCalendar = new PersianCalendar();
			_startGetRecordDateTime = persianCalendar.ToDateTime(1300, 1, 1, 0, 0, 0, 0);
			_endGetRecordDateTime = persianCalendar.ToDateTime(1399, 12, 29, 23, 59, 59, 59);
			_deviceType = StFaceType.Unknown;
			IpAddress = connection.IP.Trim();
		}

		/// <summary>
		/// Always returns true, so SetDayLightSaving always sends the 03-22 to 09-22 range.
		/// </summary>
		bool IsGregorianCalendarType()
		{
			return true;
		}

		/// <summary>
		/// Static and shared by all instances. Until the first reply arrives, commands go out in
		/// code page 1256 and replies are read as ANSI.
		/// </summary>
		private static bool _isFirstConnection = true;
		/// <summary>
		/// Progress callback for HwDev_Execute; this class always passes null.
		/// </summary>
		public delegate int CallBack(UInt32 nTotal, UInt32 nDone);
		[DllImport("HwDevComm.dll", EntryPoint = "HwDev_Execute", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		private static extern int HwDev_Execute([MarshalAs(UnmanagedType.LPStr)] string pDevInfoBuf,
												int nDevInfoLen,
												IntPtr pSendBuf,
												int nSendLen,
												ref IntPtr pRecvBuf,
												ref UInt32 pRecvLen,
												CallBack pFuncTotalDone);
		[DllImport("HwDevComm.dll", EntryPoint = "HwDev_Finish", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		private static extern int HwDev_Finish(ref IntPtr pRecvBuf);
		[DllImport("kernel32.dll")]
		private static extern IntPtr GlobalAlloc(int uFlags, int dwBytes);
		[DllImport("kernel32.dll")]
		private static extern IntPtr GlobalFree(IntPtr hMem);
		[DllImport("kernel32.dll")]
		private static extern IntPtr GlobalLock(IntPtr hMem);
		[DllImport("kernel32.dll")]
		private static extern Boolean GlobalUnlock(IntPtr hMem);

		/// <summary>
		/// Copies the command into a fixed global block, calls HwDev_Execute, decodes the reply and
		/// releases both buffers. Returns the native result, which callers treat as success when 0,
		/// or -1 when allocation fails or anything throws.
		/// </summary>
		private static int HwDevExecute(string devInfoBuffer, string sendBuffer, ref string receiveBuffer, CallBack totalDoneCallBack)
		{
			int result;
			IntPtr sendPtr = IntPtr.Zero;
			IntPtr receivePtr = IntPtr.Zero;
			try
			{
				byte[] sendBytes;

				// The very first exchange and the old series use code page 1256; every other case
				// uses UTF-8.
				if (_isFirstConnection || _isOldFaceSeries)
					sendBytes = Encoding.GetEncoding(1256).GetBytes(sendBuffer);
				else if (!_isFirstConnection)
				{
					sendBytes = Encoding.UTF8.GetBytes(sendBuffer);
				}
				else
					sendBytes = Encoding.UTF8.GetBytes(sendBuffer);

				

				var nSendLen = sendBytes.Length;

				// Flags 0 request fixed memory, for which GlobalLock returns the block's own
				// address.
				sendPtr = GlobalAlloc(0, nSendLen);
				if (sendPtr == IntPtr.Zero)
					return -1;
				sendPtr = GlobalLock(sendPtr);
				if (sendPtr == IntPtr.Zero)
					return -1;
				Marshal.Copy(sendBytes, 0, sendPtr, nSendLen);

				uint nRecvLen = 0;
				result = HwDev_Execute(devInfoBuffer, devInfoBuffer.Length,
									   sendPtr, nSendLen, ref receivePtr, ref nRecvLen, totalDoneCallBack);

				// ANSI replies are read up to the first zero byte. UTF-8 replies are read using
				// the byte count that the library returned in nRecvLen.
				if (_isFirstConnection || _isOldFaceSeries)
					receiveBuffer = Marshal.PtrToStringAnsi(receivePtr);
				else if (!_isOldFaceSeries)
				{
					byte[] b = new byte[(int)nRecvLen];
					Marshal.Copy(receivePtr, b, 0, (int)nRecvLen);
					receiveBuffer = Encoding.UTF8.GetString(b);
				}
				else
				{
					byte[] b = new byte[(int)nRecvLen];
					Marshal.Copy(receivePtr, b, 0, (int)nRecvLen);
					receiveBuffer = Encoding.UTF8.GetString(b);
				}

				// The first non-null reply fixes the series. A reply without max marks the old
				// series, which then keeps code page 1256 and ANSI for all later calls.
				if (_isFirstConnection && receiveBuffer != null)
				{
					_isFirstConnection = false;
					_isOldFaceSeries = receiveBuffer.IndexOf("max") < 0;
				}

				// The reply buffer belongs to the library and is released here, after it has been
				// copied into a string.
				HwDev_Finish(ref receivePtr);
			}
			catch (Exception ex)
			{
				result = -1;
				Logger.Log(TraceEventType.Error, $"StFace HwDev_Execute Failed : \r\n {ex}");
			}
			finally
			{
				// Runs on every path, including the early -1 returns.
				GlobalUnlock(sendPtr);
				GlobalFree(sendPtr);
			}
			return result;
		}

		/// <summary>
		/// Returns false when the native call fails. Returns true when the reply contains success
		/// after its first character. Otherwise it logs and throws a HardwareException carrying the
		/// reply, so callers must handle both outcomes.
		/// </summary>
		private bool SendCommandAndGetResult(string command, out string result)
		{
			result = string.Empty;
			var tcpipConnection = ((TCPIPConnection)_connection);
			// Adds password="..." to the header only for protected connections; otherwise the {3}
			// slot stays empty.
			var devInfoPassowrd = tcpipConnection.IsProtected ? string.Format(DeviceInfoPasswordHeader, tcpipConnection.Password) : string.Empty;
			var devInfo = string.Format(DeviceInfoHeader, this.TRTAdress, tcpipConnection.IP, tcpipConnection.Port, devInfoPassowrd);
			var hresult = HwDevExecute(devInfo, command, ref result, null);
			if (hresult != 0)
			{
				Logger.Log(TraceEventType.Error, $"StFace HwDev_Execute Failed : {hresult} \r\n {result}");
				return false;
			}

			else if (result.IndexOf("success") > 0)
				return true;
			else
			{
				Logger.Log(TraceEventType.Error, $"StFace HwDev_Execute Error : \r\n {result}");
				throw new HardwareException(result);
			}

		}

		private string GetDeviceInfo()
		{
			string deviceInfo;
			if (SendCommandAndGetResult(GetDeviceInfoCommand, out deviceInfo))
			{
				// Each successful query re-derives the series. A new-series device moves the
				// record window's end to the last month of the Persian year one year from now.
				_isOldFaceSeries = deviceInfo.IndexOf("max") < 0;
				if (!_isOldFaceSeries)
				{
					_startGetRecordDateTime = _persianCalendar.ToDateTime(1300, 1, 1, 0, 0, 0, 0);
					_endGetRecordDateTime = _persianCalendar.ToDateTime(_persianCalendar.GetYear(DateTime.Now.AddYears(1)), 12, 29, 3, 14, 59, 59);
				}
				return deviceInfo;
			}
			return string.Empty;
		}

		/// <summary>
		/// Returns only records not seen before in _allRecords, and sets dumpedYet to true if at
		/// least one is new.
		/// </summary>
		private List<string> GetAllRecords(ref bool dumpedYet)
		{
			// The first download reads the device clock, so that FormatDateTime knows which
			// calendar to use.
			if (_mustCheckDeviceDateType)
				GetDateTime();

			var devInfo = GetDeviceInfo();
			var hardwareEdition=string.Empty;
			if (!string.IsNullOrEmpty(devInfo))
				hardwareEdition = devInfo.Substring(devInfo.IndexOf("edition=") + 9, 9);
			Logger.Log(TraceEventType.Error,"GetAllRecords() --> Edition : "+hardwareEdition);

			_startGetRecordDateTime = _persianCalendar.ToDateTime(1300, 1, 1, 0, 0, 0, 0);
			// The old series and these three editions get a fixed end of 1399-12-30. All others
			// get an end in the Persian year one year from now.
			if (_isOldFaceSeries || (hardwareEdition.Equals("3.006.121")) || (hardwareEdition.Equals("3.006.117")) || (hardwareEdition.Equals("3.006.120")))
				_endGetRecordDateTime =_persianCalendar.ToDateTime(1399, 12, 30, 23, 59, 59, 0);
			else
				_endGetRecordDateTime = _persianCalendar.ToDateTime(_persianCalendar.GetYear(DateTime.Now.AddYears(1)), 12, 29, 3, 14, 59, 59);
			var records = new List<string>();

			var recordCommand = string.Format(GetRecordCommand, FormatDateTime(_startGetRecordDateTime), FormatDateTime(_endGetRecordDateTime));
			string getRecordString;
			if (SendCommandAndGetResult(recordCommand, out getRecordString))
			{
				var index = getRecordString.IndexOf(RecordSeparator, 0);
				// Each record runs from one time= to the next, and the last record ends one
				// character before the reply ends. Example: for the reply ok time="1" time="2")
				// the slices are time="1" with its trailing space, and then time="2".
				while (index > 0 && index + RecordSeparator.Length < getRecordString.Length)
				{
					var next = getRecordString.IndexOf(RecordSeparator, index + RecordSeparator.Length);

					if (next == -1)
						next = getRecordString.Length - 1;
					var singleRecord = getRecordString.Substring(index, next - index);
					// A slice already in _allRecords was returned by an earlier call, so it is
					// skipped.
					if (_allRecords.IndexOf(singleRecord) < 0)
					{
						_allRecords.Add(singleRecord);
						records.Add(singleRecord);
						dumpedYet = true;
					}

					index = next;
				}
					
			}
			return records;
		}

		private Bitmap GetSecurityPicture(string pictureName)
		{
			string getSecurityPictureResult;
			if (!SendCommandAndGetResult(string.Format(GetPictureCommand, pictureName), out getSecurityPictureResult))
				return null;
			// The photo token carries base64 image data.
			var photoData = Convert.FromBase64String(FaceIdUtilities.ExtractTokenData(getSecurityPictureResult, "photo"));
			var stream = new MemoryStream(photoData);
			// The bitmap reads its stream for as long as it lives, so the stream is left open.
			var targetBitmap = new Bitmap(stream);
			return targetBitmap;
		}

		/// <summary>
		/// On success the buffer of seen records is emptied as well, so entries in a fresh log are
		/// not mistaken for duplicates.
		/// </summary>
		public bool DeleteAllRecords()
		{
			string deleteAllRecords;
			var result = SendCommandAndGetResult(DeleteAllRecordCommand, out deleteAllRecords);
			if (result)
				_allRecords.Clear();
			return result;
		}

		public void ClearRecordBuffer()
		{
			_allRecords?.Clear();
		}

		/// <summary>
		/// Christian-calendar devices get yyyy-MM-dd HH:mm:ss. For other devices the date becomes a
		/// Persian year, month and day, and the clock time is kept.
		/// </summary>
		private string FormatDateTime(DateTime dateTime)
		{
			if (_deviceDateType == DateType.Christian)
				return dateTime.ToString("yyyy-MM-dd HH:mm:ss");

			var persianCalendar = new PersianCalendar();
			int year, month, day;
			// DateTime.MinValue lies before the earliest date PersianCalendar supports, so it is
			// sent as 1300-01-01.
			if (dateTime != DateTime.MinValue)
			{
				year = persianCalendar.GetYear(dateTime);
				month = persianCalendar.GetMonth(dateTime);
				day = persianCalendar.GetDayOfMonth(dateTime);
			}
			else
			{
				year = 1300;
				month = 1;
				day = 1;
			}

			return $"{year:D4}-{month:D2}-{day:D2} {dateTime.ToString("HH:mm:ss")}";
		}

		/// <summary>
		/// Appends a time-stamped line to a FaceLog folder under the startup path, with one file
		/// per IP address and underscores in place of its dots. Every error is swallowed.
		/// </summary>
		private void SaveFaceLog(string log)
		{
			if (!DoCreateFaceLog)
				return;
			try
			{
				string path = Application.StartupPath + @"\FaceLog\";
				string fileName = IpAddress.Replace('.', '_') + ".txt";
				if (!Directory.Exists(path))
					Directory.CreateDirectory(path);
				File.AppendAllText(path + fileName, DateTime.Now.ToString("yyyy/MM/dd HH:mm  ") + log + Environment.NewLine);
				FileInfo fInfo = new FileInfo(path + fileName);
				// Megabytes are counted by integer division, so the file is renamed only once it
				// reaches 11 MiB; a 10.9 MiB file gives 10 and is kept. The renamed file gets
				// today's date plus .temp and replaces any file of the same name from the same
				// day.
				if (fInfo.Length / 1024 / 1024 > 10)
				{
					if (File.Exists(path + fileName + DateTime.Now.ToString("yyyyMMdd") + ".temp"))
						File.Delete(path + fileName + DateTime.Now.ToString("yyyyMMdd") + ".temp");
					File.Move(path + fileName, path + fileName + DateTime.Now.ToString("yyyyMMdd") + ".temp");
				}
			}
			catch { }
		}

		#region IHardware interface implementation

		/// <summary>
		/// Sets the cancel flag and forwards the cancellation to the connection.
		/// </summary>
		public override void CancelOperation()
		{
			_operationCanceled = true;
			_connection.CancelOperation();
		}

		/// <summary>
		/// The test passes when the device info reply is non-empty, and that reply is also cached.
		/// Device errors and other exceptions are logged and yield false.
		/// </summary>
		public override bool TestConnection(bool connectModemConnection, bool disconnectModemConnection, bool hasCheckEmpty = true)
		{
			try
			{
				_deviceInfo = GetDeviceInfo();
				return !string.IsNullOrEmpty(_deviceInfo);
			}
			catch (HardwareException ex)
			{
				Logger.Log(TraceEventType.Error, "StFace TestConnection Hardware Error : " + Environment.NewLine + ex);
			}
			catch (Exception ex)
			{
				Logger.Log(TraceEventType.Error, "StFace TestConnection Error : " + Environment.NewLine + ex);
			}
			return false;
		}

		/// <summary>
		/// Reads the time token from a fresh device info query. A year above 1800 marks the device
		/// as Christian-calendar, otherwise Persian: 2021-05-01 gives Christian, 1400-02-11 gives
		/// Persian.
		/// </summary>
		public override DateTime GetDateTime()
		{
			_deviceInfo = GetDeviceInfo();
			var tempStr = FaceIdUtilities.ExtractTokenData(_deviceInfo, "time");
			int year = Convert.ToInt32(tempStr.Substring(0, 4));
			_deviceDateType = (year > 1800) ? DateType.Christian : DateType.Persian;
			_mustCheckDeviceDateType = false;
			return FaceIdUtilities.ConvertToDateTime(tempStr);
		}

		public override void SetDateTime(DateTime dateTime)
		{
			// A failed clock read is ignored here, leaving _deviceDateType as it was.
			if (_mustCheckDeviceDateType)
			{
				try
				{
					GetDateTime();
				}
				catch (Exception)
				{
				}
			}

			string setDateTimeResult;
			if (!SendCommandAndGetResult(string.Format(SetTimeCommand, FormatDateTime(dateTime)), out setDateTimeResult))
				throw new HardwareException("Set DataTime Error" + setDateTimeResult);
		}

		/// <summary>
		/// The serial, firmware and later lookups reuse the cached device info, and query the
		/// device only when the cache is empty.
		/// </summary>
		public override string GetSerial()
		{
			if (string.IsNullOrEmpty(_deviceInfo))
				_deviceInfo = GetDeviceInfo();
			return FaceIdUtilities.ExtractTokenData(_deviceInfo, "dev_id");
		}

		public override string GetModel()
		{
			return "ST-Face 710/110";
		}

		public override string GetFirmwareVersion()
		{
			if (string.IsNullOrEmpty(_deviceInfo))
				_deviceInfo = GetDeviceInfo();
			return FaceIdUtilities.ExtractTokenData(_deviceInfo, "edition");
		}

		/// <summary>
		/// Fetches a new batch only when the current one is used up. Example: a batch of 3 is read,
		/// then the next fetch returns 0 new records. With DeleteRecordAfterDumping and dumpedYet
		/// both set, the device log is then erased and dumpedYet reset.
		/// </summary>
		public override bool IsEmpty()
		{
			if (_records == null || _currentRecordIndex >= _records.Count)
			{

				var lastReadRecordsHaveData = _records != null && _records.Count > 0;
				_currentRecordIndex = 0;
				_records = GetAllRecords(ref dumpedYet);
				if (_records != null && _records.Count == 0 && lastReadRecordsHaveData && DeleteRecordAfterDumping && dumpedYet)
				{
					DeleteAllRecords();
					dumpedYet = false;
				}
			}
			// Because it may fetch, this call can reach the device and can throw from
			// SendCommandAndGetResult.
			return _records.Count == 0;
		}

		public override void NextRecord()
		{
			_currentRecordIndex++;
		}

		public override Record GetRecord()
		{
			if (IsEmpty())
				throw new HardwareIsEmptyException();

			var timeIndex = _records[_currentRecordIndex].ToLower().IndexOf("time");

			

			// Skips time=" (six characters from the t) and takes the date up to the first space:
			// time="1395-02-01 08:00:00" gives 1395-02-01. Ordinal comparison is valid because
			// both strings are zero-padded yyyy-MM-dd.
			string time = _records[_currentRecordIndex].Remove(0, timeIndex + 6).Substring(0, _records[_currentRecordIndex].Remove(0, timeIndex + 6).IndexOf(" "));
			// A date up to 1395-08-17 is one of a terminal whose year wrapped from 1399 to 1300: it is read as 14xx.
			if (string.CompareOrdinal(time, "1395-08-17") <= 0)
			{
				try
				{
					if (timeIndex > -1)
					{
						// Takes the text from time up to two characters before the first hyphen,
						// for example time="13 from time="1300-05-01. It replaces that with
						// time="14, so the year reads 1400. Replace acts on every occurrence in
						// the record.
						string _PartialDateTime = _records[_currentRecordIndex].Remove(0, timeIndex).Substring(0, _records[_currentRecordIndex].Remove(0, timeIndex).IndexOf("-") - 2);
						_records[_currentRecordIndex] = _records[_currentRecordIndex].Replace(_PartialDateTime, "time=\"14");
					}
				}
				catch (Exception ex)
				{
					Logger.Log(TraceEventType.Error, "GetRecord _persianCalendar: " + ex.ToString());
				}
			}

			return FaceIdRecord.Parse(_records[_currentRecordIndex]);
		}

		#endregion

		/// <summary>
		/// Parses the id="n" matches and keeps only the last ones, as many as the total token
		/// states. With 5 matches and total="3", only currentIndex 3, 4 and 5 satisfy 5 -
		/// currentIndex &lt; 3, so the last three ids are returned. When the total token is absent,
		/// no ids are returned.
		/// </summary>
		public List<long> GetUserIds()
		{
			var userIds = new List<long>();
			string getUserIdsString;
			if (SendCommandAndGetResult(GetUserIdsCommand, out getUserIdsString))
			{
				MatchCollection idMatches = Regex.Matches(getUserIdsString, UserIdsSearchPattern);
				Match total = Regex.Match(getUserIdsString, UserIdsTotalPattern);
				int totalID = 0;
				if (total.Success)
					totalID = int.Parse(total.Value.Substring(7, total.Value.LastIndexOf("\"") - 7));
				int currentIndex = 0;
				foreach (Match idMatch in idMatches)
				{
					currentIndex++;
					// id=" is four characters long; subtracting 5 from the length also drops the
					// closing quote, so id="17" gives 17.
					if (idMatches.Count - currentIndex < totalID && totalID > 0)
						userIds.Add(long.Parse(idMatch.Value.Substring(4, idMatch.Value.Length - 5)));
				}
			}

			return userIds;
		}

		/// <summary>
		/// Returns null when the command fails or the reply does not parse.
		/// </summary>
		public override StFaceUserInfo GetUserInfo(long userId)
		{
			StFaceUserInfo stFaceUserInfo = null;
			string getUserInfoString;
			if (SendCommandAndGetResult(string.Format(GetUserInfoCommand, userId), out getUserInfoString))
				StFaceUserInfo.TryParse(getUserInfoString, out stFaceUserInfo);
			return stFaceUserInfo;
		}

		/// <summary>
		/// Detects the terminal type once per instance, from the first five characters of the
		/// firmware edition, then sends the employee in that type's format. Any exception,
		/// including a device error, an edition shorter than five characters or a format failure,
		/// yields false.
		/// </summary>
		public override bool SetUserInfo(StFaceUserInfo userInfo)
		{
			try
			{
				string setUserInfoString;
				if (_deviceType == StFaceType.Unknown)
				{
					if (string.IsNullOrEmpty(_deviceInfo))
						_deviceInfo = GetDeviceInfo();
					Logger.Log(TraceEventType.Error, string.Format("dev info: {0} \r\n", _deviceInfo));
					var edition = FaceIdUtilities.TryExtractTokenData(_deviceInfo, "edition");
					if (edition == string.Empty) return false;
					// 1.007 maps to 710N, 1.004 and 1.100 map to 110, and any other edition maps
					// to 710.
					switch (edition.Substring(0, 5))
					{
						case "1.007":
							_deviceType = StFaceType.StFace710N;
							break;
						case "1.004":
						case "1.100":
							_deviceType = StFaceType.StFace110;
							break;
						default:
							_deviceType = StFaceType.StFace710;
							break;
					}
				}
				switch (_deviceType)
				{
					case StFaceType.StFace710N:
						return SendCommandAndGetResult(string.Format(SetUserInfoCommandSt710N, userInfo), out setUserInfoString);
					case StFaceType.StFace110:
						return SendCommandAndGetResult(string.Format(SetUserInfoCommandSt110, userInfo), out setUserInfoString);
					default:
						return SendCommandAndGetResult(string.Format(SetUserInfoCommandSt710, userInfo), out setUserInfoString);
				}
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Sends every id="name" pair back to back, with no separator, inside one SetNameTable
		/// command.
		/// </summary>
		public bool SetUsersName(Dictionary<long, string> users)
		{
			var stringBuilder = new StringBuilder();
			foreach (var item in users)
			{
				stringBuilder.AppendFormat("{0}=\"{1}\"", item.Key, item.Value);
			}
			string setUserNameString;
			return SendCommandAndGetResult(string.Format(SetUsersNameCommand, stringBuilder), out setUserNameString);
		}

		public override bool DeleteUser(long userId)
		{
			string deleteUserString;
			return SendCommandAndGetResult(string.Format(DeleteUserCommand, userId), out deleteUserString);
		}

		public override bool DeleteAllUsers()
		{
			string deleteAllUsersString;
			return SendCommandAndGetResult(DeleteAllUsersCommand, out deleteAllUsersString);
		}

		/// <summary>
		/// Lists the picture names for the day and type, then downloads each picture with its own
		/// command. Pictures whose download returns false are left out.
		/// </summary>
		public List<Bitmap> GetSecurityPictures(DateTime day, FaceIdSecurityPictureType securityPictureType)
		{
			var result = new List<Bitmap>();
			string type;
			switch (securityPictureType)
			{
				case FaceIdSecurityPictureType.Success:
					type = "face";
					break;
				case FaceIdSecurityPictureType.Fail:
					type = "photo";

					break;
				case FaceIdSecurityPictureType.Card:
					type = "card";
					break;
				default:
					type = "face";
					break;
			}
			string getSecurityPicturesString;
			if (SendCommandAndGetResult(string.Format(GetSecurityPicturesCommand, day.ToString("yyyy-MM-dd"), type),
				out getSecurityPicturesString))
			{
				var picturesNames = FaceIdUtilities.ExtractAllPictureName(getSecurityPicturesString);
				for (var i = 0; i < picturesNames.Count; i++)
				{
					var bitmap = GetSecurityPicture(picturesNames[i]);
					if (bitmap != null)
						result.Add(bitmap);
				}
			}
			return result;
		}

		/// <summary>
		/// Uses the same edition mapping as SetUserInfo, but recomputes it on each call and does
		/// not store it in _deviceType.
		/// </summary>
		public override StFaceType GetDeviceType()
		{
			if (string.IsNullOrEmpty(_deviceInfo))
				_deviceInfo = GetDeviceInfo();
			var edition = FaceIdUtilities.TryExtractTokenData(_deviceInfo, "edition");
			if (edition == string.Empty) return StFaceType.Unknown;
			switch (edition.Substring(0, 5))
			{
				case "1.007":
					return StFaceType.StFace710N;
				case "1.004":
				case "1.100":
					return StFaceType.StFace110;
				default:
					return StFaceType.StFace710;
			}
		}

		public override int GetDeviceCapacity()
		{
			if (string.IsNullOrEmpty(_deviceInfo))
				_deviceInfo = GetDeviceInfo();
			var temp = FaceIdUtilities.TryExtractTokenData(_deviceInfo, "max_faceregist");
			int capacity;
			// Falls back to 500 when max_faceregist is missing or is not a number.
			return string.IsNullOrEmpty(temp) || !int.TryParse(temp, out capacity) ? 500 : capacity;
		}

		public override int GetDeviceAvailableFacePrint()
		{
			if (string.IsNullOrEmpty(_deviceInfo))
				_deviceInfo = GetDeviceInfo();
			var temp = FaceIdUtilities.TryExtractTokenData(_deviceInfo, "real_faceregist");
			int templateCount;
			// Falls back to 0 when real_faceregist is missing or is not a number.
			return string.IsNullOrEmpty(temp) || !int.TryParse(temp, out templateCount) ? 0 : templateCount;
		}

		public bool SetWorkCode(Dictionary<int, string> workCodes)
		{
			var stringBuilder = new StringBuilder();
			foreach (var item in workCodes)
			{
				// Names longer than 12 characters are cut to 12, so OvertimeShiftA1 becomes
				// OvertimeShif.
				stringBuilder.AppendFormat("{0}=\"{1}\"", item.Key, item.Value.Length <= 12 ? item.Value : item.Value.Substring(0, 12));
			}
			string result;
			return SendCommandAndGetResult(string.Format(SetWorkCodeCommand, stringBuilder), out result);
		}

		public bool ClearWorkCodes()
		{
			string result;
			return SendCommandAndGetResult(ClearWorkCodesCommand, out result);
		}

		public bool SetWorkStatus(Dictionary<int, string> workStatusList)
		{
			var stringBuilder = new StringBuilder();
			foreach (var item in workStatusList)
			{
				// Applies the same 12-character cut as SetWorkCode.
				stringBuilder.AppendFormat("{0}=\"{1}\"", item.Key, item.Value.Length <= 12 ? item.Value : item.Value.Substring(0, 12));
			}
			string result;
			return SendCommandAndGetResult(string.Format(SetWorkStatusCommand, stringBuilder), out result);
		}

		public override List<StFaceUserInfo> GetUserList()
		{
			var ids = GetUserIds();
			var result = new List<StFaceUserInfo>();
			// Sends one GetEmployee command per id, so an entry is null wherever a lookup failed
			// or did not parse.
			foreach (var id in ids)
			{
				result.Add(GetUserInfo(id));
			}
			return result;
		}

		/// <summary>
		/// Fills the list the same way as GetUserList, and always returns true.
		/// </summary>
		public override bool GetUserListAsync(out List<StFaceUserInfo> stFaceUserInfoes)
		{
			var ids = GetUserIds();
			stFaceUserInfoes = new List<StFaceUserInfo>();
			foreach (var id in ids)
			{
				stFaceUserInfoes.Add(GetUserInfo(id));
			}
			return true;
		}

		public override void SendImageToDevice(string personList, string filePath) { }

		/// <summary>
		/// Refreshes the static series flag for all instances from a fresh device info reply.
		/// Returns false when the command fails.
		/// </summary>
		public override bool GetIsItOldOrNot()
		{
			string deviceInfo;
			if (SendCommandAndGetResult(GetDeviceInfoCommand, out deviceInfo))
			{
				return _isOldFaceSeries = deviceInfo.IndexOf("max") < 0;
			}
			return false;
		}

		/// <summary>
		/// Works like DeleteAllRecords, but when face logging is on it first writes the whole
		/// seen-record buffer to the log.
		/// </summary>
		public bool DeleteDeviceRecords()
		{
			if (DoCreateFaceLog)//Log records ...
			{
				try
				{
					SaveFaceLog(string.Format("{0} Start Delete Record.BufferCount = {1}", Environment.NewLine, _allRecords.Count));
					StringBuilder sBuilder = new StringBuilder();
					foreach (string buffer in _allRecords)
					{
						sBuilder.Append("(" + buffer + ") , ");
					}
					SaveFaceLog("Buffer Records: " + sBuilder.ToString());
				}
				catch { }
			}


			string deleteAllResult = string.Empty;
			var result = SendCommandAndGetResult(DeleteAllRecordCommand, out deleteAllResult);
			if (result)
			{
				SaveFaceLog("Clear Buffer Records." + Environment.NewLine + " -------------------------");
				_allRecords.Clear();
			}
			return result;
		}

		/// <summary>
		/// Returns true only for a reply that does not say daylight disabled and carries both
		/// start_time and end_time.
		/// </summary>
		public bool GetDayLightSaving()
		{
			string getDayLightString;
			return SendCommandAndGetResult(GetDayLightCommand, out getDayLightString) && !string.IsNullOrEmpty(getDayLightString) && !getDayLightString.ToLower().Contains("daylight disabled") &&
				   !string.IsNullOrEmpty(FaceIdUtilities.TryExtractTokenData(getDayLightString, "start_time")) &&
				   !string.IsNullOrEmpty(FaceIdUtilities.TryExtractTokenData(getDayLightString, "end_time"));
		}

		/// <summary>
		/// Success also requires the reply's result token to read success, beyond
		/// SendCommandAndGetResult's own check.
		/// </summary>
		public bool SetDayLightSaving(bool active)
		{
			string setDayLightString = string.Empty;
			var isGregorianCalendarType= IsGregorianCalendarType();
			var startTime = isGregorianCalendarType ? "03-22 00" : "01-02 00";
			var endTime = isGregorianCalendarType ? "09-22 00" : "06-31 00";
			return SendCommandAndGetResult(string.Format(SetDayLightCommand, active ? 1 : 0, startTime, endTime), out setDayLightString)
				   && !string.IsNullOrEmpty(setDayLightString) &&
				   FaceIdUtilities.TryExtractTokenData(setDayLightString, "result").ToLower().Equals("success");
		}

		/// <summary>
		/// Requires IsEmpty to have loaded a batch first, because _records is read directly.
		/// </summary>
		public bool HasNextRecord()
		{
			Logger.Log(TraceEventType.Information, string.Format("_records.Count:{0} > _currentRecordIndex + 1 : {1}", _records.Count, (_currentRecordIndex + 1)));
			return _records.Count > _currentRecordIndex + 1;
		}

		public bool RestartDevice()
		{
			return false;
		}

		#region FaceDevice members this terminal has no command for

		/// <summary>
		/// This is a plain stored value; each member below throws NotImplementedException.
		/// </summary>
		public override int EnrolledFingerPrintCount { get; set; }

		public override void GetImageFromDevice(string personList, string path) { throw new NotImplementedException(); }

		public override bool DeleteUserFaceTemplate(long perno, int fingerIndex) { throw new NotImplementedException(); }

		public override bool UpdateFirmware(string filePath) { throw new NotImplementedException(); }

		public override bool GetSerialNumber(out string serialNumber) { throw new NotImplementedException(); }

		public override int GetUserGroupIndex(long userId) { throw new NotImplementedException(); }

		public override bool SetUserGroupIndex(long userId, int userGroup) { throw new NotImplementedException(); }

		public override List<AccessControlDayZk> GetTimeZoneInfo(int timeZoneIndex) { throw new NotImplementedException(); }

		public override bool EnrollFinger(int personNo, int fingerNo) { throw new NotImplementedException(); }

		public override bool EnrollFinger(long personNo, int fingerNo) { throw new NotImplementedException(); }

		public override bool VerifyFinger(int personNo, int fingerNo) { throw new NotImplementedException(); }

		#endregion
	}
}
