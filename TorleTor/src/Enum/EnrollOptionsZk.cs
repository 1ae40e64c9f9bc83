namespace TorleTor.Enum
{
    /// <summary>
    /// possible option for enroll selection type
    /// </summary>
    public enum EnrollOptionsZk
    {
        /// <summary>
        /// enroll new id for user
        /// </summary>
        Add_New = 1,
        /// <summary>
        /// Auto_ID has the value 2.
        /// </summary>
        Auto_ID=2,
        /// <summary>
        /// all ready exist user, enroll new fingerprint for old id
        /// </summary>
        Check_ID=3,
        /// <summary>
        /// enroll duress finger for any exist user
        /// </summary>
        CHECK_FINGER=4,
        /// <summary>
        /// enroll duress finger for any exist or new user
        /// </summary>
        CHECK_FINGER_AUTO_ID=5,
        /// <summary>
        /// enroll user as duress user
        /// </summary>
        ADD_DURESS=6,
        /// <summary>
        /// Continue is 7, the highest option. A new option should use 8 or above.
        /// </summary>
        Continue=7


    }
}
