/*
 * Holds a start and end DayOfWeekPersian as two settable values with no ordering check.
 * AccessControlKey sets both from single digits of its key string, cast straight to the enum.
 */
using FP_CLOCKLib;

namespace TorleTor
{
    public class DayOfWeekRange
    {
        private DayOfWeekPersian _end;
        private DayOfWeekPersian _start;
        public DayOfWeekPersian Start
        {
            get
            {
                return _start;
            }
            set
            {
                _start = value;
            }
        }

        public DayOfWeekPersian End
        {
            get
            {
                return _end;
            }
            set
            {
                _end = value;
            }
        }
    }

}
