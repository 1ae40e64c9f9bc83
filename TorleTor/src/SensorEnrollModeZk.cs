/*
 * ZK enroll modes: two three-scan variants, 0x30 and 0x31, plus UnKnown 0.
 */
namespace TorleTor
{
    public enum SensorEnrollModeZk
    {
        ThreeTimes_I = 0x30,
        ThreeTimes_II = 0x31,
        UnKnown = 0x00
    }
}
