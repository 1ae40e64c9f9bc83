using System.Collections.Generic;

namespace TorleTor
{
    /// <summary>
    /// User management for face-recognition terminals, with users keyed by a long id.
    /// </summary>
    public interface IFaceDevice
    {
        /// <summary>
        /// Gets the user info
        /// </summary>
        /// <param name="userId">User ID</param>
        /// <returns>User info</returns>
        StFaceUserInfo GetUserInfo(long userId);

        /// <summary>
        /// Gets the device capacity
        /// </summary>
        /// <returns>Device capacity</returns>
        int GetDeviceCapacity();

        /// <summary>
        /// Gets the user list for the device
        /// </summary>
        /// <returns>User list</returns>
        List<StFaceUserInfo> GetUserList();

        /// <summary>
        /// Deletes all users in the device
        /// </summary>
        /// <returns>Result of operation</returns>
        bool DeleteAllUsers();

        /// <summary>
        /// Deletes specified user fro the device
        /// </summary>
        /// <param name="userId">User id to delete</param>
        /// <returns>Result of operation</returns>
        bool DeleteUser(long userId);

        /// <summary>
        /// Sets the user info
        /// </summary>
        /// <param name="userInfo">User info to set</param>
        /// <returns>Result of operation</returns>
        bool SetUserInfo(StFaceUserInfo userInfo);
    }
}
