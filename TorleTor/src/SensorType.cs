/*
 * Sensor model codes start at 0x30.
 */
namespace TorleTor
{
    public enum SensorType
    {
        InfineonFingerTip = 0x30,
        /// <summary>
        /// AuthenTecFingerLoc_AF_S2 takes the implicit value 0x32.
        /// </summary>
        AtmelFingerChip = 0x31,
        AuthenTecFingerLoc_AF_S2,
        OpticalFingerprintSensor = 0x33,
        STMicroTouchChip = 0x34,
        BMF_BLP_100 = 0x35,
        SecondOpticalFingerprintSensor = 0x36,
        FujitsuMBF310 = 0x37,
        /// <summary>
        /// ThirdOpticalFingerprintSensor follows 0x37, so it is 0x38; the next members are 0x39 and
        /// 0x3A.
        /// </summary>
        ThirdOpticalFingerprintSensor,
        FourthOpticalFingerprintSensor,
        AuthenTecFingerLoc_AFS8600
    }
}
