/*
 * Plain holder for a weekday value, a duration and a list of time strings.
 */
using System;
using System.Collections.Generic;

namespace TorleTor
{
    public class Alarms
    {
        public UInt16 DayOfWeek;
        public UInt16 Duration;
        public List<string> Times;
    }
}
