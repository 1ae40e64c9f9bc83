using System;

namespace TorleTor
{
    /// <summary>
    /// Thrown when a fingerprint image from the sensor is not whole.
    /// </summary>
    public class InvalidSensorImageException : Exception
    {
        public InvalidSensorImageException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
