/*
 * Pairs a short index with a long code, set directly or through the two-argument constructor.
 */
namespace TorleTor
{
    public class AccessControlUserIdData
    {
        public short Index { get; set; }
        public long Code { get; set; }
        public AccessControlUserIdData()
        {
        }

        public AccessControlUserIdData(short index, long code)
        {
            Index = index;
            Code = code;
        }
    }
}
