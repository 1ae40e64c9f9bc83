using System;

namespace TorleTor
{
    /// <summary>
    /// Data of the clock's EnrollFingerprint events.
    /// </summary>
    public class EnrollFingerprintEventArgs : EventArgs
    {
    }
}
