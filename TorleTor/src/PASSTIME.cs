/*
 * Four-byte time window, ordered as start hour, start minute, end hour, end minute.
 */
namespace TorleTor
{
    internal struct PASSTIME
    {
        public byte StartHour;
        public byte StartMinute;
        public byte EndHour;
        public byte EndMinute;
    }
}
