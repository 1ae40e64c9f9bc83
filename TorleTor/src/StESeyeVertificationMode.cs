/*
 * Verification modes; the first five implicit values run 0 to 4.
 */
namespace TorleTor
{
    public enum StESeyeVertificationMode
    {
        FPOrCardOrPWD = 0,
        FPAndCard,
        FPAndPWD,
        CardAndPWD,
        FPAndCardAndPWD,
        /// <summary>
        /// Values 5, 8 and 10 have no member; the face modes run 0x0B to 0x0F (11 to 15).
        /// </summary>
        FP = 0x06,
        Card = 0x07,
        IDAndPWD = 0x09,
        Face = 0x0B,
        FaceAndCard = 0x0C,
        FaceAndPWD= 0x0D,
        FaceAndCardAndPWD = 0x0E,
        FaceAndFP = 0x0F
    }
}
