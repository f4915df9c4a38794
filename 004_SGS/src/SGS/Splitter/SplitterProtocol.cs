/*
 * Declares two commands addressed to the splitter, each with a payload of 32-bit unsigned timeout
 * values. Sequential layout, Pack = 1 and U4 marshalling fix the byte layout, so each struct is
 * sent without padding. The payload length passed to each command comes from Marshal.SizeOf: 4
 * bytes for the operation timeout and 8 for the USB read and write timeouts.
 */
using System.Runtime.InteropServices;

using Obrinex.SGS.SgsNt.Protocol;

namespace Obrinex.SGS.Splitter
{
    public static class SplitterProtocol
    {
        public const int BLOCK_INTERVAL = 150;

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SplitterOperationTimeoutData : BaseProtocol.ITransferStruct
        {
            [MarshalAs(UnmanagedType.U4)]
            public uint OperationTimeout;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SplitterUsbTimeoutData : BaseProtocol.ITransferStruct
        {
            [MarshalAs(UnmanagedType.U4)]
            public uint UsbReadTimeout;

            [MarshalAs(UnmanagedType.U4)]
            public uint UsbWriteTimeout;
        }

        /// <summary>
        /// The two characters 'S', 'O' and 'S', 'U' are what distinguish these two commands. The
        /// size argument is cast to ushort, which fits these small structs.
        /// </summary>
        public static BaseProtocol.Command SetSplitterOperationTimeout = new BaseProtocol.Command(
                                        BaseProtocol.AddressType.Splitter,
                                        'S',
                                        'O',
                                        typeof(SplitterOperationTimeoutData),
                                        (ushort)Marshal.SizeOf(typeof(SplitterOperationTimeoutData)),
                                        null);

        public static BaseProtocol.Command SetSplitterUsbTimeouts = new BaseProtocol.Command(
                                        BaseProtocol.AddressType.Splitter,
                                        'S',
                                        'U',
                                        typeof(SplitterUsbTimeoutData),
                                        (ushort)Marshal.SizeOf(typeof(SplitterUsbTimeoutData)),
                                        null);

    }
}
