namespace TorleTor
{
    /// <summary>
    /// How the contactless reader gives the card number (ContactlessMode parameter).
    /// </summary>
    public enum ContactlessMode
    {
        Decimal = 0,
        Hexadecimal = 1
    }
}
