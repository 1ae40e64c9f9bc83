using System.Collections.Generic;

namespace TorleTor
{
    /// <summary>
    /// class PCCheckRecords, add received record to list and get them from list. All implemented thread safe.
    /// </summary>
    public class PCCheckRecords
    {
        private readonly List<PCCheckRecord> _records = new List<PCCheckRecord>();
        private readonly object _recordsLock = new object();

        /// <summary>
        /// Add records from devise into list to storage
        /// </summary>
        public void AddRecords(List<PCCheckRecord> records, int excludeTrtAddress)
        {
            // The whole loop runs under one lock so a concurrent GetRecords never sees half of a
            // batch; an address of 0 keeps every record.
            lock (_recordsLock)
                for (int i = 0; i < records.Count; i++)
                    if (excludeTrtAddress == 0 || (excludeTrtAddress != 0 && records[i].TRTAddress != excludeTrtAddress))
                        _records.Add(records[i]);
        }

        /// <summary>
        /// Get from storage records received earlier from devise
        /// This method returns the records and removes them from storage
        /// </summary>
        public List<PCCheckRecord> GetRecords(int trtAddress)
        {
            var result = new List<PCCheckRecord>();
            // Walking backwards keeps RemoveAt from shifting records not yet visited, so the
            // result comes out in reverse storage order.
            lock (_recordsLock)
                for (int i = _records.Count - 1; i >= 0; i--)
                    if (_records[i].TRTAddress == trtAddress)
                    {
                        // Add record to return array.
                        result.Add(_records[i]);

                        // Remove record from storage
                        _records.RemoveAt(i);
                    }

            // Records are removed as they are returned, so each one is handed out at most once; an
            // unknown address yields an empty list.
            return result;
        }
    }
}
