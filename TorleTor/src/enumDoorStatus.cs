namespace TorleTor
{
    /// <summary>
    /// Anser of SYN_SWORD command
    /// </summary>
    public enum enumDoorStatus
    {
        /// <summary>
        /// DOOR_CONROLRESET is 0 and is also the default value.
        /// </summary>
        DOOR_CONROLRESET = 0,
        DOOR_OPEND = 0x01,
        DOOR_CLOSED = 0x02,
        DOOR_COMMNAD = 0x03
    }
}
