namespace TorleTor
{
    /// <summary>
    /// Possible operation modes of st_eliteM Device
    /// </summary>
    public enum StEliteType
    {
        /// <summary>
        /// Generic model
        /// </summary>
        ST_EliteM,
        /// <summary>
        /// Slim model
        /// </summary>
        ST_EliteS,
        /// <summary>
        /// Durable Model
        /// </summary>
        ST_EliteF,
        /// <summary>
        /// Implicit values continue after ST_EliteF, so ST_EliteH1 is 3 and ST_EliteH2 is 4. Adding
        /// a member above these shifts them.
        /// </summary>
        ST_EliteH1,
        ST_EliteH2
    }
}
