namespace TorleTor
{
    public enum TransportProtocolMode
    {
        /// <summary>
        /// UDP protocol mode
        /// </summary>
        UDP = 0,
        /// <summary>
        /// TCP protocol mode
        /// </summary>
        TCP = 1
    }
}
