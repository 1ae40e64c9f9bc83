namespace TorleTor
{
    /// <summary>
    /// possible values of Image format
    /// </summary>
    public enum ImageFormat
    {
        /// <summary>
        /// The values are device codes, not ordinals; Unknown (0) stands for any unrecognised code.
        /// </summary>
        Gray = 48,
        Binary = 49,
        Gray4Bit = 50,
        Unknown = 0
    }
}
