namespace TorleTor.Enum
{
    /// <summary>
    /// StShine2 controler software response for pc check feature
    /// </summary>
    public enum PcCheckResopnse
    {
        /// <summary>
        /// device is authorized to check in or out users
        /// </summary>
        Authorized = 0x01,
        /// <summary>
        /// any answer from controler considered to error.
        /// </summary>
        NotFound = 0xc0,
        /// <summary>
        /// device is not authorized to check in or out users
        /// </summary>
        NotAuthorized = 0xc1
    }
}
