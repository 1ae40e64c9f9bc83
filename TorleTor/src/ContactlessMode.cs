namespace TorleTor
{
    /// <summary>
    /// How the contactless reader gives the card number (ContactlessMode parameter); the code names none of its values.
    /// </summary>
    public enum ContactlessMode
    {
    }
}
