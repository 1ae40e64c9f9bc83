/*
 * Holds an access-control key's ID with its date, time and day-of-week ranges. The ranges are
 * either passed in directly or parsed by SetDateTimeRange from an 18-character digit string. The
 * byte-based constructor packs its fields into that same string and then parses it, so both paths
 * share one layout. The parameterless constructor leaves all three ranges null until the
 * properties or SetDateTimeRange fill them.
 */
using System;
using FP_CLOCKLib;

namespace TorleTor
{
    public class AccessControlKey
    {
        private DateRange _dateRange;
        private TimeRange _timeRange;
        private DayOfWeekRange _dayOfWeekRange;
        public AccessControlKey(int id, DateRange dateRange, TimeRange timeRange, DayOfWeekRange dayOfWeekRange)
        {
            ID = id;
            _dateRange = dateRange;
            _timeRange = timeRange;
            _dayOfWeekRange = dayOfWeekRange;
        }

        public AccessControlKey(int id, byte startMonth, byte startDay, byte endMonth, byte endDay,
            byte startHour, byte startMinute, byte endHour, byte endMinute, DayOfWeekPersian startDayOfWeek, DayOfWeekPersian endDayOfWeek)
        {
            ID = id;
            // The layout is start month(2), day-of-week(1), day(2), hour(2), minute(2), then the
            // same five fields for the end. For example, start 11/05 08:30 weekday 1 and end 02/20
            // 17:00 weekday 5 give 111050830025201700.
            string dataString = startMonth.ToString("00") + ((byte)startDayOfWeek).ToString() + startDay.ToString("00") +
                           startHour.ToString("00") + startMinute.ToString("00") + endMonth.ToString("00") +
                           ((byte)endDayOfWeek).ToString("0") + endDay.ToString("00")
                           + endHour.ToString("00") + endMinute.ToString("00");
            SetDateTimeRange(dataString);
        }


        public AccessControlKey()
        {
        }
        public int ID { get; set; }
        public DateRange DateRange
        {
            get
            {
                return _dateRange;
            }
            set
            {
                _dateRange = value;
            }
        }

        public TimeRange TimeRange
        {
            get
            {
                return _timeRange;
            }
            set
            {
                _timeRange = value;
            }
        }

        public DayOfWeekRange DayOfWeekRange
        {
            get
            {
                return _dayOfWeekRange;
            }
            set
            {
                _dayOfWeekRange = value;
            }
        }

        /// <summary>
        /// Reads fixed offsets 0, 2, 3, 5 and 7 for the start and 9, 11, 12, 14 and 16 for the end.
        /// A string shorter than 18 characters, a non-digit field or an impossible date such as
        /// 02/30 throws. A failure after the date step leaves the new date range already assigned.
        /// </summary>
        public void SetDateTimeRange(string dataString)
        {
            int thisYear = DateTime.Now.Year;

            var startValue = Convert.ToByte(dataString.Substring(0, 2));
            var startValue2 = Convert.ToByte(dataString.Substring(3, 2));
            var endValue = Convert.ToByte(dataString.Substring(9, 2));
            var endValue2 = Convert.ToByte(dataString.Substring(12, 2));
            // Dates use the current clock year. The end moves to next year only when its month is
            // smaller than the start month: start 11 and end 02 give an end in February of next
            // year, while equal months stay in the same year.
            _dateRange = new DateRange()
            {
                Start = new DateTime(thisYear, startValue, startValue2),
                End = new DateTime(endValue < startValue ? thisYear + 1 : thisYear, endValue, endValue2)
            };

            // Each day of week is one digit cast straight to the enum, with no range check.
            var startDayOfWeekValue = (DayOfWeekPersian)Convert.ToByte(dataString.Substring(2, 1));
            var endDayOfWeekValue = (DayOfWeekPersian)Convert.ToByte(dataString.Substring(11, 1));
            _dayOfWeekRange = new DayOfWeekRange()
            {
                Start = startDayOfWeekValue,
                End = endDayOfWeekValue
            };

            startValue = Convert.ToByte(dataString.Substring(5, 2));
            startValue2 = Convert.ToByte(dataString.Substring(7, 2));
            endValue = Convert.ToByte(dataString.Substring(14, 2));
            endValue2 = Convert.ToByte(dataString.Substring(16, 2));
            // Only hour and minute come from the string, and both sit on 1 January of the current
            // year. When the end hour is smaller, End comes before Start and nothing here reorders
            // them.
            _timeRange = new TimeRange()
            {
                Start = new DateTime(thisYear, 1, 1, startValue, startValue2, 0),
                End = new DateTime(thisYear, 1, 1, endValue, endValue2, 0)
            };
         }
    }
}
