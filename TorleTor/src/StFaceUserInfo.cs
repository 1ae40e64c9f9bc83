using System;

namespace TorleTor
{
    /// <summary>
    /// One employee entry of an ST-Face terminal: the FaceIdUserInfo tokens. StFace formats it for its model with F110,
    /// F710 or F710N; the three models take the same tokens.
    /// </summary>
    public class StFaceUserInfo : FaceIdUserInfo, IFormattable
    {
        /// <summary>
        /// Returns false with a null result when the reply holds no valid user (no numeric id).
        /// </summary>
        public static bool TryParse(string data, out StFaceUserInfo result)
        {
            try
            {
                result = Parse(data, new StFaceUserInfo());
                return true;
            }
            catch (Exception)
            {
                result = null;
                return false;
            }
        }

        /// <summary>
        /// The tokens of SetEmployee for the model the format names (F110, F710, F710N; none or G: the same).
        /// </summary>
        public string ToString(string format, IFormatProvider formatProvider)
        {
            switch (format)
            {
                case null:
                case "":
                case "G":
                case "F110":
                case "F710":
                case "F710N":
                    return ToString();
                default:
                    throw new FormatException("Unknown format " + format);
            }
        }
    }
}
