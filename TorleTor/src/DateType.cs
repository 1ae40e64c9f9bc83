namespace TorleTor
{
    /// <summary>
    /// The calendar a device keeps its dates in. Solar and Persian are the same calendar; Solar must stay 0.
    /// </summary>
    public enum DateType
    {
        Solar = 0,
        Christian = 1,
        Persian = 2
    }
}
