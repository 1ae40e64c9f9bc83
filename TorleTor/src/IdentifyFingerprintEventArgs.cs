using System;

namespace TorleTor
{
    /// <summary>
    /// Data of the clock's IdentifyFingerprint events.
    /// </summary>
    public class IdentifyFingerprintEventArgs : EventArgs
    {
    }
}
