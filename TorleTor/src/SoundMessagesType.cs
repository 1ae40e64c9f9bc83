using System;

namespace TorleTor
{
    /// <summary>
    /// Device sound level
    /// </summary>
    [Serializable]
    public enum SoundMessagesType
    {
        /// <summary>
        /// no voise output
        /// </summary>
        InActive = 0,
        /// <summary>
        /// power output
        /// </summary>
        Loud = 1,
        /// <summary>
        /// middle output
        /// </summary>
        Middle = 2,
        /// <summary>
        /// Weak output
        /// </summary>
        Weak = 3,
        /// <summary>
        /// output without voice
        /// </summary>
        NoSound = 4
    }
}
