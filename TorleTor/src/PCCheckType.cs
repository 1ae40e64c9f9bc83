/*
 * PC check behaviours numbered 0 to 2: record anyway, inhibit recording, send online.
 */
namespace TorleTor
{
    public enum PCCheckType
    {
        RecordAnyway = 0,
        InhibitRecording,
        SendOnline
    }
}
