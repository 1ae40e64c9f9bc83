/*
 * Enroll status values 0 to 4, with NotStartedRemoteEnroll last at 4.
 */
namespace TorleTor
{
    public enum StESeyeEnrollStatusMode
    {
        EnrollStatusNone = 0,
        EnrollStatusSuccess,
        EnrollStatusFailed,
        EnrollStatusProgress,
        NotStartedRemoteEnroll
    }
}
