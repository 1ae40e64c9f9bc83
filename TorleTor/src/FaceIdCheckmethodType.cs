using System;

namespace TorleTor
{
    /// <summary>
    /// How a face terminal checks a user; the terminals write it as words joined by '&amp;' (card&amp;face&amp;photo).
    /// </summary>
    [Flags]
    public enum FaceIdCheckmethodType
    {
        None = 0,
        Card = 1,
        Face = 2,
        Photo = 4,
        FingerPrint = 8,
        Palm = 16,
        Password = 32,
        FingerPrintAndCard = FingerPrint | Card
    }
}
