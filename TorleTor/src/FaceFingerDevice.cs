/*
 * Declares the abstract contract for a device class on top of Device that handles finger, face and
 * palm templates. Beyond per-user and list operations, it adds batch-update control, a refresh
 * call, a user-only list fetch and a separate delete for each template kind. The MediaSupport
 * flags let TemplateFilterType name any mix of template kinds. Connected and UserName are plain
 * stored properties, and SetAutoDateTime is the only method with a body.
 */
namespace TorleTor
{
    using System;
    using System.Collections.Generic;

    using TorleTor.Utilities;

    public abstract class FaceFingerDevice : Device
    {
        /// <summary>
        /// Nullable, so null is a state distinct from every flag combination, including a value of
        /// zero.
        /// </summary>
        public abstract MediaSupport? TemplateFilterType { get; set; }

        public abstract int EnrolledFingerPrintCount { get; set; }

        public abstract StFaceFingerUserInfo GetUserInfo(long userId);

        public abstract int GetDeviceCapacity();

        public abstract List<StFaceFingerUserInfo> GetUserList();

        public abstract bool GetUserListAsync(out List<StFaceFingerUserInfo> stFaceUserInfoList);

        public abstract bool GetOnlyUserListAsync(out List<StFaceFingerUserInfo> stFaceUserInfoList);

        /// <summary>
        /// A plain stored flag that a device may override; nothing here updates it, so it
        /// reflects only what callers last assigned.
        /// </summary>
        public virtual bool Connected { get; set; }

        public abstract bool DeleteAllUsers();

        public abstract bool DeleteUser(long userId);

        public abstract bool SetUserInfo(StFaceFingerUserInfo userInfo);

        public abstract void SendImageToDevice(string personId, string path);

        public abstract void GetImageFromDevice(string personId, string path);

        public abstract bool GetIsItOldOrNot();

        public abstract StFaceType GetDeviceType();

        /// <summary>
        /// The three template-delete methods take identical parameters, and the index keeps the
        /// name fingerIndex even for the face and palm variants.
        /// </summary>
        public abstract bool DeleteUserFingerTemplate(long perno, int fingerIndex);

        public abstract bool DeleteUserFaceTemplate(long perno, int fingerIndex);

        public abstract bool DeleteUserPalmTemplate(long perno, int fingerIndex);

        public abstract bool UpdateFirmware(string filePath);

        public abstract bool GetSerialNumber(out string serialNumber);

        public abstract int GetUserGroupIndex(long userId);

        public abstract bool SetUserGroupIndex(long userId, int userGroup);

        public abstract List<AccessControlDayZk> GetTimeZoneInfo(int timeZoneIndex);

        public abstract bool ChangeDeviceAbility(bool Enable);

        /// <summary>
        /// Begin, End and Cancel are declared with no order enforced here; any pairing rule between
        /// them lives in the implementation.
        /// </summary>
        public abstract bool BeginBatchUpdate();

        public abstract bool EndBatchUpdate();

        public abstract bool CancelBatchUpdate();

        public abstract bool RefreshData();

        public abstract bool EnrollFinger(int personNo, int fingerNo);

        public abstract bool EnrollFinger(long personNo, int fingerNo);

        public abstract bool VerifyFinger(int personNo, int fingerNo);

        /// <summary>
        /// Starts as an empty string, so it is not null unless a caller assigns null.
        /// </summary>
        public string UserName { get; set; } = string.Empty;

        /// <summary>
        /// MediaSupport
        /// </summary>
        [Flags]
        public enum MediaSupport
        {
            FingerPrint = 1,

            FacePrint = 2,

            PalmPrint = 4
        }

        /// <summary>
        /// Same wrapper as in FaceDevice: the helper's result is passed through, and any exception
        /// it throws becomes false.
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
