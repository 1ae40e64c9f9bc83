/*
 * Scan status codes in hex; most share their numbers with ScanStateZk, such as Success 0x61 (97).
 */
namespace TorleTor
{
    public enum ScanState
    {
        Success = 0x61,
        Scan_Success = 0x62,
        Scan_Fail = 0x63,
        Not_Found = 0x69,
        Not_Matched = 0x6A,
        Try_Again = 0x6B,
        Time_Out = 0x6C,
        Mem_Full = 0x6D,
        /// <summary>
        /// 110 equals 0x6E, so this value fits between Mem_Full (0x6D) and Finger_Limit (0x72).
        /// </summary>
        Exist_ID = 110,
        Finger_Limit = 0x72,
        Continue = 0x74,
        Unsupported = 0x75,
        Invalid_ID = 0x76,
        Timeout_Match = 0x7a,
        /// <summary>
        /// Busy 0x80 (128) and Locked 0xa1 (161) differ from the ScanStateZk values 52 and 81.
        /// </summary>
        Busy = 0x80,
        Canceled = 0x81,
        Data_Error = 130,
        Data_Ok = 0x83,
        Exist_Finger = 0x86,
        Duress_Finger = 0x91,
        Locked = 0xa1,
        Rejected_Id = 0x90,
        Entrance_Limit = 0x94
    }
}
