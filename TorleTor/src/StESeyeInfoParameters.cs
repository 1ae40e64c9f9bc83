/*
 * Device info parameter numbers, each set explicitly; the sequence has gaps, such as 7, 8, 11 and
 * 12.
 */
namespace TorleTor
{
    public enum StESeyeInfoParameters
    {
        ManagerCount = 1,
        DeviceID = 2,
        Language = 3,
        PowerOffTime = 4,
        LockReleaseTime = 5,
        GLogWarning = 6,
        Baudrate = 9,
        ParityCheck = 10,
        /// <summary>
        /// 13 selects the identification mode; DHCPUse follows at 21.
        /// </summary>
        IdentificationMode = 13,
        DHCPUse = 21,
        ShowRealtimeCamera = 23,
        SoundVolume = 28,
        MonitorTamper = 29,
        FaceEngineThreshold = 30,
        FaceAntiSpoofing = 31
    }
}
