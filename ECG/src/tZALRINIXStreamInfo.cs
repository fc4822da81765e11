using System;
using System.Runtime.InteropServices;

namespace ECG
{
    /// <summary>
    /// One module packet for the native decoder: the 19 payload bytes in, the two flag bytes and 8 lead codes out.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct tZALRINIXStreamInfo
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 19)]
        public byte[] stream;
        public byte flag1;
        public byte flag2;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public UInt16[] lead;
    }
}
