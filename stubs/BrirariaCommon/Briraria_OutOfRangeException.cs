// Stand-in for the outside library BrirariaCommon: the one exception TorleTor throws (a value out of its allowed range).
using System;

namespace BrirariaCommon
{
    public class Briraria_OutOfRangeException : Exception
    {
        public Briraria_OutOfRangeException(string message) : base(message)
        {
        }
    }
}
