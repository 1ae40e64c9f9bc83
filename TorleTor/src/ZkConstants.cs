namespace TorleTor
{
    #region Enums
    /// <summary>
    /// Zkteco sensor usere structure
    /// </summary>
    public struct ZkSensorUser
    {
        /// <summary>
        /// The user code of the administrator
        /// </summary>
        public int UserId;

        /// <summary>
        /// The security level of the administrator
        /// </summary>
        public byte SecurityLevel;

        /// <summary>
        /// The duress fingerprint of the administrator
        /// </summary>
        public byte Duress;

        /// <summary>
        /// Administrator authentication mode
        /// </summary>
        public byte AuthenticationMode;

        /// <summary>
        /// The administrative level of the administrator
        /// </summary>
        public byte AdministrationLevel;

        /// <summary>
        /// The subsidiary number of the administrator
        /// </summary>
        public byte SubID;

        /// <summary>
        /// Converts structure to string
        /// </summary>
        /// <returns>UserId + SubId concatenated string</returns>
        public override string ToString()
        {
            // Only UserId and SubID appear in the text, so two users that differ only in security
            // level, duress, authentication mode or administration level print the same, and this
            // string cannot tell them apart. For example, UserId 1024 with SubID 3 gives
            // "Code:1024 - SubId:3", and a default-initialised struct gives "Code:0 - SubId:0".
            // SubID is a byte, so it always prints as a number from 0 to 255, never as a
            // character.
            return string.Format("Code:{0} - SubId:{1}", UserId, SubID);
        }
    }

    /// <summary>
    /// Determines the display mode of the fingerprint acquisition center
    /// </summary>
    public enum EnrollDisplacementMode
    {
        /// <summary>
        /// Do not check the distance of the fingerprint displacement
        /// </summary>
        NoCheck = 48, // = '0'

        /// <summary>
        /// If the fingerprint displacement is more than 1 mm away,  60% of fingerprint image is suitable for registration
        /// </summary>
        Above1mmAway1 = 49, // = '1'

        /// <summary>
        /// If the fingerprint displacement is more than 1 mm away,  70% of fingerprint image is suitable for registration
        /// </summary>
        Above1mmAway2 = 50, // = '2'

        /// <summary>
        /// If the fingerprint displacement is more than 1 mm away,  80% of fingerprint image is suitable for registration
        /// </summary>
        Above1mmAway3 = 51, // = '3'

        /// <summary>
        /// If the fingerprint displacement is more than 1 mm away,  90% of fingerprint image is suitable for registration
        /// </summary>
        Above1mmAway4 = 52, // = '4'

        /// <summary>
        /// If the fingerprint displacement is more than 1 mm away,  100% of fingerprint image is suitable for registration
        /// </summary>
        Above1mmAway5 = 53, // = '5'

        /// <summary>
        /// If the fingerprint displacement is more than 2 mm away,  60% of fingerprint image is suitable for registration
        /// </summary>
        Above1mmAway6 = 54, // = '6'

        /// <summary>
        /// If the fingerprint displacement is more than 2 mm away,  70% of fingerprint image is suitable for registration
        /// </summary>
        Above1mmAway7 = 55, // = '7'

        /// <summary>
        /// If the fingerprint displacement is more than 2 mm away,  80% of fingerprint image is suitable for registration
        /// </summary>
        Above1mmAway8 = 56, // = '8'

        /// <summary>
        /// If the fingerprint displacement is more than 2 mm away,  90% of fingerprint image is suitable for registration
        /// </summary>
        Above1mmAway9 = 57, // = '9'

        /// <summary>
        /// If the fingerprint displacement is more than 2 mm away,  100% of fingerprint image is suitable for registration
        /// </summary>
        Above1mmAway10 = 58, // = ':'
    }

    /// <summary>
    /// Control the time delay between the pressing fingers of the sensor
    /// </summary>
    public enum FreeScanDelayMode
    {
        /// <summary>
        /// No delay interval, no registration and verification time limit
        /// </summary>
        NoDelay = 48, // = '0'

        /// <summary>
        /// Delay of 1 second between finger presses
        /// </summary>
        Delay1Second = 49, // = '1'

        /// <summary>
        /// Delay of 2 seconds between finger presses
        /// </summary>
        Delay2Second = 50, // = '2'

        /// <summary>
        /// Delay of 3 seconds between finger presses
        /// </summary>
        Delay3Second = 51, // = '3'

        /// <summary>
        /// Delay of 4 seconds between finger presses
        /// </summary>
        Delay4Second = 52, // = '4'

        /// <summary>
        /// Delay of 5 seconds between finger presses
        /// </summary>
        Delay5Second = 53, // = '5'

        /// <summary>
        /// Delay of 6 seconds between finger presses
        /// </summary>
        Delay6Second = 54, // = '6'

        /// <summary>
        /// Delay of 7 seconds between finger presses
        /// </summary>
        Delay7Second = 55, // = '7'

        /// <summary>
        /// Delay of 8 seconds between finger presses
        /// </summary>
        Delay8Second = 56, // = '8'

        /// <summary>
        /// Delay of 9 seconds between finger presses
        /// </summary>
        Delay9Second = 57, // = '9'

        /// <summary>
        /// Delay of 10 seconds between finger presses
        /// </summary>
        Delay10Second = 58, // = ':'
    }

    /// <summary>
    /// The format of the acquired fingerprint image
    /// </summary>
    public enum ZkImageFormat
    {
        /// <summary>
        /// Not specified
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Normal display mode (256 degrees of grayscale)
        /// </summary>
        Gray = 48, // = '0'

        /// <summary>
        /// Binary display mode
        /// </summary>
        Binary = 49, // = '1'

        /// <summary>
        /// High quality display mode (16 level grayscale)
        /// </summary>
        Gray4Bit = 50, // = '2'
    }

    /// <summary>
    /// Check increment mode for regsiter and verification
    /// </summary>
    public enum FastMode
    {
        /// <summary>
        /// Non fast mode
        /// </summary>
        Normal = 48, // = '0'

        /// <summary>
        /// Fast mode 1
        /// </summary>
        FastMode1 = 49, // = '1'

        /// <summary>
        /// Fast mode 2
        /// </summary>
        FastMode2 = 50, // = '2'

        /// <summary>
        /// Fast mode 3
        /// </summary>
        FastMode3 = 51, // = '3'

        /// <summary>
        /// Fast mode 4
        /// </summary>
        FastMode4 = 52, // = '4'

        /// <summary>
        /// Fast mode 5
        /// </summary>
        FastMode5 = 53, // = '5'

        /// <summary>
        /// Automatic mode
        /// </summary>
        Automatic = 54, // = '6'
    }

    /// <summary>
    /// Lighting condition where the sensor is place at
    /// </summary>
    public enum LighteningCondition
    {
        /// <summary>
        /// Outdoor
        /// </summary>
        Outdoor = 48, // = '0'

        /// <summary>
        /// Indoor
        /// </summary>
        Indoor = 49, // = '1'
    }

    /// <summary>
    /// Timeout period for comparing fingerprint characteristics
    /// </summary>
    public enum MatchingTimeoutMode
    {
        /// <summary>
        /// Infinite waiting until fingerprint coming
        /// </summary>
        Infinite = 48, // = '0'

        /// <summary>
        /// Wait 1 second for fingerprint matching
        /// </summary>
        For1Second = 49, // = '1'

        /// <summary>
        /// Wait 2 seconds for fingerprint matching
        /// </summary>
        For2Second = 50, // = '2'

        /// <summary>
        /// Wait 3 seconds for fingerprint matching
        /// </summary>
        For3Second = 51, // = '3'

        /// <summary>
        /// Wait 4 seconds for fingerprint matching
        /// </summary>
        For4Second = 52, // = '4'

        /// <summary>
        /// Wait 5 seconds for fingerprint matching
        /// </summary>
        For5Second = 53, // = '5'

        /// <summary>
        /// Wait 6 seconds for fingerprint matching
        /// </summary>
        For6Second = 54, // = '6'

        /// <summary>
        /// Wait 7 seconds for fingerprint matching
        /// </summary>
        For7Second = 55, // = '7'

        /// <summary>
        /// Wait 8 seconds for fingerprint matching
        /// </summary>
        For8Second = 56, // = '8'

        /// <summary>
        /// Wait 9 seconds for fingerprint matching
        /// </summary>
        For9Second = 57, // = '9'

        /// <summary>
        /// Wait 10 seconds for fingerprint matching
        /// </summary>
        For10Second = 58, // = ':'

        /// <summary>
        /// Wait 11 seconds for fingerprint matching
        /// </summary>
        For11Second = 59, // = ';'

        /// <summary>
        /// Wait 12 seconds for fingerprint matching
        /// </summary>
        For12Second = 60, // = '<'

        /// <summary>
        /// Wait 13 seconds for fingerprint matching
        /// </summary>
        For13Second = 61, // = '='

        /// <summary>
        /// Wait 14 seconds for fingerprint matching
        /// </summary>
        For14Second = 62, // = '>'

        /// <summary>
        /// Wait 15 seconds for fingerprint matching
        /// </summary>
        For15Second = 63, // = '?'

        /// <summary>
        /// Wait 16 seconds for fingerprint matching
        /// </summary>
        For16Second = 64, // = '@'

        /// <summary>
        /// Wait 17 seconds for fingerprint matching
        /// </summary>
        For17Second = 65, // = 'A'

        /// <summary>
        /// Wait 18 seconds for fingerprint matching
        /// </summary>
        For18Second = 66, // = 'B'

        /// <summary>
        /// Wait 19 seconds for fingerprint matching
        /// </summary>
        For19Second = 67, // = 'C'

        /// <summary>
        /// Wait 20 seconds for fingerprint matching
        /// </summary>
        For20Second = 68, // = 'D'
    }

    /// <summary>
    /// Fingerprint capture rotation angle for the 3rd party fingerprint sensor
    /// </summary>
    public enum RotateImageMode
    {
        /// <summary>
        /// Unrotation
        /// </summary>
        UprightImage = 48, // = '0'

        /// <summary>
        /// Image rotated 180 degree
        /// </summary>
        UpsideDownImage = 49, // = '1'
    }

    /// <summary>
    /// Acquisition fingerprint mode and image format got from the 3rd party sensor
    /// </summary>
    public enum ZkSensorEnrollMode
    {
        /// <summary>
        /// Collected once
        /// </summary>
        OneTime = 48, // = '0'

        /// <summary>
        /// Collected twice
        /// </summary>
        TwoTime = 49, // = '1'

        /// <summary>
        /// Collected twice But got two pictures, called after 'FPCaptureOne' two times
        /// </summary>
        TwoTimeWith2Request = 50, // = '2'

        /// <summary>
        /// Collected twice and the enrollment template has two part
        /// </summary>
        TwoTemplates = 65, // = 'A'

        /// <summary>
        /// Collected twice and generate two templates after 'FPCaptureOne' two times, enrollment template has two part
        /// </summary>
        TwoTemplatesWith2Request = 66, // = 'B'
    }

    /// <summary>
    /// Sensor type
    /// </summary>
    public enum ZkSensorType
    {
        /// <summary>
        /// Infineon (first) finger tip sensor
        /// </summary>
        InfineonFingerTip = 48, // = '0'

        /// <summary>
        /// Atmel finger chip sensor
        /// </summary>
        AtmelFingerChip = 49, // = '1'

        /// <summary>
        /// AuthenTec finger navigation sensor (model AF-S2)
        /// </summary>
        AuthenTecFingerLoc_AF_S2 = 50, // = '2'

        /// <summary>
        /// Optical fingerprint sensor
        /// </summary>
        OpticalFingerprintSensor = 51, // = '3'

        /// <summary>
        /// ST Microelectronics touch chip 
        /// </summary>
        STMicroTouchChip = 52, // = '4'

        /// <summary>
        /// "BMF BLP100" sensor
        /// </summary>
        BMF_BLP_100 = 53, // = '5'

        /// <summary>
        /// Second optical fingerprint sensor
        /// </summary>
        SecondOpticalFingerprintSensor = 54, // = '6'

        /// <summary>
        /// Fujitsu MBF310 sensor
        /// </summary>
        FujitsuMBF310 = 55, // = '7'

        /// <summary>
        /// Third optical fingerprint sensor
        /// </summary>
        ThirdOpticalFingerprintSensor = 56, // = '8'

        /// <summary>
        /// Fourth optical fingerprint sensor
        /// </summary>
        FourthOpticalFingerprintSensor = 57, // = '9'

        /// <summary>
        /// AuthenTec finger navigation sensor(model AFS8600)
        /// </summary>
        AuthenTecFingerLoc_AFS8600 = 58, // = ':'
    }
    #endregion
}
