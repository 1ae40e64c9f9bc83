namespace TorleTor
{
    /// <summary>
    /// The clock's card reader, as the clock numbers it (CardType parameter); the code names none of its values.
    /// </summary>
    public enum CardType
    {
    }
}
