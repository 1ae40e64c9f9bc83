namespace TorleTor
{
    /// <summary>
    /// Command codes of the ST-Shine generation of clocks (first byte of an HDLC payload). The
    /// one-letter commands take their ASCII code; the firmware codes of the others are not known,
    /// so they are fixed here once, clear of the codes the clock classes send as literals. The
    /// stand-in clock reads this same definition.
    /// </summary>
    public enum Commands : byte
    {
        /// <summary>Get one user.</summary>
        A = 0x41,
        /// <summary>Add or update a full person item.</summary>
        C = 0x43,
        /// <summary>Delete a user.</summary>
        D = 0x44,
        /// <summary>Enroll by scan.</summary>
        H = 0x48,
        /// <summary>One page of the user list.</summary>
        M = 0x4D,
        /// <summary>Upload one firmware packet.</summary>
        U = 0x55,
        /// <summary>Wait for PC control of the fingerprint module.</summary>
        W = 0x57,
        CheckContinue = 0x80,
        GetTemplate = 0x81,
        SetTemplate = 0x82,
        DeleteUserAllTemplate = 0x83,
        Reboot = 0x84,
        EraseAllRecords = 0x85,
        UploadFile = 0x86,
        SetFaceDetectionLCD_Buzzer = 0x70,
        SetFaceDetectionLCD_ClearScreen = 0x71,
        SetFaceDetectionLCD_Text = 0x73
    }
}
