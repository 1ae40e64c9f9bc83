namespace TorleTor
{
    /// <summary>
    /// Card reader of the clock, as the clock numbers it (CardType parameter).
    /// </summary>
    public enum CardType
    {
        Contactless = 0,
        Mifare = 1,
        Magnet = 2,
        Barcode = 3
    }
}
