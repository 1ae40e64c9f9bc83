using System;

namespace TorleTor
{
    /// <summary>
    /// Base of every record a device gives (clock, access-control, sensor, face records...).
    /// </summary>
    public class Record
    {
        public long ID { get; set; }
        public DateTime DateTime { get; set; }
    }
}
