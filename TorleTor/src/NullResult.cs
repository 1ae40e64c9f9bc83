using System;

namespace TorleTor
{
    /// <summary>
    /// Thrown when a device gives no result where one is needed.
    /// </summary>
    public class NullResult : Exception
    {
        public NullResult() : base()
        {
        }
    }
}
