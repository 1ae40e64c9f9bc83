namespace TorleTor
{
    /// <summary>
    /// A card read that a clock in PC-check mode hands to the PC for approval.
    /// </summary>
    public class PCCheckRecord : Record
    {
        /// <summary>
        /// Address of the clock the record came from.
        /// </summary>
        public int TRTAddress { get; set; }
    }
}
