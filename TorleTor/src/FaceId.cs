/*
 * Drives a device through the native HwDev_Execute call by sending it text commands addressed to
 * the connection's IP and reading its text replies. Every operation goes through
 * SendCommandAndGetResult: it returns true for a reply containing "success", throws
 * HardwareException for any other reply, and returns false only when the native call itself
 * returns nonzero. Records are read in time-window batches: IsEmpty refills a cached list,
 * GetRecord returns the current entry and NextRecord advances it. Security pictures take two
 * steps: the day's picture names are listed, then each picture is fetched and decoded from base64
 * into a Bitmap.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;

namespace TorleTor;

public class FaceId : Device
{
	/// <summary>
	/// Shape of the progress callback HwDev_Execute accepts, with total and done counts; every call
	/// in this class passes null.
	/// </summary>
	private delegate int CallBack(UInt64 nTotal, UInt64 nDone);

	/// <summary>
	/// Prefix of SDK command.
	/// </summary>
	private const string DeviceInfoHeader = "DeviceInfo( dev_id = \"1\" dev_type = \"HW_HDCP\" comm_type = \"ip\" ip_address = ";
	
	/// <summary>
	/// Syntax : time="xxxx-xx-xx xx:xx:xx".
	/// </summary>
	private const string RecordSeparator = "time=";

	/// <summary>
	/// Cache record for better search performance.
	/// </summary>
	private List<FaceIdRecord> _records = null;

	/// <summary>
	/// Cache index for better search performance.
	/// </summary>
	private int currentRecordIndex = 0;

	/// <summary>
	/// Start of the next record window; at DateTime.MinValue the first fetch asks for everything
	/// from year 0001 up to now.
	/// </summary>
	private DateTime _lastGetRecordStartTime = DateTime.MinValue;

	/// <summary>
	/// Strings go out as ANSI with stdcall; the reply buffer pointer and its byte length come back
	/// through the two ref parameters.
	/// </summary>
	[DllImport("HwDevComm.dll", EntryPoint = "HwDev_Execute", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
	static extern int HwDev_Execute(string pDevInfoBuf, int nDevInfoLen, string pSendBuf, int nSendLen, ref IntPtr pRecvBuf, ref uint pRecvLen, CallBack pFuncTotalDone);

	/// <summary>
	/// The stored connection must be a TCPIPConnection, because SendCommandAndGetResult casts it
	/// back to read the IP.
	/// </summary>
	public FaceId(TCPIPConnection connection)
    {
		SetConnection(connection);
	}

	/// <summary>
	/// Wraps one native call: builds the device descriptor, sends the command, and turns the reply
	/// buffer into text. On a nonzero native result it returns false with result left empty, so the
	/// callers' false branches only ever see that case; a readable reply without "success" never
	/// returns false but throws.
	/// </summary>
	private bool SendCommandAndGetResult(string command, out string result)
    {
		result = string.Empty;

		IntPtr pRecvBuf = IntPtr.Zero;
		uint pRecvLen = 0;

		// Appends the IP in quotes and a closing parenthesis to the header, completing the
		// ip_address argument of the DeviceInfo descriptor.
		string deviceInfo = DeviceInfoHeader + "\"" + (_connection as TCPIPConnection).IP + "\"" + ")";

		// The lengths are those of the ANSI text the strings are marshalled as.
		int nResult = HwDev_Execute(deviceInfo, Encoding.Default.GetByteCount(deviceInfo), command, Encoding.Default.GetByteCount(command), ref pRecvBuf, ref pRecvLen, null);
		if (nResult == 0)
		{
			// Exactly pRecvLen bytes are read as ANSI text, so the reply need not be
			// null-terminated.
			result = Marshal.PtrToStringAnsi(pRecvBuf, (int)pRecvLen);

			// The reply counts as success only if "success" appears after its first character.
			if (result.IndexOf("success") > 0)
				return true;
			else
			{
				// A failure reply is logged before the throw, so the device's text reaches both
				// the log and the exception.
				Logger.Log("Debug", TraceEventType.Error, 1, "FaceId HwDev_Execute Error : " + Environment.NewLine + result);

				throw new HardwareException(result);
			}
		}
        return false;
    }

    private string GetDeviceInfo()
    {
        string result;
        // Returns the whole reply text; an empty string means the native call failed.
        if (SendCommandAndGetResult("GetDeviceInfo()", out result))
            return result;

        return string.Empty;
    }

    /// <summary>
    /// Asks for all records between two times and splits the reply into chunks, each starting at
    /// one "time=" and ending before the next. Each chunk is handed to FaceIdRecord.TryParse, and
    /// chunks it rejects are silently dropped.
    /// </summary>
    private List<FaceIdRecord> GetRecords(DateTime startDateTime, DateTime  endDateTime)
    {
        List<FaceIdRecord> records = new List<FaceIdRecord>();
        
        // Seconds are the finest unit sent, so any fraction of a second in the DateTime is
        // dropped.
        string startTime = "start_time=\"" + startDateTime.ToString("yyyy-MM-dd HH:mm:ss") + "\" ";
        string endTime = "end_time=\"" + endDateTime.ToString("yyyy-MM-dd HH:mm:ss") + "\"";

        string result;
		if (SendCommandAndGetResult("GetRecord(" + startTime + endTime + ")", out result))
		{
			int index = result.IndexOf(RecordSeparator, 0);

			// The loop runs while a "time=" is found past the first character and some text
			// follows it.
			while (index > 0 && (index + RecordSeparator.Length) < result.Length)
			{
				int nextIndex = result.IndexOf(RecordSeparator, index + RecordSeparator.Length);
				// The last chunk runs up to, but not including, the reply's final character.
				if (nextIndex == -1)
					nextIndex = result.Length - 1;

				string data = result.Substring(index, nextIndex - index);

				FaceIdRecord record;
				if (FaceIdRecord.TryParse(data, out record))
					records.Add(record);

				// After the last chunk, index is result.Length - 1, so index + 5 is not below the
				// length and the loop ends.
				index = nextIndex;
			}
		}

        return records;
    }

    /// <summary>
    /// Decodes the "photo" token of the reply as base64 into a new Bitmap, or returns null when the
    /// native call fails. Bad base64 makes Convert.FromBase64String throw FormatException.
    /// </summary>
    private Bitmap GetSecurityPicture(string pictureName)
    {
        string result;
        if(SendCommandAndGetResult("GetPicture(name=\"" + pictureName + "\")", out result))
        {
            string base64String = FaceIdUtilities.ExtractTokenData(result, "photo");
            byte[] byteArray = Convert.FromBase64String(base64String);
            System.IO.MemoryStream ms = new System.IO.MemoryStream(byteArray);
            // The bitmap reads its stream for as long as it lives, so the stream is left open.
            Bitmap bm = new Bitmap(ms);
            
            return bm;
        }

        return null;
    }

    /// <summary>
    /// Ping device
    /// </summary>
    public override bool TestConnection(bool connectModemConnection, bool disconnectModemConnection)
    {
        // Any exception, whether hardware or other, is logged and reported as false; true needs a
        // non-empty device info reply.
        try
        {
            string deviceInfo = GetDeviceInfo();

            return !string.IsNullOrEmpty(deviceInfo);
        }
        catch (HardwareException e)
        {
            Logger.Log("Debug", TraceEventType.Error, 1, "FaceId TestConnection Hardware Error : " + Environment.NewLine + e.ToString());
        }
        catch (Exception e)
        {
            Logger.Log("Debug", TraceEventType.Error, 1, "FaceId TestConnection Error : " + Environment.NewLine + e.ToString());
        }
        return false;
    }

    /// <summary>
    /// (COMMAND) : GetDeviceInfo()
    /// </summary>
    public override DateTime GetDateTime()
    {
        // The device's clock comes from the "time" token of its info reply.
        return FaceIdUtilities.ConvertToDateTime(FaceIdUtilities.ExtractTokenData(GetDeviceInfo(), "time"));
    }

    /// <summary>
    /// (COMMAND) : SetDeviceInfo (time="2016-06-06 12:10:20")
    /// </summary>
    public override void SetDateTime(DateTime DateTime)
    {
		string result;
		// A failed native call raises HardwareException here, with an empty result appended; a
		// non-success reply has already thrown inside SendCommandAndGetResult.
		if (!SendCommandAndGetResult("SetDeviceInfo(time=\"" + DateTime.ToString("yyyy-MM-dd HH:mm:ss") + "\")", out result))
			throw new HardwareException("Set DataTime Error" + result);
    }

    /// <summary>
    /// Get serial number of device.
    /// </summary>
    public override string GetSerial()
    {
        // The serial is the "dev_id" token of the device info reply.
        return FaceIdUtilities.ExtractTokenData(GetDeviceInfo(), "dev_id");
    }

    /// <summary>
    /// Reloads records from the device when the cached records are used up.
    /// </summary>
    /// <returns>True if there is no records left.</returns>
    public override bool IsEmpty()
    {
        // Refetches only when there is no cache yet or the index has reached the batch size.
        // Example: the first call fetches from MinValue to now (T) and gets 3 records; the index
        // is reset to 0 and the next start becomes T + 1 s. After three NextRecord calls the index
        // is 3, so the window from T + 1 s to the new now is fetched.
        if (_records == null || currentRecordIndex == _records.Count)
        {
            currentRecordIndex = 0;

            DateTime endDateTime = DateTime.Now;

            _records = GetRecords(_lastGetRecordStartTime, endDateTime);

            // The start moves only when records arrived, so an empty batch asks for the same
            // window again, extended to the new now.
            if (_records.Count > 0)
                _lastGetRecordStartTime = endDateTime.AddSeconds(1); // add more 1 sec
        }
        return _records.Count == 0;
    }

    public override void NextRecord()
    {
        // Moves through the cached batch only; the device is contacted when IsEmpty sees the index
        // equal to the count.
        currentRecordIndex++;
    }

    public override Record GetRecord()
    {
		// IsEmpty may fetch a new batch from the device before the current entry is read.
		if (IsEmpty())
			throw new HardwareIsEmptyException();

        return _records[currentRecordIndex];
	}

    public bool DeleteAllRecords()
    {
        string result;
		// The cached records are not cleared here.
		if (SendCommandAndGetResult("DeleteAllRecord()", out result))
			return true;
        return false;
    }

	public List<int> GetUserIds()
	{
		List<int> userIds = new List<int>();

		string result;
		if (SendCommandAndGetResult("GetEmployeeID()", out result))
		{
			// Example: a match of id="100" has length 8, so Substring(4, 3) yields "100" and drops
			// id=" and the closing quote. Digit strings too long for int make int.Parse throw
			// OverflowException.
			string pattern = "id=\"([0-9]+)\"";
			MatchCollection matches = Regex.Matches(result, pattern);
			if (matches != null)
			{
				foreach (Match match in matches)
					userIds.Add(int.Parse(match.Value.Substring(4, match.Value.Length - 5)));
			}
		}

		return userIds;
	}

	public FaceIdUserInfo GetUserInfo(long userId)
	{
		FaceIdUserInfo result = null;

		string strResult;
		// Returns null when the native call fails or the reply does not parse.
		if (SendCommandAndGetResult("GetEmployee(id=\"" + userId + "\")", out strResult))
			FaceIdUserInfo.TryParse(strResult, out result);

		return result;
	}

	public bool SetUserInfo(FaceIdUserInfo userInfo)
	{
		string result;
		// The arguments are the key="value" text built by FaceIdUserInfo.ToString.
		if (SendCommandAndGetResult("SetEmployee(" + userInfo.ToString() + ")", out result))
			return true;
		return false;
	}

	public bool SetUsersName(Dictionary<long, string> users)
	{
		StringBuilder s = new StringBuilder();
		// Example: {100: "Ann"} sends SetNameTable(100="Ann" ), and an empty dictionary sends
		// SetNameTable().
		foreach (KeyValuePair<long, string> pair in users)
			s.Append(pair.Key + "=\"" + pair.Value + "\" ");

		string result;
		if (SendCommandAndGetResult("SetNameTable(" + s + ")", out result))
			return true;

		return false;
	}

	public bool DeleteUser(long userId)
	{
		string result;
		if (SendCommandAndGetResult("DeleteEmployee(id=\"" + userId + "\")", out result))
			return true;

		return false;
	}

	public bool DeleteAllUsers()
	{
		string result;
		if (SendCommandAndGetResult("DeleteAllEmployee()", out result))
			return true;

		return false;
	}

    public List<Bitmap> GetSecurityPictures(DateTime day, FaceIdSecurityPictureType securityPictureType)
	{
		List<Bitmap> securityPictures = new List<Bitmap>();

		string type;

		// Any value other than the three listed asks for the same "face" type as Success.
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

		// Only the date part of day is sent, so the device is asked for every picture of that day.
		string command = "GetPictureName(time=\"" + day.ToString("yyyy-MM-dd") + "\" type=\"" + type + "\")";

		string result;
		if (SendCommandAndGetResult(command, out result))
		{
			// Each name costs one more device command; a null picture is skipped. Each Bitmap is
			// new and keeps its stream, so disposing it is left to the caller.
			List<string> pictureNames = FaceIdUtilities.ExtractAllPictureName(result);
			for (int i = 0; i < pictureNames.Count; i++)
			{
				Bitmap picture = GetSecurityPicture(pictureNames[i]);
				if (picture != null)
					securityPictures.Add(picture);
			}
		}

		return securityPictures;
	}
}
