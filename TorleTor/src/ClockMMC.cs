/*
 * Parses the raw record read by the base MMC class as a BusMMCRecord and returns it formatted, or
 * an empty string when parsing fails.
 */
using System.IO.Ports;

// MMC protocol related functions and variables declaration
namespace TorleTor
{
    public class ClockMMC : MMC
    {
        public override string GetRecord()
        {
            BusMMCRecord rec = GetClockMMCRecord();
            return rec != null ? rec.ToString() : string.Empty;
        }
        public BusMMCRecord GetClockMMCRecord()
        {
            return BusMMCRecord.TryParse(base.GetRecord(), out var result) ? result : null;
        }
    }
}
