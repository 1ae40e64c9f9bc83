namespace TorleTor
{
    /// <summary>
    /// Login level of StShine2
    /// </summary>
    public enum enumMachinePrivilege
    {
        /// <summary>
        /// Only two levels exist, none or all.
        /// </summary>
        MP_NONE = 0x00,
            MP_ALL = 0x01
    }
}
