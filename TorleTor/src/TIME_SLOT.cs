/*
 * Four-byte time slot with the same field layout as PASSTIME: start hour and minute, then end hour
 * and minute.
 */
namespace TorleTor
{
    internal struct TIME_SLOT
    {
        public byte StartHour;
        public byte StartMinute;
        public byte EndHour;
        public byte EndMinute;
    }
}
