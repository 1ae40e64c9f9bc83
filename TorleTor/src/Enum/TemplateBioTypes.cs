namespace TorleTor.Enum
{
    /// <summary>
    /// Biometric types of ZkTeco Devices
    /// </summary>
    public enum TemplateBioTypes
    {
        /// <summary>
        /// FingerPrint
        /// </summary>
        Finger=0,
        /// <summary>
        /// Face is 1 and Finger is 0.
        /// </summary>
        Face=1
    }
}
