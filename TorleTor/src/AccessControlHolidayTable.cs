using System.Collections.Generic;

namespace TorleTor
{
    /// <summary>
    /// A holiday table of the R2 access controller: what each day of the year is, month by month.
    /// </summary>
    public class AccessControlHolidayTable
    {
        private readonly Dictionary<AccessControlMonthType, AccessControlHolidayType[]> _months =
            new Dictionary<AccessControlMonthType, AccessControlHolidayType[]>();

        /// <summary>
        /// Every day is a plain day.
        /// </summary>
        public AccessControlHolidayTable()
        {
            foreach (AccessControlMonthType month in System.Enum.GetValues(typeof(AccessControlMonthType)))
                _months[month] = new AccessControlHolidayType[32];
        }

        public byte Index { get; set; }

        /// <summary>
        /// The days of a month, indexed by the day of the month less one (the last of the 32 is no day).
        /// </summary>
        public AccessControlHolidayType[] this[AccessControlMonthType month]
        {
            get { return _months[month]; }
        }

        /// <summary>
        /// Reads the 97 bytes that AccessControlR2.CreateHolidayTable sends after its command byte: the index, then 8 bytes
        /// a month (in enum order), 4 days a byte, the first day in the high 2 bits.
        /// </summary>
        public static AccessControlHolidayTable Parse(byte[] bytes)
        {
            var holidayTable = new AccessControlHolidayTable { Index = bytes[0] };
            var byteIndex = 1;
            foreach (AccessControlMonthType month in System.Enum.GetValues(typeof(AccessControlMonthType)))
            {
                for (var day = 0; day < 32; day++)
                {
                    holidayTable[month][day] = (AccessControlHolidayType)((bytes[byteIndex] >> (6 - 2 * (day % 4))) & 3);
                    if (day % 4 == 3)
                        byteIndex++;
                }
            }
            return holidayTable;
        }
    }
}
