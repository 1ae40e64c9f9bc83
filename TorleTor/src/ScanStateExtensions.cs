using TorleTor.Enum;

namespace TorleTor
{
    /// <summary>
    /// Converts between the Suprema scan states and the ZK ones. Both carry the same number for the same
    /// state, except the codes below; a code that has no counterpart keeps its number.
    /// </summary>
    public static class ScanStateExtensions
    {
        public static ScanStateZk ToScanStateZk(this ScanState scanState)
        {
            switch (scanState)
            {
                case ScanState.Time_Out: return ScanStateZk.Time_Out;
                case ScanState.Busy: return ScanStateZk.Busy;
                case ScanState.Locked: return ScanStateZk.Locked;
                default: return (ScanStateZk)scanState;
            }
        }
    }

    public static class ScanStateZkExtensions
    {
        public static ScanState ToScanState(this ScanStateZk scanStateZk)
        {
            switch (scanStateZk)
            {
                case ScanStateZk.Time_Out:
                case ScanStateZk.Time_Out2: return ScanState.Time_Out;
                case ScanStateZk.Busy: return ScanState.Busy;
                case ScanStateZk.Locked: return ScanState.Locked;
                default: return (ScanState)scanStateZk;
            }
        }
    }
}
