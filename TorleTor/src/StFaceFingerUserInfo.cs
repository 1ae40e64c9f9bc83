using System;
using System.Collections.Generic;
using System.Text;

namespace TorleTor
{
    /// <summary>
    /// One user of a face and finger terminal (FaceFingerDevice): the face terminal's user tokens, and the fingerprint
    /// templates as finger_N="base64" tokens (N the finger, 0-9).
    /// </summary>
    public class StFaceFingerUserInfo : StFaceUserInfo
    {
        public SortedDictionary<int, string> FingerData { get; set; } = new SortedDictionary<int, string>();

        /// <summary>
        /// Returns false with a null result when the reply holds no valid user (no numeric id).
        /// </summary>
        public static bool TryParse(string data, out StFaceFingerUserInfo result)
        {
            try
            {
                result = Parse(data, new StFaceFingerUserInfo());
                for (int finger = 0; finger < 10; finger++)
                {
                    var template = FaceIdUtilities.ExtractTokenData(data, "finger_" + finger);
                    if (template != string.Empty)
                        result.FingerData[finger] = template;
                }
                return true;
            }
            catch (Exception)
            {
                result = null;
                return false;
            }
        }

        public override string ToString()
        {
            var s = new StringBuilder(base.ToString());
            foreach (var template in FingerData)
                s.Append("\r\nfinger_" + template.Key + "=\"" + template.Value + "\"");
            return s.ToString();
        }
    }
}
