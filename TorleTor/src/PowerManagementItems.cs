/*
 * Power management item keys with implicit values 0 to 4, in declaration order.
 */
namespace TorleTor
{
    public enum PowerManagementItems
    {
        ACDimInterval,
        ACStartTime,
        ACEndTime,
        BatteryDimInterval,
        BatteryOffInterval
    }
}
