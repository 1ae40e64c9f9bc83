namespace TorleTor
{
    /// <summary>
    /// Size of the photos the clock camera takes (CameraImageSize parameter); the code names none of its values.
    /// </summary>
    public enum CameraImageSize
    {
    }
}
