using System;

namespace TorleTor
{
    /// <summary>
    /// Thrown when a photo's size is not accepted; carries only the message.
    /// </summary>
    public class InvalidPhotoSizeException : Exception
    {
        // Adds the Message to our base class
        public InvalidPhotoSizeException(string message)
            : base(message)
        {

        }
    }
}
