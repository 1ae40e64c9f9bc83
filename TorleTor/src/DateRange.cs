/*
 * Keeps start and end dates as two settable DateTime values with no check tying them, so End may
 * precede Start. AccessControlKey fills both when it parses a key string.
 */
using System;
namespace TorleTor
{
    public class DateRange
    {
        private DateTime _end;
        private DateTime _start;

        public DateTime End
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

        public DateTime Start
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
    }
}
