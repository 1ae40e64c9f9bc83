using System;

namespace TorleTor.Exceptions
{
    /// <summary>
    /// Thrown when a device asks for a login before it answers.
    /// </summary>
    public class DeviceLoginExeption : Exception
    {
        public DeviceLoginExeption(string message) : base(message)
        {
        }
    }
}
