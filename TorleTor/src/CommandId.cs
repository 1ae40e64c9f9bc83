namespace TorleTor
{
    /// <summary>
    /// Command bytes of the GuardE3's event memory. GetRecord, BulkGetEvent and IncrementPointer are the device's own;
    /// SearchEvent (the date as DateTimeToBytesNewGuardE3 gives it; the reply is the index, 2 bytes, FF FF for none) is
    /// this library's choice, shared with the guard stand-in.
    /// </summary>
    public enum CommandId : byte
    {
        GetRecord = 0x20,
        SearchEvent = 0x21,
        BulkGetEvent = 0x22,
        IncrementPointer = 0x23
    }
}
