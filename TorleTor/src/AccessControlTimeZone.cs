using System;
using System.Collections.Generic;

namespace TorleTor
{
    /// <summary>
    /// A time zone of the R2 access controller: four sections (start and end times) for each kind of day; the days that
    /// its holiday table marks take the sections of their kind of holiday.
    /// </summary>
    public class AccessControlTimeZone
    {
        private readonly Dictionary<AccessControlDayType, Dictionary<AccessControlDaySection, TimeRange>> _days =
            new Dictionary<AccessControlDayType, Dictionary<AccessControlDaySection, TimeRange>>();

        /// <summary>
        /// Every section starts and ends at 00:00.
        /// </summary>
        public AccessControlTimeZone()
        {
            foreach (AccessControlDayType dayType in System.Enum.GetValues(typeof(AccessControlDayType)))
            {
                _days[dayType] = new Dictionary<AccessControlDaySection, TimeRange>();
                foreach (AccessControlDaySection daySection in System.Enum.GetValues(typeof(AccessControlDaySection)))
                    _days[dayType][daySection] = new TimeRange();
            }
        }

        public byte Index { get; set; }
        public int HolidayTableIndex { get; set; }

        /// <summary>
        /// The sections of a kind of day; only the time of day of their Start and End counts.
        /// </summary>
        public Dictionary<AccessControlDaySection, TimeRange> this[AccessControlDayType dayType]
        {
            get { return _days[dayType]; }
        }

        /// <summary>
        /// Reads the 162 bytes that AccessControlR2.CreateTimeZone sends after its command byte: the index, then start hour,
        /// start minute, end hour and end minute of each section (day types outer, sections inner, in enum order), then the
        /// holiday table's index.
        /// </summary>
        public static AccessControlTimeZone Parse(byte[] bytes)
        {
            var timeZone = new AccessControlTimeZone { Index = bytes[0], HolidayTableIndex = bytes[161] };
            var byteIndex = 1;
            foreach (AccessControlDayType dayType in System.Enum.GetValues(typeof(AccessControlDayType)))
            {
                foreach (AccessControlDaySection daySection in System.Enum.GetValues(typeof(AccessControlDaySection)))
                {
                    timeZone[dayType][daySection] = new TimeRange
                    {
                        Start = DateTime.MinValue.Add(new TimeSpan(bytes[byteIndex], bytes[byteIndex + 1], 0)),
                        End = DateTime.MinValue.Add(new TimeSpan(bytes[byteIndex + 2], bytes[byteIndex + 3], 0))
                    };
                    byteIndex += 4;
                }
            }
            return timeZone;
        }
    }
}
