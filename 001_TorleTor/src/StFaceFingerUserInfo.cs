namespace TorleTor
{
    /// <summary>
    /// One user of a face and finger terminal (FaceFingerDevice): the face terminal's user tokens.
    /// </summary>
    public class StFaceFingerUserInfo : StFaceUserInfo
    {
    }
}
