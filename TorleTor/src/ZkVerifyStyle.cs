/*
 * Verify style codes; most run from 128 to 148.
 */
namespace TorleTor
{
    public enum ZkVerifyStyle
    {
        FaceOrPasswordOrCard = 0,
        FaceOrFingerPrintOrPasswordOrCard = 128,
        FingerPrintOnly = 129,
        UserIdOnly = 130,
        Password = 131,
        CardOnly = 132,
        FingerPrintOrPassword = 133,
        FingerPrintOrCard = 134,
        PasswordOrCard=  135,
        /// <summary>
        /// This shares 135 with PasswordOrCard, so the two members are equal and converting 135
        /// back yields a single name.
        /// </summary>
        FaceAndCardAndPassword =135,
        UserIdAndFingerPrint = 136,
        FingerPrintAndPassword = 137,
        FingerPrintAndCard = 138,
        PasswordAndCard = 139,
        FingerPrintAndPasswordAndCard = 140,
        UserIdAndFingerPrintAndPassWord = 141,
        FingerPrintAndCardnumberOrUserId = 142,
        FaceOnly = 143,
        FaceAndFingerPrint = 144,
        FaceAndPassword = 145,
        FaceAndCard = 146,
        FaceAndFingerPrintAndCard = 147,
        FingerPrintAndFaceAndPassword =148,
        /// <summary>
        /// This equals FaceOrFingerPrintOrPasswordOrCard at 128, so a switch cannot list both as
        /// separate cases.
        /// </summary>
        PalmveinAndFingerPrintAndCard = 128
    }
}
