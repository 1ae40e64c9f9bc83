/*
 * Device parameter keys numbered 1 to 35 with no gaps; each value is set explicitly.
 */
namespace TorleTor
{
    public enum ZKTDeviceInfo
    {
        MaxAdministrators = 1,
        MachineNumber = 2,
        Language = 3,
        AutoShutdownTime = 4,
        LockOpenControl = 5,
        TransactionAlarm = 6,
        AdminLogAlarm = 7,
        MinimumLogInterval = 8,
        BaudRate = 9,
        Parity = 10,
        StopBits = 11,
        DateDelimeter = 12,
        NetworkEnabled = 13,
        RS232Enabled = 14,
        RS485Enabled = 15,
        VoiceEnabled = 16,
        IdentificationSpeed = 17,
        IdleTime = 18,
        ShutdownTime = 19,
        PowerOnTime = 20,
        SleepTime = 21,
        AutoBell = 22,
        MatchThreshold = 23,
        RegisterThreshold = 24,
        Threshold1_1 = 25,
        ShowScore = 26,
        UnlockPersonCount = 27,
        OnlyVerifyCard = 28,
        NetSpeed = 29,
        MustRegisterCard = 30,
        /// <summary>
        /// Hex resumes here: 0x1f is 31, following MustRegisterCard at 30, and Only1_1 at 0x23 is
        /// 35.
        /// </summary>
        TempStateTimeout = 0x1f,
        InputNumberTimeout = 0x20,
        MenuTimeout = 0x21,
        DateFormat = 0x22,
        Only1_1 = 0x23
    }
}
