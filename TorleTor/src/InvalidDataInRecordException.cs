using System;

namespace TorleTor
{
    /// <summary>
    /// Thrown when a reply or record fails its length or checksum check.
    /// </summary>
    public class InvalidDataInRecordException : Exception
    {
        public InvalidDataInRecordException(string message) : base(message)
        {
        }
    }
}
