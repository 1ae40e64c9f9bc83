namespace TorleTor
{
    /// <summary>
    /// The one-byte reply of the GuardE3 to GetRecord when no unread event is left.
    /// </summary>
    public enum NewGuardE3Response : byte
    {
        EmptyStatus = 0x02
    }
}
