namespace TorleTor
{
    /// <summary>
    /// Fingerprint module of the Fuge clocks. The clock waits longer for it (Clock.StShineUsers.cs), but no module of this
    /// kind is implemented here.
    /// </summary>
    public abstract class FugeSensor : Sensor
    {
    }
}
