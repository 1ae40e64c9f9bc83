namespace TorleTor
{
    /// <summary>
    /// The model of a face (or face and finger) terminal; StFace tells its models by their firmware edition.
    /// </summary>
    public enum StFaceType
    {
        Unknown,
        StFace710,
        StFace710N,
        StFace110,
        EClock_E500,
        EClock_E512
    }
}
