namespace TorleTor
{
    /// <summary>
    /// The result byte (the first byte of the reply) of the GuardE3's fingerprint commands. Only Success = 0x01 is the
    /// device's own; the other codes are this library's table, which the guard stand-in reads too. A byte the device never
    /// sends, 0xFF, is UnDefinedError, which every unknown byte maps to.
    /// </summary>
    public enum HdlcGaudE3Results : byte
    {
        Success = 0x01,
        FingerIsInUnderDuress = 0x02,
        DuressFingerIDNotFound = 0x03,
        Timeout = 0x04,
        FingerExists = 0x05,
        DuressFingerMapIsFull = 0x06,
        FingerIsToolSmall = 0x07,
        NoFinger = 0x08,
        LeftFinger = 0x09,
        RightFinger = 0x0A,
        UpFinger = 0x0B,
        DownFinger = 0x0C,
        WetFinger = 0x0D,
        DryFinger = 0x0E,
        FeatureExtractionError = 0x0F,
        DifferentImageQuality = 0x10,
        ChecksumError = 0x11,
        IDRangeORMaxNumberOfIdError = 0x12,
        UnregisteredUser = 0x13,
        UserAreaIsFull = 0x14,
        ComparisonFails = 0x15,
        RegisteredID = 0x16,
        NumberOfFingerprintExtractionLessThan3 = 0x17,
        ROMWriteError = 0x18,
        UnDefinedError = 0xFF
    }
}
