using System;
using System.Globalization;

namespace TorleTor
{
    /// <summary>
    /// One record of a face (or face and finger) terminal: a clock record with the user's name and how the user was
    /// checked.
    /// </summary>
    public class FaceIdRecord : ClockRecord
    {
        public string UserName { get; set; }
        public FaceIdCheckmethodType FaceIdCheckmethodType { get; set; }

        /// <summary>
        /// Parses one record of a GetRecord reply: time="yyyy-MM-dd HH:mm:ss" (a year up to 1800 is Persian) id="7"
        /// name="..." check_type="card&amp;face" (words card, face, photo, finger, palm, password). Card and FingerPrint
        /// tell a card or finger check, Camera a face or photo one. RecType1, RecType2 and RawData are those of
        /// UpdateRecTypesAndRawData(false).
        /// </summary>
        /// <exception cref="FormatException">the id or time is missing or not valid</exception>
        public static FaceIdRecord Parse(string data)
        {
            var record = new FaceIdRecord
            {
                ID = long.Parse(FaceIdUtilities.ExtractTokenData(data, "id"), NumberStyles.None, CultureInfo.InvariantCulture),
                DateTime = FaceIdUtilities.ConvertToDateTime(FaceIdUtilities.ExtractTokenData(data, "time")),
                UserName = FaceIdUtilities.ExtractTokenData(data, "name"),
                IOType = IOType.None
            };
            var checkType = FaceIdUtilities.ExtractTokenData(data, "check_type").Split('&');
            var words = new[] { "card", "face", "photo", "finger", "palm", "password" };
            for (int i = 0; i < words.Length; i++)
                if (Array.IndexOf(checkType, words[i]) >= 0)
                    record.FaceIdCheckmethodType |= (FaceIdCheckmethodType)(1 << i);
            record.Card = (record.FaceIdCheckmethodType & FaceIdCheckmethodType.Card) != 0;
            record.FingerPrint = (record.FaceIdCheckmethodType & FaceIdCheckmethodType.FingerPrint) != 0;
            record.Camera = (record.FaceIdCheckmethodType & (FaceIdCheckmethodType.Face | FaceIdCheckmethodType.Photo)) != 0;
            record.UpdateRecTypesAndRawData(false);
            return record;
        }

        /// <summary>
        /// Parse that gives false and a null record instead of throwing.
        /// </summary>
        public static bool TryParse(string data, out FaceIdRecord record)
        {
            try
            {
                record = Parse(data);
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentException || ex is IndexOutOfRangeException)
            {
                record = null;
                return false;
            }
        }

        /// <summary>
        /// Writes the record's flags as the record types of the clocks' text records, and RawData as such a record (with
        /// the Gregorian date), so that it reads back like a clock's. The R2 layout (isR2): ten-digit ID, yyMMddHHmm,
        /// RecType1 = the decimal of the type bits (4 finger print, 2 mission, 1 leave), RecType2 = 01 enter, 02 exit,
        /// then 'X'. Otherwise "A00000" + ID + "X" + hhmm MMdd weekday yy "000", RecType1 = the absence type digit and the
        /// type bits, RecType2 = 03 enter, 02 exit; 00 when neither.
        /// </summary>
        public void UpdateRecTypesAndRawData(bool isR2)
        {
            int types = (FingerPrint ? 4 : 0) | (IsMission ? 2 : 0) | (IsLeaveOfAbsence ? 1 : 0);
            RecType1 = isR2 ? types.ToString("D2") : (AbsenceType % 10).ToString() + types;
            RecType2 = IOType == IOType.Exit ? "02" : IOType == IOType.Enter ? (isR2 ? "01" : "03") : "00";
            var c = CultureInfo.InvariantCulture;
            RawData = isR2 ? ID.ToString("D10") + DateTime.ToString("yyMMddHHmm", c) + RecType1 + RecType2 + "X"
                           : "A00000" + ID + "X" + DateTime.ToString("HHmmMMdd", c) + ((int)DateTime.DayOfWeek + 1) + DateTime.ToString("yy", c) + "000" + RecType1 + RecType2;
        }
    }
}
