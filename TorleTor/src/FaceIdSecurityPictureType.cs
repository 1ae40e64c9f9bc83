namespace TorleTor
{
    /// <summary>
    /// The pictures a face terminal keeps: of a successful check (face), a failed one (photo), or a card check (card).
    /// </summary>
    public enum FaceIdSecurityPictureType
    {
        Success,
        Fail,
        Card
    }
}
