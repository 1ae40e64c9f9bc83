using System;

namespace TorleTor
{
    /// <summary>
    /// Thrown when the POS device refuses a command because its service menu is open.
    /// </summary>
    public class PosDeviceServiceIsOpenException : Exception
    {
        public PosDeviceServiceIsOpenException(string message) : base(message)
        {
        }
    }
}
