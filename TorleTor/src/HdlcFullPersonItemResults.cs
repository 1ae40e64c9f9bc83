namespace TorleTor
{
    /// <summary>
    /// The one-byte result of sending a whole person (user, templates, images) to a clock.
    /// </summary>
    public enum HdlcFullPersonItemResults
    {
        Success = 0,
        Error = 1
    }
}
