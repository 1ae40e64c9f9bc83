/*
 * Three-byte user pass ID, marshalled inline with a fixed length of three.
 */
using System.Runtime.InteropServices;

namespace TorleTor
{
    internal struct USERPASSINFO
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] UserPassID;
    }
}
