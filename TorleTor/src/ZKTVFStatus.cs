/*
 * Status item keys; the unset members count up from 1.
 */
namespace TorleTor
{
    public enum ZKTVFStatus
    {
        NumberOfAdministrators = 1,
        /// <summary>
        /// NumberOfRegisteredUsers is 2, and the implicit run ends with
        /// ResidualAttendanceRecordCapacity at 12.
        /// </summary>
        NumberOfRegisteredUsers,
        NumberOfFingerprintTemplatesInDevice,
        NumberOfPasswords,
        NumberOfOperationRecords,
        NumberOfAttendanceRecords,
        FingerprintTemplateCapacity,
        UserCapacity,
        AttendanceRecordCapacity,
        ResidualFingerprintTemplateCapacity,
        ResidualUserCapacity,
        ResidualAttendanceRecordCapacity,
        /// <summary>
        /// The face counters jump to 21 and 22, leaving 13 to 20 unused.
        /// </summary>
        NumberOfFaces = 21,
        FaceCapacity = 22
    }
}
