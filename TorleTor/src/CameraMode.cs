namespace TorleTor
{
    /// <summary>
    /// When the clock camera takes a photo (CameraMode parameter); the code names none of its values.
    /// </summary>
    public enum CameraMode
    {
    }
}
