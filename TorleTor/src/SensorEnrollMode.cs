namespace TorleTor
{
    public enum SensorEnrollMode
    {
        /// <summary>
        /// TwoTimeWith2Request is 50, which is 0x32, following 0x31 in sequence.
        /// </summary>
        OneTime = 0x30,
        TwoTime = 0x31,
        TwoTimeWith2Request = 50,
        TwoTemplates = 0x41,
        TwoTemplatesWith2Request = 0x42,
        /// <summary>
        /// Read back before the module reports its mode (parameter 101).
        /// </summary>
        None = 0
    }
}
