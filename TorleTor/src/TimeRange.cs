/*
 * Start and end times of day as settable DateTime values, with no ordering check.
 */
using System;
namespace TorleTor
{
    public class TimeRange
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }

}
