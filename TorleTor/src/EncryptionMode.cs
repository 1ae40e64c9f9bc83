namespace TorleTor
{
    /// <summary>
    /// Encryption of the HDLC payload; sent in the session request as 0 (None) or 1 (any other).
    /// </summary>
    public enum EncryptionMode
    {
        None,
        Aes
    }
}
