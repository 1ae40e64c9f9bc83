namespace TorleTor.Enum
{
    /// <summary>
    /// zk device enroll state
    /// </summary>
    public enum ScanStateZk
    {
        /// <summary>
        /// is scanning
        /// </summary>
        Busy = 52,
        /// <summary>
        /// scan success
        /// </summary>
        Success = 97,
        /// <summary>
        /// scan fail
        /// </summary>
        Fail = 99,
        /// <summary>
        /// scan time out
        /// </summary>
        Time_Out = 100,
        /// <summary>
        /// A second timeout code. Treat both 100 and 108 as a timeout.
        /// </summary>
        Time_Out2 = 108,
        /// <summary>
        /// is parameter error
        /// </summary>
        Param_Error = 104,
        /// <summary>
        /// not-found finger
        /// </summary>
        Not_Found = 105,
        /// <summary>
        /// memory is full
        /// </summary>
        Mem_Full = 109,
        /// <summary>
        /// finger number is limit
        /// </summary>
        Finger_Limit = 114,
        /// <summary>
        /// is invalid id
        /// </summary>
        Invalid_ID = 118,
        /// <summary>
        /// scanning is cancel
        /// </summary>
        Canceled = 129,
        /// <summary>
        /// is data error
        /// </summary>
        Data_Error = 130,
        /// <summary>
        /// finger is exist
        /// </summary>
        Exist_Finger = 134,
        /// <summary>
        /// scan is just idleizd
        /// </summary>
        Idle = 48,
        /// <summary>
        /// device is locked
        /// </summary>
        Locked = 81,
        /// <summary>
        /// Log_Repeat has the value 82, next to Locked at 81.
        /// </summary>
        Log_Repeat = 82,
        /// <summary>
        /// for backward compatibility, next version is not support
        /// </summary>
        Scan_Success = 98,
        /// <summary>
        /// for backward compatibility, for old device response could 112
        /// </summary>
        Check_Id = 112,
        /// <summary>
        /// for backward compatibility, for old device response could get 113
        /// </summary>
        Add_New = 113,
        /// <summary>
        /// for backward compatibility, next version is not support
        /// </summary>
        Not_Matched = 106,
        /// <summary>
        /// for backward compatibility, next version is not support
        /// </summary>
        Try_Again = 107,
        /// <summary>
        /// for backward compatibility, next version is not support
        /// </summary>
        Exist_ID = 110,
        /// <summary>
        /// for backward compatibility, next version is not support
        /// </summary>
        Continue = 116,
        /// <summary>
        /// for backward compatibility, next version is not support
        /// </summary>
        Unsupported = 117,
        /// <summary>
        /// for backward compatibility, next version is not support
        /// </summary>
        Timeout_Match = 122,
        /// <summary>
        /// for backward compatibility, next version is not support
        /// </summary>
        Data_Ok = 131,
        /// <summary>
        /// for backward compatibility, next version is not support
        /// </summary>
        Check_Finger = 132,
        /// <summary>
        /// enroll success fingerprint as duress
        /// </summary>
        Duress_Finger = 145,
        /// <summary>
        /// Members are not in numeric order; Rejected_Id is 144, before Duress_Finger at 145.
        /// Rejected_Id and Entrance_Limit have the same values, 0x90 and 0x94, as in ScanState.
        /// </summary>
        Rejected_Id = 144,
        Entrance_Limit = 148
    }
}
