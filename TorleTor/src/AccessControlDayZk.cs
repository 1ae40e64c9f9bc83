namespace TorleTor
{
    /// <summary>
    /// A day of a time zone of a ZK-type face terminal, as FaceDevice.GetTimeZoneInfo lists them.
    /// </summary>
    public class AccessControlDayZk
    {
    }
}
