using System;

namespace TorleTor
{
    /// <summary>
    /// Thrown when the modem is not found or the call does not connect (no dial tone, no carrier, busy, timeout, canceled).
    /// </summary>
    public class ModemException : Exception
    {
        public ModemException(string message) : base(message)
        {
        }
    }
}
