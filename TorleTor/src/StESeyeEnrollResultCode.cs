/*
 * Enroll result codes with implicit values 0 to 9; Success is 8 and Unkown is 9.
 */
namespace TorleTor
{
    public enum StESeyeEnrollResultCode
    {
        MenuProcessing,
        InvalidBackup,
        EnrollNumberError,
        FaceAlreadyEnrolled,
        FPAllEnrolled,
        CardAlreadyEnrolled,
        DatabaseFull,
        RemoteEnrollAlreadyStarted,
        Success,
        Unkown
    }
}
