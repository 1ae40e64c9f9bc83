using System;

namespace TorleTor
{
    /// <summary>
    /// Thrown when a PC-check call is made while the device is not in PC-check mode.
    /// </summary>
    public class PcCheckModeException : Exception
    {
        public PcCheckModeException(string message) : base(message)
        {
        }
    }
}
