/*
 * Reads attendance log files exported by several device families and turns each usable line into a
 * ClockRecord or FaceIdRecord carrying an ID, a timestamp, an IOType or absence flags and the
 * verification method. GetRecordsFromFile is the entry point: it passes the path to
 * TryParseStringToRecord, which picks a line parser by FileRecordType. For StShine and StVision,
 * the whole file is first decrypted through a native DLL chosen by process bitness. The StFace122
 * and E500/E512 readers share the _isDumpedFromDevice field, which header lines switch between
 * ordinary records and a deleted-log section, so lines must be fed in file order. A rejected line
 * is skipped, but exceptions that escape a parser abort the whole read; the public static
 * TryParseFileRecordStPro overloads parse single StPro lines outside any file and return null on
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using TorleTor.Utilities;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using TorleTor.Enum;

namespace TorleTor
{
	public class StFile
	{
		/// <summary>
		/// Selects how StFace122 and E500/E512 lines are read: true means ordinary tab-separated
		/// records, false means deleted-log lines. It is an instance field that is never reset at
		/// the start of a read, so an instance that last stopped inside a deleted-log section
		/// starts the next file in that mode until a header line sets it back.
		/// </summary>
		private bool _isDumpedFromDevice = true;

		#region P/Invoke

		/// <summary>
		/// Each DLL has a prepare routine that returns a pointer to a decrypted buffer and a
		/// release routine for that pointer; DecryptArray picks the pair by IntPtr.Size.
		/// </summary>
		[DllImport("EncryptorVC_X64.dll", CharSet = CharSet.Auto)]
		public static extern IntPtr PrepareDumpFile_X64(IntPtr byteArray, int size);

		[DllImport("EncryptorVC_X64.dll", CharSet = CharSet.Auto)]
		public static extern int ReleaseMemory_X64(IntPtr ptr);

		[DllImport("EncryptorVC_X86.dll", CharSet = CharSet.Auto)]
		public static extern IntPtr PrepareDumpFile_X32(IntPtr byteArray, int size);

		[DllImport("EncryptorVC_X86.dll", CharSet = CharSet.Auto)]
		public static extern int ReleaseMemory_X32(IntPtr ptr);

		#endregion

		/// <summary>
		/// Returns false only when the file does not exist, leaving records empty; otherwise it
		/// returns true, even if no line could be parsed.
		/// </summary>
		public bool GetRecordsFromFile(string filePath, FileRecordType fileRecordType, out List<ClockRecord> records, DateType dateType = DateType.Christian)
		{
			records = new List<ClockRecord>();

			try
			{
				if (!File.Exists(filePath)) return false;

				// The call's return value is ignored because it is always false; the result comes
				// only through records.
				TryParseStringToRecord(fileRecordType, filePath, out records, dateType);

				return true;
			}
			catch (Exception ex)
			{
				Logger.Log(TraceEventType.Error, ex.Message);
				// Exceptions that escape a line parser end up here, for example from the E500,
				// StFace122 and deleted-log parsers, which do not catch their own. They are logged
				// and rethrown, so one such line ends the whole read and the caller gets no
				// partial list.
				throw;
			}
		}

		/// <summary>
		/// Keeps every parenthesised or surrounding piece that holds an underscore. For
		/// "a(5_x)b(7_y)", the split gives "a", "5_x", "b", "7_y" and "", and only "5_x" and "7_y"
		/// are kept.
		/// </summary>
		private void ExtractDeletedLogData(string rawDataString, out List<string> rawDataStringList)
		{
			rawDataStringList = new List<string>();
			string[] parenthesisSplitted = rawDataString.Split(new[] { '(', ')' });
			foreach (string item in parenthesisSplitted)
			{
				if (item.Contains("_"))
				{
					rawDataStringList.Add(item);
				}
			}
		}

		/// <summary>
		/// The return value is always false; callers get their results only through records. The
		/// reader stays open for the whole parse and is closed after it, also when a line throws.
		/// </summary>
		private bool TryParseStringToRecord(FileRecordType fileRecordType, string filePath, out List<ClockRecord> records, DateType dateType)
		{
			records = new List<ClockRecord>();
			using StreamReader sr = new StreamReader(filePath);

			// A FileRecordType with no case here falls to default and yields an empty list.
			switch (fileRecordType)
			{
				case FileRecordType.Face160:
				case FileRecordType.Face120:
					// The variable declared in this section is in scope for the whole switch
					// block, and the later sections reuse it for their own loops.
					string line;
					while ((line = sr.ReadLine()) != null)
					{
						FaceIdRecord rec;
						if (TryParseFileRecordZk(line, out rec))
							records.Add(rec);
					}
					break;
				case FileRecordType.StShine:
				case FileRecordType.StVision:
					// This branch reads the file a second time as raw bytes and leaves sr unused,
					// because the content must be decrypted before it can be split into lines.
					byte[] encDumpedDataByte = File.ReadAllBytes(filePath);
					string decryptedString = DecryptArray(encDumpedDataByte); // retrieve decrypted string.

					// split string based on lines and throw into a list.
					// split based on new lines characters from window.
					string[] dat = Regex.Split(decryptedString, "\r\n");
					// Each piece goes to the private StPro parser with IsForR2 false; a piece that
					// starts with "R2_" still switches to the R2 layout, and empty pieces are
					// rejected there.
					foreach (string item in dat)
					{
						ClockRecord rec;
						if (TryParseFileRecordStPro(item, out rec, dateType))
							records.Add(rec);
					}
					break;
				case FileRecordType.Face110:
				case FileRecordType.Face710:
					while ((line = sr.ReadLine()) != null)
					{
						ClockRecord record;
						if (TryParseFileRecordHonvon(line, out record, dateType))
							records.Add(record);
					}
					break;
				case FileRecordType.StPro:
				case FileRecordType.StProR2:
					// This is only the starting value; a line with an "R2_" prefix turns R2
					// parsing on for that line even under StPro.
					bool IsForR2 = fileRecordType == FileRecordType.StProR2;

					while ((line = sr.ReadLine()) != null)
					{
						ClockRecord record;
						if (TryParseFileRecordStPro(line, out record, dateType, IsForR2))
							records.Add(record);
					}
					break;
				case FileRecordType.StElite:
					while ((line = sr.ReadLine()) != null)
					{
						FaceIdRecord rec;
						if (TryParseFileRecordStElite(line, out rec))
							records.Add(rec);
					}
					break;
				case FileRecordType.StFace122:
					while ((line = sr.ReadLine()) != null)
					{
						FaceIdRecord rec;
						// Fields are tab-separated, and the first column, compared in lower case,
						// decides whether a line is a header, a section marker or data.
						var splittedLine = Helper.CleansingNumberToLatin(line).Split('\t');

						if (splittedLine?.Length == 0)
						{
							continue;
						}
						else if (splittedLine.Length > 0 && splittedLine[0].ToLower() == "no")
						{
							// A header line whose first column is "no" puts the reader back into
							// ordinary-record mode.
							_isDumpedFromDevice = true;
						}
						else if (splittedLine.Length > 0 && splittedLine[0].ToLower().Contains("start delete record.buffercount"))
						{
							// This marker begins the deleted-log section; every following line
							// goes to the deleted-log parser until the next "no" header.
							_isDumpedFromDevice = false;
						}
						else if (_isDumpedFromDevice == false) //deleted Log
						{
							// Only the first column of a deleted-log line is examined, and one
							// line can yield several records.
							List<FaceIdRecord> recordList = new List<FaceIdRecord>();
							bool recordsParsed = TryParseFileRecordStEClock_E500_DeletedLog(splittedLine, out recordList);

							if (recordsParsed)
							{
								records.AddRange(recordList);
							}
						}
						else if (TryParseFileRecordStFace122(splittedLine, out rec))
						{
							records.Add(rec);
						}
					}
					break;
				case FileRecordType.EClock_E500:
				case FileRecordType.EClock_E512:
					while ((line = sr.ReadLine()) != null)
					{
						FaceIdRecord rec;
						var splittedLine = Helper.CleansingNumberToLatin(line).Split('\t');

						if (splittedLine?.Length == 0)
						{
							continue;
						}
						else if (splittedLine.Length > 0 && (splittedLine[0].ToLower() == "no" || splittedLine[0].ToLower() == "udisklog"))
						{
							// The E500/E512 export accepts either "no" or "udisklog" as the header
							// that starts ordinary records.
							_isDumpedFromDevice = true;
						}
						else if (splittedLine.Length > 0 && splittedLine[0].ToLower().Contains("fill buffer. buffercount"))
						{
							// Here the deleted-log section starts with a line containing "fill
							// buffer. buffercount".
							_isDumpedFromDevice = false;
						}
						else if (_isDumpedFromDevice == false) //deleted Log
						{
							List<FaceIdRecord> recordList = new List<FaceIdRecord>();
							bool recordsParsed = TryParseFileRecordStEClock_E500_DeletedLog(splittedLine, out recordList);

							if (recordsParsed)
							{
								records.AddRange(recordList);
							}
						}
						else if (TryParseFileRecordStEClock_E500(splittedLine, out rec))
						{
							records.Add(rec);
						}
					}
					break;
				default:
					break;
			}
			return false;
		}

		/// <summary>
		/// Handles two tab-separated layouts with the ID in field 2 and the name in field 3. When
		/// field 4 holds one of three verification codes, the line is an older layout with the
		/// timestamp in field 5. Otherwise, field 4 is an in/out code, field 5 a verify code and
		/// field 6 the timestamp.
		/// </summary>
		private bool TryParseFileRecordStEClock_E500(string[] recordElement, out FaceIdRecord record)
		{
			record = new FaceIdRecord();
			// Lines with fewer than six fields are rejected before any index is read.
			if (recordElement.Length < 6)
				return false;

			long ID;
			if (long.TryParse(recordElement[2], out ID))
				record.ID = ID;
			else
				return false;

			record.UserName = recordElement[3];
			var newModel = true;

			// In the older layout, a recognised code sets Camera and the check method; the
			// password code clears Camera again, so only face and palm count as camera records.
			if (new[] { "1073741824", "1879048192", "536870912" }.Contains(recordElement[4])) // If intiger  else it's a structure
			{
				record.IOType = IOType.None;
				record.Card = false;
				record.FingerPrint = false;
				record.Camera = true;

				var verifyMethod = long.Parse(recordElement[4].Trim().ToLower());
				if (verifyMethod == 1073741824)
					record.FaceIdCheckmethodType = FaceIdCheckmethodType.Face;
				else if (verifyMethod == 1879048192)
					record.FaceIdCheckmethodType = FaceIdCheckmethodType.Palm;
				else if (verifyMethod == 536870912)
				{
					record.FaceIdCheckmethodType = FaceIdCheckmethodType.Password;
					record.Camera = false;
				}

				newModel = false;
			}
			else
			{
				// int.Parse is not guarded here, so a non-numeric code throws out of this method
				// and aborts the file read.
				var inOutMode = int.Parse(recordElement[4].Trim().ToLower());
				SetIoType(inOutMode, ref record);

				var verifyMode = int.Parse(recordElement[5].Trim().ToLower());
				SetVerifyMode(verifyMode, ref record);
			}

			var isDateInvalid = false;
			var isSolarCalendar = CultureInfo.CurrentCulture.Calendar.AlgorithmType == CalendarAlgorithmType.SolarCalendar;
			// The timestamp column is 6 in the newer layout and 5 in the older one.
			var recordDateTime = recordElement[(newModel ? 6 : 5)].Split(' ');

			// Rebuilds the timestamp from only its first and last space-separated tokens, so
			// repeated spaces or a middle token are dropped. For example, "d  t" splits into "d",
			// "" and "t" and becomes "d t".
			recordElement[(newModel ? 6 : 5)] = recordDateTime[0].Trim() + " " + recordDateTime[recordDateTime.Length - 1].Trim();

			var year = 0;
			// If the first four characters are not a number, the last four are read, where a
			// day-first date keeps its year. If neither is a number, year stays 0, which is below
			// 2000 and so still selects fa-IR when the calendar is solar.
			int.TryParse(recordDateTime[0].Trim().Substring(0,4), out year);
			if (year == 0) int.TryParse(recordDateTime[0].Trim().Substring(recordDateTime[0].Trim().Length - 4), out year);

			// A solar current calendar with a year below 2000 is treated as a Persian date and
			// parsed with the fa-IR culture; any other case uses en-US.
			var cultureInfo = (isSolarCalendar && year < 2000) ? new CultureInfo("fa-IR") : new CultureInfo("en-US");

			// The formats are tried in a fixed order: day-first with slashes, year-first with
			// slashes, year-first with dashes, then day-first with dashes. A string that fits an
			// earlier pattern never reaches a later one.
			try
			{
				record.DateTime = DateTime.ParseExact(recordElement[(newModel ? 6 : 5)], "dd/MM/yyyy HH:mm:ss", cultureInfo);
			}
			catch (FormatException)
			{
				isDateInvalid = true;
			}
			if (isDateInvalid)
			{
				try
				{
					record.DateTime = DateTime.ParseExact(recordElement[(newModel ? 6 : 5)], "yyyy/MM/dd HH:mm:ss", cultureInfo);
					isDateInvalid = false;
				}
				catch (FormatException)
				{
					isDateInvalid = true;
				}
			}
			if (isDateInvalid)
			{
				try
				{
					record.DateTime = DateTime.ParseExact(recordElement[(newModel ? 6 : 5)], "yyyy-MM-dd HH:mm:ss", cultureInfo);
					isDateInvalid = false;
				}
				catch (FormatException)
				{
					isDateInvalid = true;
				}
			}
			if (isDateInvalid)
			{
				try
				{
					record.DateTime = DateTime.ParseExact(recordElement[(newModel ? 6 : 5)], "dd-MM-yyyy HH:mm:ss", cultureInfo);
				}
				catch (FormatException)
				{
					// The last fallback parses with the current culture; if that fails too, the
					// FormatException leaves this method uncaught.
					record.DateTime = Convert.ToDateTime(recordElement[(newModel ? 6 : 5)]);
				}
			}
			record.UpdateRecTypesAndRawData(true);
			return true;
		}

		/// <summary>
		/// Builds a tab-separated line in the newer E500 layout: row, event 1, ID, empty name,
		/// in/out code, verify code and a timestamp in the second format that the E500 parser
		/// tries. Any failure is logged and the method returns false with an empty string.
		/// </summary>
		private bool PrepareRecordToSaveIntoFile(ClockRecord crec, int rowIndex, out string record)
		{
			record = string.Empty;
			int eventID = 1;
			try
			{
				// An IOType of None is written as Enter. Camera records are written as verify code
				// 8 and all others as 1, the codes SetVerifyMode reads as Face and FingerPrint.
				record = $"{rowIndex}\t{eventID}\t{crec.ID}\t" +
							$"{string.Empty}\t{(int)((crec.IOType == IOType.None) ? IOType.Enter : crec.IOType)}\t{(crec.Camera ? 8 : 1)}\t" +
							$"{crec.DateTime.ToString("yyyy/MM/dd HH:mm:ss")}";
			}
			catch (Exception ex)
			{
				Logger.Log(TraceEventType.Error, "Error in \"" + System.Reflection.MethodBase.GetCurrentMethod().Name + "\". Error message : " + ex.Message);
				return false;
			}
			return true;
		}


		/// <summary>
		/// Returns false when the first column holds no underscored piece; otherwise it returns one
		/// record per piece, each with Camera set and IOType None.
		/// </summary>
		private bool TryParseFileRecordStEClock_E500_DeletedLog(string[] recordElement, out List<FaceIdRecord> recordList)
		{
			var rawDataStringList = new List<string>();
			recordList = new List<FaceIdRecord>();

			ExtractDeletedLogData(recordElement[0], out rawDataStringList);
			if (rawDataStringList == null || rawDataStringList.Count == 0)
				return false;

			foreach (var item in rawDataStringList)
			{
				var underlineSplitted = item.Split('_');
				// Each piece is read as "ID_timestamp", with the timestamp parsed in the invariant
				// culture. A malformed piece throws, and nothing here catches it.
				FaceIdRecord faceRecord = new FaceIdRecord()
				{
					ID = Convert.ToInt64(underlineSplitted[0].Trim()),
					DateTime = Convert.ToDateTime(underlineSplitted[1].Trim(), CultureInfo.InvariantCulture),
					IOType = IOType.None
				};
				faceRecord.Camera = true;
				faceRecord.IOType = IOType.None;

				faceRecord.UpdateRecTypesAndRawData(false);
				recordList.Add(faceRecord);
			}

			return true;
		}

		/// <summary>
		/// Resets AbsenceType to 1 and both absence flags, then maps codes 1 to 5. Any other code
		/// leaves IOType as the record already had it.
		/// </summary>
		internal void SetIoType(int ioType, ref FaceIdRecord record)
		{
			record.AbsenceType = 1;
			record.IsLeaveOfAbsence = false;
			record.IsMission = false;

			switch (ioType.ToString())
			{
				case "1":
					record.IOType = IOType.None;
					break;
				case "2":
					record.IOType = IOType.Enter;
					break;
				case "3":
					record.IOType = IOType.Exit;
					break;
				case "4":
					record.IOType = IOType.Vacation;
					record.IsLeaveOfAbsence = true;
					record.IsMission = false;
					break;
				case "5":
					record.IsLeaveOfAbsence = false;
					record.IsMission = true;
					record.IOType = IOType.Mission;
					break;
			}
		}

		/// <summary>
		/// Codes 1 and 7 mean fingerprint, 3 and 5 mean card, 4 and 6 mean both, and 8 means face.
		/// Other codes leave the record's method fields untouched.
		/// </summary>
		internal void SetVerifyMode(int verifyMode, ref FaceIdRecord record)
		{
			switch (verifyMode)
			{
				case 1:
				case 7:
					record.FingerPrint = true;
					record.FaceIdCheckmethodType = FaceIdCheckmethodType.FingerPrint;
					break;
				case 3:
				case 5:
					record.Card = true;
					record.FaceIdCheckmethodType = FaceIdCheckmethodType.Card;
					break;
				case 4:
				case 6:
					record.Card = true;
					record.FingerPrint = true;
					record.FaceIdCheckmethodType = FaceIdCheckmethodType.FingerPrintAndCard;
					break;
				case 8:
					record.FaceIdCheckmethodType = FaceIdCheckmethodType.Face;
					record.Camera = true;
					break;
			}
		}

		/// <summary>
		/// Needs at least ten tab-separated fields: the ID in field 2, the name in 3, the verify
		/// text in 5, the in/out text in 6 and the timestamp in 9.
		/// </summary>
		private bool TryParseFileRecordStFace122(string[] recordElement, out FaceIdRecord record)
		{
			record = new FaceIdRecord();
			if (recordElement.Length < 10)
				return false;

			long ID;
			if (long.TryParse(recordElement[2], out ID))
				record.ID = ID;
			else
				return false;

			record.UserName = recordElement[3];

			// Each keyword is tested independently in Persian or English, so one field can set
			// several flags; only the face match sets FaceIdCheckmethodType.
			var verifyMode = recordElement[5].Trim().ToLower();
			if (verifyMode.Contains("چهره") || verifyMode.Contains("face"))
				record.FaceIdCheckmethodType = FaceIdCheckmethodType.Face;

			if (verifyMode.Contains("انگشت") || verifyMode.Contains("fp"))
				record.FingerPrint = true;

			if (verifyMode.Contains("کارت") || verifyMode.Contains("cd"))
				record.Card = true;

			// Accepts either the English or the Persian label for each mode; an unknown label
			// gives IOType None.
			var inOutMode = recordElement[6].Trim().ToLower();
			switch (inOutMode)
			{
				case "dutyon":
				case "ماموریت":
					record.IOType = IOType.Mission;
					record.IsMission = true;
					break;
				case "overon":
				case "مرخصی":
					record.IOType = IOType.Vacation;
					record.IsLeaveOfAbsence = true;
					break;
				case "goout":
				case "خروج":
					record.IOType = IOType.Exit;
					break;
				case "goin":
				case "ورود":
					record.IOType = IOType.Enter;
					break;
				default:
					record.IOType = IOType.None;
					break;
			}

			try
			{
				// The fallback parse uses the current culture and is not caught, so an unreadable
				// timestamp throws out of this method.
				record.DateTime = DateTime.ParseExact(recordElement[9], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
			}
			catch (FormatException)
			{
				record.DateTime = Convert.ToDateTime(recordElement[9]);
			}
			record.UpdateRecTypesAndRawData(false);
			return true;
		}

		/// <summary>
		/// Counts characters equal to the first character of targetString, so only single-character
		/// separators give a meaningful count.
		/// </summary>
		private int CountOccurrences(string mainString, string targetString)
		{
			return mainString.Count(sub => sub == targetString[0]);
		}

		/// <summary>
		/// Try the parse ZK records as follow :
		///     FaceData.dat -> 11111   2008-03-02 05:05:23     255     9
		///     FaceIdData.dat -> "11111","2008-03-02 08:55:53","255"   "9"
		/// </summary>
		/// <param name="input"></param>
		/// <param name="record"></param>
		/// <returns></returns>
		private bool TryParseFileRecordZk(string input, out FaceIdRecord record)
		{
			record = new FaceIdRecord();
			try
			{
				if (string.IsNullOrEmpty(input)) return false;

				string splitter = "\t";
				int matches = CountOccurrences(input, splitter);

				// More than four tabs selects the tab layout and more than four commas the quoted
				// comma layout; a line with neither is no record.
				if (matches > 4) //format: FaceData.dat
				{
					// In the tab layout, field 0 is the ID and field 1 is a timestamp read with
					// the current culture; field 3 set to "2" marks leave of absence and "3" marks
					// mission.
					string[] data = Regex.Split(input, splitter);
					record = new FaceIdRecord()
					{
						ID = Convert.ToInt64(data[0].Trim()),
						DateTime = Convert.ToDateTime(data[1].Trim()),
						AbsenceType = 0,
						IsLeaveOfAbsence = false,
						IsMission = false,
						IOType = IOType.None
					};
					if (data[3].Equals("2"))
						record.IsLeaveOfAbsence = true;
					else if (data[3].Equals("3"))
						record.IsMission = true;
				}
				else
				{
					splitter = ",";
					matches = CountOccurrences(input, splitter); //format: FaceIdData.dat
					if (matches > 4)
					{
						// In the comma layout, quotes are removed first. Year, month and day are
						// then cut by position from field 2, and hour, minute and second from
						// field 1.
						string[] data = Regex.Split(input.Replace("\"", ""), splitter);

						string syear = data[2].Trim().Substring(0, 4);//2008
						string smonth = data[2].Trim().Substring(5, 2);//03
						string sday = data[2].Trim().Substring(8, 2);//02

						string hour = data[1].Trim().Substring(0, 2);//08
						string minute = data[1].Trim().Substring(3, 2);//55
						string second = data[1].Trim().Substring(6, 2);//53

						// The cut numbers are passed to PersianCalendar, so they are taken as a
						// Persian date and converted to a DateTime.
						DateTime Received = new PersianCalendar().ToDateTime(Convert.ToInt32(syear), Convert.ToInt32(smonth), Convert.ToInt32(sday), Convert.ToInt32(hour),
							Convert.ToInt32(minute), Convert.ToInt32(second), 0);

						record = new FaceIdRecord()
						{
							ID = Convert.ToInt64(data[0].Trim()),
							DateTime = Received,
							AbsenceType = 0,
							IsLeaveOfAbsence = false,
							IsMission = false,
							IOType = IOType.None
						};
						if (data[3].Equals("2"))
							record.IsLeaveOfAbsence = true;
						else if (data[3].Equals("3"))
							record.IsMission = true;
					}
					else
						return false;
				}
				record.UpdateRecTypesAndRawData(false);
				return true;
			}
			catch (Exception ex)
			{
				Logger.Log(TraceEventType.Error, ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Copies the bytes into unmanaged memory, has the native routine decrypt them and reads
		/// back exactly as many bytes as went in, decoded as ASCII. An empty input, or a zero
		/// pointer from the routine, gives an empty string.
		/// </summary>
		private string DecryptArray(byte[] encDumpedDataByte)
		{
			if (encDumpedDataByte.Length == 0) return string.Empty;
			// Marshal.SizeOf of a byte is 1, so this equals the array length.
			int Size = Marshal.SizeOf(encDumpedDataByte[0]) * encDumpedDataByte.Length;
			IntPtr pointer_to_byteArray = Marshal.AllocHGlobal(Size);

			IntPtr pointerToArray = IntPtr.Zero;
			string dataStr = string.Empty;

			bool is64bit = (IntPtr.Size == 8);

			try
			{
				Marshal.Copy(encDumpedDataByte, 0, pointer_to_byteArray, encDumpedDataByte.Length);
				try
				{
					pointerToArray = (is64bit) ? PrepareDumpFile_X64(pointer_to_byteArray, encDumpedDataByte.Length) : PrepareDumpFile_X32(pointer_to_byteArray, encDumpedDataByte.Length);
				}
				catch (Exception)
				{
					// If the call throws in a 32-bit process, the 64-bit routine is tried as well.
					if (!is64bit)
						pointerToArray = PrepareDumpFile_X64(pointer_to_byteArray, encDumpedDataByte.Length);
				}
				if (pointerToArray != IntPtr.Zero)
				{
					byte[] decDumpedDataByte = new byte[encDumpedDataByte.Length];
					Marshal.Copy(pointerToArray, decDumpedDataByte, 0, encDumpedDataByte.Length);
					dataStr = Encoding.ASCII.GetString(decDumpedDataByte);
				}
			}
			finally
			{
				// Both native and managed buffers are released in finally, so they are freed even
				// when the copy or decoding throws; a failure from the release call is ignored.
				try
				{
					if (is64bit)
						ReleaseMemory_X64(pointerToArray);
					else
						ReleaseMemory_X32(pointerToArray);
				}
				catch (Exception)
				{
				}
				Marshal.FreeHGlobal(pointer_to_byteArray);
				pointer_to_byteArray = IntPtr.Zero;
				pointerToArray = IntPtr.Zero;
			}
			return dataStr;
		}

		/// <summary>
		/// Expects a line of quoted values: the text in the first quotes is the timestamp and the
		/// text in the second is the ID. Only ID and DateTime are set; any failure is logged and
		/// returns false.
		/// </summary>
		private bool TryParseFileRecordHonvon(string input, out ClockRecord record, DateType dateType)
		{
			record = new FaceIdRecord();
			try
			{
				if (string.IsNullOrEmpty(input)) return false;

				// Splitting on the quote character puts the first quoted value at index 1 and the
				// second at index 3.
				string[] data = input.Split(new[] { '"', '"' });

				var tuser = data[1].Replace("/", "-").Replace(@"""", "").Trim().Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

				DateTime convertedTime;
				if (dateType == DateType.Solar)
				{
					PersianCalendar TC = new PersianCalendar();
					// A year above 1390 is used as is; otherwise its last two digits get the
					// prefix 14. For example, 1302 becomes 1402, while 1399 stays 1399. The time
					// must have hours, minutes and seconds.
					convertedTime = TC.ToDateTime(int.Parse(tuser[0].Split(new char[] { '-' })[0]) > 1390 ? int.Parse(tuser[0].Split(new char[] { '-' })[0]) : int.Parse("14" + tuser[0].Split(new char[] { '-' })[0].Substring(2, 2)),
						int.Parse(tuser[0].Split(new char[] { '-' })[1]),
						int.Parse(tuser[0].Split(new char[] { '-' })[2]),
						int.Parse(tuser[1].Split(new char[] { ':' })[0]),
						int.Parse(tuser[1].Split(new char[] { ':' })[1]),
						int.Parse(tuser[1].Split(new char[] { ':' })[2]), 0);
				}
				else
					convertedTime = Convert.ToDateTime(data[1].Replace('"', ' ').Trim());

				// A Christian date is read with the current culture.
				record = new FaceIdRecord()
				{
					ID = Convert.ToInt64(data[3].Replace('"', ' ').Trim()),
					DateTime = convertedTime
				};
				(record as FaceIdRecord).UpdateRecTypesAndRawData(false);
				return true;
			}
			catch (Exception ex)
			{
				Logger.Log(TraceEventType.Error, ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Non-R2 lines keep the ID in the first "X" field after six characters, with time, date
		/// and type codes in the second field. R2 lines keep everything in the first field: a
		/// 10-digit ID, then year, month, day, hour, minute and the two type codes at positions 10
		/// to 23.
		/// </summary>
		private bool TryParseFileRecordStPro(string input, out ClockRecord record, DateType dateType, bool IsForR2 = false)
		{
			record = new ClockRecord();
			try
			{
				if (string.IsNullOrEmpty(input)) return false;
				// The "ST-Shine;" header line of a decrypted dump is skipped.
				if (input.Contains("ST-Shine;"))
					return false; //it's header
				// A line shorter than three characters throws here; the outer catch logs it and
				// returns false.
				if (input.Substring(0, 3).ToUpper().Equals("R2_"))
				{
					input = input.Substring(3);
					IsForR2 = true;
				}

				// index selects which "X" field holds the date and type digits: 0 for R2 and 1
				// otherwise.
				int index = (IsForR2) ? 0 : 1;

				string[] data = Regex.Split(input, "X");
				if (IsForR2)
					record.ID = Convert.ToInt64(data[0].Substring(0, 10));
				else
					record.ID = Convert.ToInt64(data[0].Substring(6, data[0].Length - 6));

				string year;
				// Christian years are two digits prefixed with 20.
				if (dateType == DateType.Christian)
				{
					if (IsForR2)
						year = "20" + data[index].Substring(10, 2);
					else
						year = "20" + data[index].Substring(9, 2);
				}
				else
				{
					int checkY;
					if (IsForR2)
					{
						checkY = int.Parse(data[index].Substring(10, 2));
						// An R2 year above 80 is read as 13xx and any other as 14xx; for example,
						// 99 gives 1399 and 02 gives 1402.
						year = ((checkY) > 80 ? "13" : "14") + data[index].Substring(IsForR2 ? 10 : 9, 2);
					}
					else
					{
						checkY = int.Parse(data[index].Substring(9, 2));
						// If converted to persian date then it became fixed and then we let it be as it is.
						if (checkY == 14 || checkY == 13)
							checkY = int.Parse(data[1].Substring(11, 2));
						year = ((checkY) > 80 ? "13" : "14") + checkY.ToString("00");
					}
				}

				record.DateTime = SetRecordDateTime(IsForR2, index, data, year, dateType);

				try
				{
					record.IsLeaveOfAbsence = false;
					record.IsMission = false;
					// If the type digits are missing, both codes default to "00" and the record is
					// still returned.
					try
					{
						record.RecType1 = data[index].Substring(IsForR2 ? 20 : 14, 2);
						record.RecType2 = data[index].Substring(IsForR2 ? 22 : 16, 2);
					}
					catch (Exception)
					{
						record.RecType1 = "00";
						record.RecType2 = "00";
					}

					// Non-R2 AbsenceType is the first digit of RecType1; R2 starts at 2 and is
					// adjusted below.
					if (record.RecType1.Trim().Length == 2)
					{
						if (IsForR2)
							record.AbsenceType = 2;//just put mission and vacation and let it be
						else
							record.AbsenceType = Convert.ToByte(record.RecType1.Trim().Substring(0, 1));

						// The type digit is written in binary, padded to three bits, so a value below
						// 4 is a card record.
						int types = int.Parse(IsForR2 ? record.RecType1.Trim() : record.RecType1.Trim().Substring(1, 1));
						// Non-R2 uses the second digit of RecType1 and R2 uses both digits. For
						// example, 5 gives "101", and 12 gives "1100".
						var bits = Convert.ToString(types, 2).PadLeft(3, '0').ToCharArray();

						if (bits.Length >= 3) //we should check that the array have at least 3 bits 
						{
							// Non-R2 reads fingerprint from the first bit, with card as its
							// opposite, so Camera stays false. R2 counts from the end: third-last
							// is fingerprint, last is leave and second-last is mission. For "101",
							// non-R2 gets fingerprint and leave.
							record.FingerPrint = bits[(IsForR2) ? bits.Length - 3 : 0] == '1';
							record.Card = (IsForR2) ? !record.FingerPrint : bits[0] == '0';
							record.Camera = !record.Card && !record.FingerPrint;

							record.IsLeaveOfAbsence = bits[(IsForR2) ? bits.Length - 1 : 2] == '1';
							record.IsMission = bits[(IsForR2) ? bits.Length - 2 : 1] == '1';
						}
					}

					record.IOType = IOType.None;
					// RecType2 "02" means Exit and "03" means Enter; R2 lines also treat "01" as
					// Enter. Any other code leaves IOType None.
					if (record.RecType2 == "02" || (IsForR2 && record.RecType2 == "02"))
						record.IOType = IOType.Exit;
					else if (record.RecType2 == "03" || (IsForR2 && record.RecType2 == "01"))
						record.IOType = IOType.Enter;

					// With a two-character RecType1, the R2 value of 2 set above is decremented to
					// 1 here.
					if (IsForR2)
					{
						if ((record.IsMission || record.IsLeaveOfAbsence) && record.AbsenceType == 0)
							record.AbsenceType = 7;
						else
							record.AbsenceType--;
					}
				}
				catch { }

				// The "R2_" prefix removed earlier is restored, so the stored raw line keeps its
				// layout marker.
				record.RawData = (IsForR2 ? "R2_" : "") + input;
				return true;
			}
			catch (Exception ex)
			{
				Logger.Log(TraceEventType.Error, ex.Message);
				return false;
			}
		}

		/// <summary>
		/// A day of 0 is read as the last day of the month before; in month 1 that is month 12 of
		/// the previous year. Unless dateType is Christian, the fields are Persian.
		/// </summary>
		private DateTime SetRecordDateTime(bool IsForR2, int index, string[] fields, string year, DateType dateType)
		{
			// Month, day, hour and minute come from fixed offsets in the date field (12, 14, 16
			// and 18 for R2; 4, 6, 0 and 2 otherwise). Seconds are always 0.
			var iYear = Convert.ToInt32(year);
			var iMonth = Convert.ToInt32(fields[index].Substring(IsForR2 ? 12 : 4, 2));
			var iDay = Convert.ToInt32(fields[index].Substring(IsForR2 ? 14 : 6, 2));
			// For example, day 0 of month 1 in year 1402 becomes the last day of month 12 of 1401,
			// with the day count taken from PersianCalendar.
			if (iDay == 0)
			{
				if (iMonth == 1)
				{
					iYear -= 1;
					iMonth = 12;
				}
				else
					iMonth -= 1;
				iDay = dateType != DateType.Christian ? new PersianCalendar().GetDaysInMonth(iYear, iMonth) : DateTime.DaysInMonth(iYear, iMonth);
			}

			var iHour = Convert.ToInt32(fields[index].Substring(IsForR2 ? 16 : 0, 2));
			var iMinute = Convert.ToInt32(fields[index].Substring(IsForR2 ? 18 : 2, 2));

			if (dateType != DateType.Christian)
				return new PersianCalendar().ToDateTime(iYear, iMonth, iDay, iHour, iMinute, 0, 0);
			return new DateTime(iYear, iMonth, iDay, iHour, iMinute, 0);
		}

		/// <summary>
		/// Reads a fixed-width hex line: a 10-digit ID, 8 digits of date, 6 digits of time, a
		/// 2-digit type code and a 2-digit verification code. The date is always Gregorian,
		/// whatever the caller's DateType, and any failure is logged and returns false.
		/// </summary>
		private bool TryParseFileRecordStElite(string input, out FaceIdRecord record)
		{
			record = new FaceIdRecord();
			try
			{
				record.ID = Int64.Parse(input.Substring(0, 10), NumberStyles.HexNumber);
				// The hex value's decimal digits, left-padded to eight, are read as yyyyMMdd.
				var date = Int32.Parse(input.Substring(10, 8), NumberStyles.HexNumber).ToString().PadLeft(8, '0');
				var iYear = Int32.Parse(date.Substring(0, 4));
				var iMonth = Int32.Parse(date.Substring(4, 2));
				var iDay = Int32.Parse(date.Substring(6, 2));
				// For example, "01E240" is 123456 in decimal, which reads as 12:34:56.
				var time = Int32.Parse(input.Substring(18, 6), NumberStyles.HexNumber).ToString().PadLeft(6, '0');
				var iHour = Int32.Parse(time.Substring(0, 2));
				var iMin = Int32.Parse(time.Substring(2, 2));
				var iSec = Int32.Parse(time.Substring(4, 2));
				record.DateTime = new DateTime(iYear, iMonth, iDay, iHour, iMin, iSec);
				var type = input.Substring(24, 2);
				record.IsMission = false;
				record.IsLeaveOfAbsence = false;
				// An unlisted type code leaves IOType at the record's default.
				switch (type.ToUpper())
				{
					//00 = none, 80 = enter, C0 = exit, 10 = mission, 08 = vacation
					case "00":
						record.IOType = IOType.None;
						break;
					case "80":
						record.IOType = IOType.Enter;
						break;
					case "C0":
						record.IOType = IOType.Exit;
						break;
					case "10":
						record.IOType = IOType.Mission;
						record.IsMission = true;
						break;
					case "08":
						record.IOType = IOType.Vacation;
						record.IsLeaveOfAbsence = true;
						break;
				}

				var VerificationMode = input.Substring(26, 2);
				record.FingerPrint = false;
				record.Camera = false;
				record.Card = false;

				// Codes other than 05, 06 and 07 leave all three method flags false and the check
				// method unset.
				switch (VerificationMode.ToUpper())
				{
					case "05":
						record.FingerPrint = true;
						record.FaceIdCheckmethodType = FaceIdCheckmethodType.FingerPrint;
						break;
					case "06":
						record.Card = true;
						record.FaceIdCheckmethodType = FaceIdCheckmethodType.Card;
						break;
					case "07":
						record.FaceIdCheckmethodType = FaceIdCheckmethodType.Face;
						break;
				}
				record.RawData = input;
				return true;
			}
			catch (Exception ex)
			{
				Logger.Log(TraceEventType.Error, ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Uses the same two StPro layouts as the private parser but returns the record, or null on
		/// failure, and does not skip the ST-Shine header. A day of 0 is not rolled back, so it
		/// throws and returns null.
		/// </summary>
		public static ClockRecord TryParseFileRecordStPro(string input, DateType dateType, bool IsForR2 = false)
		{
			ClockRecord record = new ClockRecord();
			try
			{
				if (string.IsNullOrEmpty(input)) return null;
				if (input.Substring(0, 3).ToUpper().Equals("R2_"))
				{
					input = input.Substring(3);
					IsForR2 = true;
				}
				int index = (IsForR2) ? 0 : 1;

				string[] data = Regex.Split(input, "X");
				if (IsForR2)
					record.ID = Convert.ToInt64(data[0].Substring(0, 10));
				else
					record.ID = Convert.ToInt64(data[0].Substring(6, data[0].Length - 6));

				string year;
				if (dateType == DateType.Christian)
				{
					if (IsForR2)
						year = "20" + data[index].Substring(10, 2);
					else
						year = "20" + data[index].Substring(9, 2);
					record.DateTime = new DateTime(Convert.ToInt32(year), // year
													Convert.ToInt32(data[index].Substring(IsForR2 ? 12 : 4, 2)),//month
													Convert.ToInt32(data[index].Substring(IsForR2 ? 14 : 6, 2)),//day
													Convert.ToInt32(data[index].Substring(IsForR2 ? 16 : 0, 2)),//hour
													Convert.ToInt32(data[index].Substring(IsForR2 ? 18 : 2, 2)), 0);
				}
				else
				{
					int checkY;
					if (IsForR2)
					{
						checkY = int.Parse(data[index].Substring(10, 2));
						year = ((checkY) > 80 ? "13" : "14") + data[index].Substring(IsForR2 ? 10 : 9, 2);
					}
					else
					{
						checkY = int.Parse(data[index].Substring(9, 2));
						// If converted to persian date then it became fixed and then we let it be as it is.
						if (checkY == 14 || checkY == 13)
							checkY = int.Parse(data[1].Substring(11, 2));
						year = ((checkY) > 80 ? "13" : "14") + checkY.ToString("00");
					}
					PersianCalendar TC = new PersianCalendar();
					record.DateTime = TC.ToDateTime(Convert.ToInt32(year), //year
													Convert.ToInt32(data[index].Substring(IsForR2 ? 12 : 4, 2)),//month
													Convert.ToInt32(data[index].Substring(IsForR2 ? 14 : 6, 2)),//day
													Convert.ToInt32(data[index].Substring(IsForR2 ? 16 : 0, 2)),//hour
													Convert.ToInt32(data[index].Substring(IsForR2 ? 18 : 2, 2)), 0, 0);
				}

				try
				{
					record.IsLeaveOfAbsence = false;
					record.IsMission = false;
					record.RecType1 = data[index].Substring(IsForR2 ? 20 : 14, 2);
					record.RecType2 = data[index].Substring(IsForR2 ? 22 : 16, 2);
					if (record.RecType1.Trim().Length == 2)
					{
						if (IsForR2)
							record.AbsenceType = 2;//just put mission and vacation and let it be
						else
							record.AbsenceType = Convert.ToByte(record.RecType1.Trim().Substring(0, 1));

						int types = int.Parse(IsForR2 ? record.RecType1.Trim() : record.RecType1.Trim().Substring(1, 1));
						// The binary string is not padded here, so a non-R2 type digit below 4
						// gives fewer than three bits, and the method and absence flags are left
						// unset.
						var bits = Convert.ToString(types, 2).ToCharArray();

						if (bits.Length >= 3) //we should check that the array have at least 3 bits 
						{
							record.FingerPrint = bits[(IsForR2) ? bits.Length - 3 : 0] == '1';
							record.Card = (IsForR2) ? !record.FingerPrint : bits[0] == '0';
							record.Camera = !record.Card && !record.FingerPrint;

							record.IsLeaveOfAbsence = bits[(IsForR2) ? bits.Length - 1 : 2] == '1';
							record.IsMission = bits[(IsForR2) ? bits.Length - 2 : 1] == '1';
						}
					}

					record.IOType = IOType.None;
					if (record.RecType2 == "02" || (IsForR2 && record.RecType2 == "02"))
						record.IOType = IOType.Exit;
					else if (record.RecType2 == "03" || (IsForR2 && record.RecType2 == "01"))
						record.IOType = IOType.Enter;

					if (IsForR2)
					{
						if ((record.IsMission || record.IsLeaveOfAbsence) && record.AbsenceType == 0)
							record.AbsenceType = 7;
						else
							record.AbsenceType--;
					}
				}
				catch { }
				// A failure inside the type block is swallowed, so the record is still returned
				// with only its ID and date set.
				record.RawData = (IsForR2 ? "R2_" : "") + input;
				return record;
			}
			catch (Exception ex)
			{
				Logger.Log(TraceEventType.Error, ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Reads an older layout where everything after the "X" is in the second field: hour,
		/// minute, month and day at 0 to 7, a flag letter at 8, then the year and type codes. A
		/// call with only input and dateType binds to this overload, since C# prefers a candidate
		/// that needs no default for an optional parameter.
		/// </summary>
		public static ClockRecord TryParseFileRecordStPro(string input, DateType dateType)
		{
			ClockRecord record = new ClockRecord();
			try
			{
				if (string.IsNullOrEmpty(input)) return null;
				// Lines longer than 50 characters have the two characters at position 26 removed
				// before splitting.
				if (input.Length > 50)
					input = input.Remove(26, 2);
				string[] data = Regex.Split(input, "X");
				record.ID = Convert.ToInt64(data[0].Substring(6, data[0].Length - 6));
				string year;
				if (dateType == DateType.Christian)
				{
					year = "20" + data[1].Substring(9, 2);
					record.DateTime = new DateTime(Convert.ToInt32(year), // year
												Convert.ToInt32(data[1].Substring(4, 2)),//month
												Convert.ToInt32(data[1].Substring(6, 2)),//day
												Convert.ToInt32(data[1].Substring(0, 2)),//hour
												Convert.ToInt32(data[1].Substring(2, 2)), 0);
				}
				else
				{
					int checkY = int.Parse(data[1].Substring(9, 2));
					// If converted to persian date then it became fixed and then we let it be as it is.
					if (checkY == 14 || checkY == 13)
						checkY = int.Parse(data[1].Substring(11, 2));
					year = ((checkY) > 80 ? "13" : "14") + checkY.ToString("00");
					PersianCalendar TC = new PersianCalendar();
					record.DateTime = TC.ToDateTime(Convert.ToInt32(year), //year
												Convert.ToInt32(data[1].Substring(4, 2)),//month
												Convert.ToInt32(data[1].Substring(6, 2)),//day
												Convert.ToInt32(data[1].Substring(0, 2)),//hour
												Convert.ToInt32(data[1].Substring(2, 2)), 0, 0);
				}
				try
				{
					record.IsLeaveOfAbsence = false;
					// The letter at position 8 marks leave of absence with "E" and mission with
					// "F".
					if (data[1].Substring(8, 1) == "E")
						record.IsLeaveOfAbsence = true;
					else if (data[1].Substring(8, 1) == "F")
						record.IsMission = true;
					// RecType1 and RecType2 are the two digit pairs at 11 and 13; a line too short
					// for them still returns a record with the date set.
					record.RecType1 = data[1].Substring(11, 2);
					record.RecType2 = data[1].Substring(13, 2);
				}
				catch { }
				record.RawData = input;
				return record;
			}
			catch (Exception ex)
			{
				Logger.Log(TraceEventType.Error, ex.Message);
				return null;
			}
		}
	}
}
