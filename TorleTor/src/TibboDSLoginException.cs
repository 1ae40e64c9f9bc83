using System;

namespace TorleTor
{
    /// <summary>
    /// Thrown when a Tibbo device server refuses the password of its data channel.
    /// </summary>
    public class TibboDSLoginException : Exception
    {
        public TibboDSLoginException() : base()
        {
        }
    }
}
