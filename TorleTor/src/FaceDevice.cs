/*
 * Declares the abstract operations a concrete device class must supply on top of Device. These
 * cover per-user read, write and delete keyed by a long id, whole-list retrieval, image transfer,
 * firmware update, serial number, and group and time-zone lookups. They also cover finger
 * enrollment and verification. Only SetAutoDateTime has a body here.
 */
namespace TorleTor
{
    using System.Collections.Generic;

    using TorleTor.Utilities;

    public abstract class FaceDevice : Device
    {
        public abstract StFaceUserInfo GetUserInfo(long userId);

        public abstract int GetDeviceCapacity();

        public abstract List<StFaceUserInfo> GetUserList();

        /// <summary>
        /// Hands the list back through the out parameter beside the bool, not as a Task, so the
        /// call returns only once the implementation has filled it.
        /// </summary>
        public abstract bool GetUserListAsync(out List<StFaceUserInfo> stFaceUserInfoList);

        public abstract int EnrolledFingerPrintCount { get; set; }

        public abstract bool DeleteAllUsers();

        public abstract bool DeleteUser(long userId);

        public abstract bool SetUserInfo(StFaceUserInfo userInfo);

        public abstract void SendImageToDevice(string personList, string filePath);

        public abstract void GetImageFromDevice(string personList, string path);

        public abstract bool GetIsItOldOrNot();

        public abstract StFaceType GetDeviceType();

        public abstract bool DeleteUserFaceTemplate(long perno, int fingerIndex);

        public abstract bool UpdateFirmware(string filePath);

        public abstract bool GetSerialNumber(out string serialNumber);

        public abstract int GetUserGroupIndex(long userId);

        public abstract bool SetUserGroupIndex(long userId, int userGroup);

        public abstract List<AccessControlDayZk> GetTimeZoneInfo(int timeZoneIndex);

        public abstract bool EnrollFinger(int personNo, int fingerNo);

        /// <summary>
        /// Both the int and long overloads are abstract, so every subclass must implement each of
        /// them.
        /// </summary>
        public abstract bool EnrollFinger(long personNo, int fingerNo);

        public abstract bool VerifyFinger(int personNo, int fingerNo);

        /// <summary>
        /// Touches no device member; the unfiltered catch turns any exception from the helper into
        /// false, so false covers both a reported and a thrown failure.
        /// </summary>
        public bool SetAutoDateTime(string formatedText)
        {
            try
            {
                return Helper.SetAutoDateTime(formatedText);
            }
            catch
            {
                return false;
            }
        }
    }
}
