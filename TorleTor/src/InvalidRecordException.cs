/*
 * Exception that stores the rejected raw record text in its Data dictionary.
 */
using System;

namespace TorleTor
{
    public class InvalidRecordException : Exception
    {
        /// <summary>
        /// No message is passed to the base, so Message is the default; read the raw text from
        /// Data["RecordRawData"].
        /// </summary>
        public InvalidRecordException(string RawData) => Data.Add("RecordRawData", RawData);
    }
}
