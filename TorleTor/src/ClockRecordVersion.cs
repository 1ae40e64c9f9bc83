namespace TorleTor
{
    /// <summary>
    /// Layout of a clock record: Ver2 records (ST-PRO R2) carry a camera flag, and have a photo only when it is set.
    /// </summary>
    public enum ClockRecordVersion
    {
        Ver1 = 0,
        Ver2 = 1
    }
}
