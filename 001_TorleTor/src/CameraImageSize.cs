namespace TorleTor
{
    /// <summary>
    /// Size of the photos the clock camera takes (CameraImageSize parameter).
    /// </summary>
    public enum CameraImageSize
    {
        Small = 0,
        Medium = 1,
        Large = 2
    }
}
