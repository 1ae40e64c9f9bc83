/*
 * Backup data selectors; fingerprint slots use zero-based numbers, so finger N maps to N minus 1.
 */
namespace TorleTor
{
    public enum StESeyeBackupMode
    {
        FingerPrintNo1 = 0,
        FingerPrintNo2 = 1,
        FingerPrintNo3 = 2,
        FingerPrintNo4 = 3,
        FingerPrintNo5 = 4,
        FingerPrintNo6 = 5,
        FingerPrintNo7 = 6,
        FingerPrintNo8 = 7,
        FingerPrintNo9 = 8,
        FingerPrintNo10 = 9,
        /// <summary>
        /// The values 11 to 17 are out of declaration order: CardData is 11, All is 12 and
        /// AllFingerPrint is 13.
        /// </summary>
        AllFingerPrint = 13,
        UserTimezone = 14,
        PasswordData = 15,
        CardData = 11,
        All = 12,
        Department = 16,
        FaceData = 17       
    }
}
