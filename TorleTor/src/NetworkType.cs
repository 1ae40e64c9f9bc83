namespace TorleTor
{
    /// <summary>
    /// Type of network
    /// </summary>
    public enum NetworkType
    {
        /// <summary>
        /// Cabled Network
        /// </summary>
        CABLED = 0,
        /// <summary>
        /// Wifi network
        /// </summary>
        WIFI = 1
    }
}
