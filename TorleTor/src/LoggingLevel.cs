using System;

namespace TorleTor
{
    /// <summary>
    /// Marked serializable so a stored level survives reordering only if the numeric values stay
    /// fixed.
    /// </summary>
    [Serializable]
    public enum LoggingLevel
    {
        /// <summary>
        /// SDK is out of logging. No logging
        /// </summary>
        InActive = 0,
        /// <summary>
        /// Critical logging
        /// </summary>
        Critical,
        /// <summary>
        /// error logging
        /// </summary>
        Error,
        /// <summary>
        /// warning logging
        /// </summary>
        Warning,
        /// <summary>
        /// Infornmation logging
        /// </summary>
        Information,
        /// <summary>
        /// verbose level logging
        /// </summary>
        Verbose
    }
}
