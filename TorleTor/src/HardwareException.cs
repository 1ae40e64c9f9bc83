using System;

namespace TorleTor
{
    /// <summary>
    /// Thrown when a device does not answer or answers with an error.
    /// </summary>
    public class HardwareException : Exception
    {
        public HardwareException(string message) : base(message)
        {
        }
    }
}
