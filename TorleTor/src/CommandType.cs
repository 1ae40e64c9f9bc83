namespace TorleTor
{
    /// <summary>
    /// Command codes of the SilkID fingerprint module (first byte of a 13-byte frame).
    /// </summary>
    public enum CommandType
    {
        SetModuleParameter = 0x11,
        SaveSystemParameter = 0x12,
        GetModuleParameter = 0x13,
        IsBusy = 0x14,
        EnrollByScan = 0x15,
        Match1To1 = 0x18,
        Match1ToN = 0x21,
        DelTemplate = 0x26,
        DelAllUserTemplates = 0x26,
        DelAllTemplates = 0x27,
        DeleteByScan = 0x2E,
        UploadUserDataFiletoStorage = 0x42,
        DownloadUserStorageFile = 0x43,
        SetDateTime = 0x4A,
        GetDateTime = 0x4B,
        CancelCommand = 0x78,
        /// <summary>
        /// Announces an image upload (enroll by image).
        /// </summary>
        SetThreshold = 0x80,
        ScanImage = 0x83,
        GetTemplateEx = 0x89,
        GetUserList = 0xA0,
        DownloadTemplateStorageFile = 0xAB,
        Restart = 0xD0,
        ReadUser = 0xF2,
        DeleteByID = 0xF3,
        DeleteAllUsers = 0xF5,
        DeleteTemplateDB = 0xF8,
        Disable = 0xFA,
        Enable = 0xFB,
        ScanTemplate = 0xFC
    }
}
