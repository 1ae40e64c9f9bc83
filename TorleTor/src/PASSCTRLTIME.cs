/*
 * Fixed seven-entry PASSTIME array, marshalled inline, so the array must hold exactly seven items.
 */
using System.Runtime.InteropServices;

namespace TorleTor
{
    internal struct PASSCTRLTIME
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
        public PASSTIME[] PassCtrlTime;
    }
}
