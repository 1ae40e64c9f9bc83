namespace TorleTor.Enum
{
    /// <summary>
    /// Error (0x03) reports that no list could be made, which differs from Disable.
    /// </summary>
    public enum ShineValidListStatusType
    {
        /// <summary>
        /// no black/valid list is activated
        /// </summary>
        Disable = 0x00,
        /// <summary>
        /// valid list is activated
        /// </summary>
        ValidListEnabled = 0x01,
        /// <summary>
        /// black list is activated
        /// </summary>
        BlackListEnabled = 0x02,
        /// <summary>
        /// impossible to make black/valid list
        /// </summary>
        Error = 0x03
    }
}
