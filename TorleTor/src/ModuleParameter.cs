namespace TorleTor
{
    /// <summary>
    /// Parameter numbers of the SilkID fingerprint module, read with GetModuleParameter and written with
    /// SetModuleParameter.
    /// </summary>
    public enum ModuleParameter
    {
        SaveLog = 54,
        TemplateFormat = 81,
        UserInputTimeOut = 98,
        EnrollMode = 101,
        ImageFormat = 108,
        ModuleID = 109,
        FirmwareVersion = 110,
        Baudrate = 113,
        EnrolledFPNum = 115,
        FingerPrintMaxNumber = 116,
        RotateImage = 119,
        UserAmount = 121,
        LogCount = 123,
        LogNum = 124,
        AutoAck = 130,
        MatchingTimeout = 136,
        BuildNumber = 137,
        EnrollDisplacement = 138,
        AdaptLight = 144,
        FreeScanDelay = 145,
        FastMode = 147
    }
}
