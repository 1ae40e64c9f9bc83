/*
 * Serves clock records from a text file, one per line. Connect opens the reader, IsEmpty reads a
 * line only when none is pending, GetRecord parses that line, and NextRecord drops it so that the
 * next IsEmpty reads another.
 */
using System;
using System.IO;

namespace TorleTor
{
	public class FileClock : IHardware, IDisposable
	{
		private readonly string _fileName;
		private StreamReader _streamReader;
		private string _currentRecord;

		public FileClock(string fileName)
		{
			_fileName = fileName;
		}

		public void Connect()
		{
			_streamReader = new StreamReader(_fileName);
		}

		public void Disconnect()
		{
			if (_streamReader == null)
				return;
			_streamReader.Close();
			_streamReader.Dispose();
			_streamReader = null;
		}

		public bool Connected
		{
			get { return _streamReader != null; }
		}

		public void Dispose()
		{
			Disconnect();
		}

		public bool IsEmpty()
		{
			// Calling this before Connect or after Disconnect throws.
			if (_streamReader == null)
				throw new HardwareException("not Connected");
			if (_currentRecord != null)
				return false;
			return !ReadNextRecord();
		}

		public void NextRecord()
		{
			// This only clears the pending line, so the actual read is left to the next IsEmpty or
			// GetRecord.
			_currentRecord = null;
		}

		public Record GetRecord()
        {
            return !IsEmpty() ? FileRecord.Parse(_currentRecord) : null;
		}

		private bool ReadNextRecord()
		{
			_currentRecord = _streamReader.ReadLine();
			return _currentRecord != null;
		}
	}
}
