using System;
using System.Collections.Generic;

namespace TorleTor
{

    /// <summary>
    /// Represents serched User in sensor. کاربری که در دستگاه مدیریت اثر انگشت جستجو شده
    /// </summary>
    public struct SensorUser
    {
        /// <summary>
        /// Unique ID of the User. شماره های منحصر به فرد هر کاربر
        /// </summary>
        public int UserId;
        /// <summary>
        /// User security level in sensor. میزان امنیتی کاربر در دستگاه مدیریت اثر انگشت
        /// </summary>
        public byte SecurityLevel;
        /// <summary>
        /// Is the user a User Duress. آیا کاربر مورد نظر اجبار است؟
        /// </summary>
        public byte Duress;
        /// <summary>
        /// Type of authentication of specific user. نوع حداقل کار هایی که کاربر موظف به انجام نا آن ها می باشد.
        /// </summary>
        public byte AuthenticationMode;
        /// <summary>
        /// Administration level of the user. سطح دسترسی ادمین کاربر مورد نظر
        /// </summary>
        public byte AdministrationLevel;

        public byte SubID;

        public List<int> SubIds;

        /// <summary>
        /// Number of templates per user.
        /// </summary>
        public int TemplateCount;

        /// <summary>
        /// SensorTyoe.
        /// درست نشان می دهد که از دستگاه از خانواده هانیول است
        /// و غلط نشان می دهدکه از خانواده زد کی می باشد
        /// </summary>
        public ProtocolType SensorType;

        public override string ToString()
        {
            return String.Format("Code:{0} - SubId:{1}", UserId, SubID);
        }
    }

    public struct ElitSensorUser
    {
        /// <summary>
        /// Unique ID of the User. شماره های منحصر به فرد هر کاربر
        /// </summary>
        public long UserId;
        /// <summary>
        /// User security level in sensor. میزان امنیتی کاربر در دستگاه مدیریت اثر انگشت
        /// </summary>
        public byte SecurityLevel;
        /// <summary>
        /// Is the user a User Duress. آیا کاربر مورد نظر اجبار است؟
        /// </summary>
        public byte Duress;
        /// <summary>
        /// Type of authentication of specific user. نوع حداقل کار هایی که کاربر موظف به انجام نا آن ها می باشد.
        /// </summary>
        public byte AuthenticationMode;
        /// <summary>
        /// Administration level of the user. سطح دسترسی ادمین کاربر مورد نظر
        /// </summary>
        public byte AdministrationLevel;

        /// <summary>
        /// 
        /// آی دی ما برای هر کاربر است
        /// </summary>
        public byte SubID;

        public List<int> SubIds;


        /// <summary>
        /// Number of templates per user.
        /// </summary>
        public int TemplateCount;


        /// <summary>
        /// SensorTyoe.
        /// درست نشان می دهد که از دستگاه از خانواده هانیول است
        /// و غلط نشان می دهدکه از خانواده زد کی می باشد
        /// </summary>
        public ProtocolType SensorType;


        /// <summary>
        /// 
        /// صورت صورت استفاده می شود ان در  SA700 این پراپرتی مخصوص دستگاه
        /// </summary>
        public bool IsFace;


        public override string ToString()
        {
            return String.Format("Code:{0} - SubId:{1}", UserId, SubID);
        }
    }


    /// <summary>
    /// Represents serched User in sensor. کاربری که در دستگاه مدیریت اثر انگشت جستجو شده
    /// </summary>
    public class SensorUserZk
    {
        /// <summary>
        /// Each user entry in the device dump takes 28 bytes; only offsets 0..1 and 3..5 are read.
        /// </summary>
        public const int Length = 28;

        /// <summary>
        /// Unique ID of the User. شماره های منحصر به فرد هر کاربر
        /// </summary>
        public int UserId;
        public byte[] ByteUserId { get; set; }

        public byte ByteUserPremission { get; set; }

        public byte ByteFingerPrintCount { get; set; }
        /// <summary>
        /// Number of templates per user.
        /// </summary>
        public int TemplateCount;

        public byte ByteSubIds { get; set; }
        public List<int> SubIds;

        public byte BytePin2 { get; set; }
        public byte ByteUserName { get; set; }
        public byte BytePassword { get; set; }
        public byte ByteCardId { get; set; }

        public byte[] GetBytes()
        {
            var returnArray = new byte[Length];

            // Only the low 16 bits of UserId are written; the other 26 bytes stay zero.
            var userIdArray = BitConverter.GetBytes(UserId);
            returnArray[0] = userIdArray[0];
            returnArray[1] = userIdArray[1];
            return returnArray;
        }

        /// <summary>
        /// The two bytes form a 16-bit mask, read low byte first. Each set bit n, counting from 0,
        /// adds slot n+1. For example, 05 00 gives slots 1 and 3.
        /// </summary>
        private static List<int> GetSubIds(byte[] input)
        {
            var returnSubIds = new List<int>();
            var one = input[0].ToString("X");
            var two = input[1].ToString("X");
            // Each nibble string is padded to 8 bits; the higher byte goes first, so after
            // reversing, index 0 is bit 0 of the first byte.
            string tempInput = HexToBinary(two).PadLeft(8, '0') + HexToBinary(one).PadLeft(8, '0');
            tempInput = ReverseString(tempInput);
            for (int i = 0; i < tempInput.Length; i++)
            {
                if (tempInput[i].Equals('1'))
                    returnSubIds.Add(i + 1);
            }
            return returnSubIds;
        }

        private static string HexToBinary(string hexValue)
        {
            // ToString("X") gives at most two hex digits, so only bytes[0] matters, and the
            // padding here brings the bits up to at least 4.
            ulong v = ulong.Parse(hexValue, System.Globalization.NumberStyles.HexNumber);
            byte[] bytes = BitConverter.GetBytes(v);
            var returnvalue = string.Empty;
            returnvalue += Convert.ToString(bytes[0], 2);
            var fixer = string.Empty;
            if (returnvalue.Length < 4)
            {
                for (int i = 0; i < (4 - returnvalue.Length); i++)
                {
                    fixer += "0";
                }
            }
            returnvalue = fixer + returnvalue;
            return returnvalue;
        }

        private static string ReverseString(string input)
        {
            var placeHolder = string.Empty;
            // Pads to 4 characters; the 16-character input from GetSubIds is never padded.
            if (input.Length < 4)
            {
                for (int i = 0; i < (4 - input.Length); i++)
                    placeHolder += "0";
                input = placeHolder + input;
            }
            var returnString = string.Empty;
            for (int i = input.Length - 1; i > -1; i--)
            {
                returnString += input[i];
            }
            return returnString;
        }
        public static List<SensorUserZk> GetUsers(byte[] userBytes)
        {
            var returnList = new List<SensorUserZk>();
            // A trailing partial entry of fewer than 28 bytes is skipped; an empty array gives an
            // empty list.
            for (var i = 0; i <= userBytes.Length - Length; i += Length)
            {
                if (i > userBytes.Length)
                {
                    break;
                }
                var id = new byte[4];
                id[0] = userBytes[i];
                id[1] = userBytes[i + 1];
                // The ID is a 16-bit little-endian value from bytes 0..1, with the upper bytes
                // forced to zero, so it lies in the range 0..65535.
                var userId = BitConverter.ToInt32(id, 0);
                // Byte 3 holds the template count; byte 2 is not read.
                var templateCount = Convert.ToInt32(userBytes[i + 3]);
                var subIds = GetSubIds(new byte[] { userBytes[i + 4], userBytes[i + 5] });
                var sensorUserZk = new SensorUserZk
                {
                    UserId = userId,
                    TemplateCount = templateCount,
                    SubIds = subIds
                };
                returnList.Add(sensorUserZk);
            }
            return returnList;
        }

        public static List<SensorUser> GetUsersAsSensorUser(byte[] userBytes)
        {
            var returnList = new List<SensorUser>();
            for (var i = 0; i <= userBytes.Length - Length; i += Length)
            {
                if (i > userBytes.Length)
                {
                    break;
                }
                var id = new byte[4];
                id[0] = userBytes[i];
                id[1] = userBytes[i + 1];
                var userId = BitConverter.ToInt32(id, 0);
                var templateCount = Convert.ToInt32(userBytes[i + 3]);
                var subIds = GetSubIds(new byte[] { userBytes[i + 4], userBytes[i + 5] });
                var sensorUser = new SensorUser
                {
                    UserId = userId,
                    SubIds = subIds,
                    TemplateCount = templateCount,
                    SensorType = ProtocolType.Zk
                };
                // Entries whose ID is 0 are left out here, unlike in GetUsers.
                if (userId != 0)
                    returnList.Add(sensorUser);
            }

            return returnList;

        }
    }
}
