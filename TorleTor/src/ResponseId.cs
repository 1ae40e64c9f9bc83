namespace TorleTor
{
    /// <summary>
    /// The one-byte reply of the GuardE3 to IncrementPointer and SetDateTime.
    /// </summary>
    public enum ResponseId : byte
    {
        Failed = 0x00,
        Success = 0x01
    }
}
