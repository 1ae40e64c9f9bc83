using System;

namespace TorleTor
{
    /// <summary>
    /// Thrown when a record is asked for while the device holds none.
    /// </summary>
    public class HardwareIsEmptyException : Exception
    {
        public HardwareIsEmptyException() : base()
        {
        }
    }
}
