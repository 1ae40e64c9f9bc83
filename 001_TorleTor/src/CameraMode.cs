namespace TorleTor
{
    /// <summary>
    /// When the clock camera takes a photo (CameraMode parameter).
    /// </summary>
    public enum CameraMode
    {
        OnRecord = 0,
        Always = 1
    }
}
