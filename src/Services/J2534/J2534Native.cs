/*
 * Declares the native surface for a J2534 pass-through driver: protocol, filter, ioctl and config
 * constants, the fixed-layout message struct, kernel32 loader imports and stdcall delegate types
 * for the driver exports. A caller can load the driver with LoadLibrary, look up each export with
 * GetProcAddress, bind it to the matching delegate, and pass PassThruMsg buffers through raw
 * pointers. The static constructor checks the struct size on first use of the class, so a layout
 * mismatch fails before any native call.
 */
using System;
using System.Runtime.InteropServices;

namespace LorleVo.Services.J2534;

/// <summary>P/Invoke for SAE J2534-1 PASS-THRU API 04.04 (32-bit Scanmatik driver on Win32).</summary>
internal static class J2534Native
{
    internal const string DefaultDll = "smj2534_0404_usb_sm3.dll";
    // J2534-1 §7 return codes.
    internal const int StatusNoError = 0;

    internal const uint Iso15765 = 6u; // ISO15765
    internal const uint FlowControlFilter = 3u; // FLOW_CONTROL_FILTER
    internal const uint Iso15765FramePad = 0x40u; // ISO15765_FRAME_PAD — device pads TX to 8 bytes.
    // J2534-1 §8.10: SET_CONFIG = 0x02, CLEAR_TX_BUFFER = 0x07, CLEAR_RX_BUFFER = 0x08.
    internal const uint IoctlSetConfig = 0x02u;
    internal const uint IoctlClearTx = 0x07u;
    internal const uint IoctlClearRx = 0x08u;
    internal const uint ParamLoopback = 3u; // LOOPBACK

    /// <summary>
    /// Pack = 1 with six 4-byte fields and the data buffer gives 24 + 4128 = 4152 bytes, the size
    /// the static constructor requires.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct PassThruMsg
    {
        public uint ProtocolID;
        public uint RxStatus;
        public uint TxFlags;
        public uint Timestamp;
        public uint DataSize;
        public uint ExtraDataIndex; // 32-bit unsigned — not a pointer (J2534-1 §9.3.2 table)
        public fixed byte Data[DataLength];

        /// <summary>
        /// Copies at most DataLength bytes, so a 5000-byte source is cut to 4128 and DataSize
        /// records 4128; bytes past n keep whatever the buffer already held.
        /// </summary>
        public unsafe void SetBytes(ReadOnlySpan<byte> src)
        {
            int n = src.Length;
            if (n > DataLength)
                n = DataLength;
            DataSize = (uint)n;
            fixed (byte* pDst = Data)
            {
                for (int i = 0; i < n; i++)
                    pDst[i] = src[i];
            }
        }

        /// <summary>
        /// Trusts DataSize only after clamping it, so a driver reporting more than DataLength still
        /// yields at most 4128 bytes.
        /// </summary>
        public unsafe byte[] CopyData()
        {
            int n = (int)DataSize;
            // A DataSize above int.MaxValue turns negative in the cast and is treated as empty.
            if (n < 0) n = 0;
            if (n > DataLength)
                n = DataLength;
            var arr = new byte[n];
            fixed (byte* pSrc = Data)
            {
                for (int i = 0; i < n; i++)
                    arr[i] = pSrc[i];
            }

            return arr;
        }
    }

    internal const int DataLength = 4128;

    /// <summary>
    /// Throwing here makes every later use of the class fail with a TypeInitializationException.
    /// </summary>
    static J2534Native()
    {
        int sz = Marshal.SizeOf<PassThruMsg>();
        if (sz != 4152)
            throw new InvalidOperationException($"PassThruMsg is {sz} bytes.");
    }

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr LoadLibrary(string path);

    [DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true)]
    internal static extern IntPtr GetProcAddress(IntPtr module, string name);

    [DllImport("kernel32", SetLastError = true)]
    internal static extern bool FreeLibrary(IntPtr module);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate int PassThruCloseFn(uint deviceId);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate int PassThruConnectFn(uint deviceId, uint protocolId, uint flags, uint baud, IntPtr pChannelId);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate int PassThruDisconnectFn(uint channelId);
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    internal delegate int PassThruGetLastErrorFn(IntPtr pErrorDescription);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate int PassThruIoctlFn(uint channelId, uint ioctlId, IntPtr input, IntPtr output);
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    internal delegate int PassThruOpenFn(IntPtr pName, IntPtr pDeviceId);
    /// <summary>
    /// numMsgs points to a count the caller sets before the call and the driver overwrites with the
    /// number actually transferred.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate int PassThruReadMsgsFn(uint channelId, IntPtr msg, IntPtr numMsgs, uint timeout);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate int PassThruStartMsgFilterFn(uint channelId, uint filterType, IntPtr mask, IntPtr pattern, IntPtr flow, IntPtr filterId);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate int PassThruWriteMsgsFn(uint channelId, IntPtr msg, IntPtr numMsgs, uint timeout);
}
