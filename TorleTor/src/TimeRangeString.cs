namespace TorleTor
{
    /// <summary>
    /// A daily time range as "HH:MM" texts, as the clock's reader and in/out schedules take it. A
    /// range is enabled when made; the senders disable a range that lacks either end.
    /// </summary>
    public class TimeRangeString
    {
        public TimeRangeString(string beginTime, string endTime)
        {
            BeginTime = beginTime;
            EndTime = endTime;
            Enable = true;
        }

        public string BeginTime { get; }

        public string EndTime { get; }

        public bool Enable { get; set; }
    }
}
