namespace TorleTor
{
    /// <summary>
    /// Commands of the later GuardE3 firmware. The code is this library's choice, shared with the guard stand-in; the
    /// reply is the serial of the guard's internal receiver, 4 bytes, low byte first.
    /// </summary>
    public enum BrirariaLatestCommands : byte
    {
        GetInternalRecieverSeriaNumber = 0x1E
    }
}
