using TorleTor.Enum;

namespace TorleTor
{
    /// <summary>
    /// Enroll options of all sensors; the values are those of <see cref="EnrollOptionsZk"/>, so the ZK
    /// sensors take them over by a cast.
    /// </summary>
    public enum EnrollOptions
    {
        None = 0,
        Add_New = EnrollOptionsZk.Add_New,
        Auto_ID = EnrollOptionsZk.Auto_ID,
        Check_ID = EnrollOptionsZk.Check_ID,
        Check_Finger = EnrollOptionsZk.CHECK_FINGER,
        Check_Finger_Auto_ID = EnrollOptionsZk.CHECK_FINGER_AUTO_ID,
        Add_Duress = EnrollOptionsZk.ADD_DURESS,
        Continue = EnrollOptionsZk.Continue
    }

    public static class EnrollOptionsExtensions
    {
        public static EnrollOptionsZk ToEnrollOptionsZk(this EnrollOptions enrollOption)
        {
            return (EnrollOptionsZk)enrollOption;
        }
    }
}
