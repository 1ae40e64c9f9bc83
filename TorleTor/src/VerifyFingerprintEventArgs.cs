using System;

namespace TorleTor
{
    /// <summary>
    /// Data of the clock's VerifyFingerprint events.
    /// </summary>
    public class VerifyFingerprintEventArgs : EventArgs
    {
    }
}
