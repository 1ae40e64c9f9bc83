namespace TorleTor
{
    /// <summary>
    /// محیط گاردها است Internet اقلام موجود در 
    /// </summary>
    public class ValidSerial
    {
        /// <summary>
        /// Serial of reciever
        /// </summary>
        public int RecieverSerial { get; set; }

        /// <summary>
        /// id of guard
        /// </summary>
        public byte GuardId { get; set; }
    }
}
