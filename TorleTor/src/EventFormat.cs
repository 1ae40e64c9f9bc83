/*
 * Defines six event kinds with fixed integer codes zero through five.
 */
namespace TorleTor
{
    //--- 事件格式
    public enum EventFormat
    {
        Record = 0,
        ConnectToPc = 1,
        LowBatteryAlarm = 2,
        ClickWithoutValidTag = 3,
        UnlockMemory = 4,
        Invalid = 5
    }
}
