#region Using directives

using System;
using System.Text;

using Obrinex.SGS.SerialInterface;
using Obrinex.SGS.Common;
using Obrinex.SGS.SgsNt.Protocol;
using Obrinex.SGS.Splitter;
using VersionInfo = Obrinex.SGS.Common.VersionInfo;
using Obrinex.Unix;


#endregion

namespace Obrinex.SGS.SgsNt
{
    /// <summary>
    /// This class is used to instantiate a SGS device and add it to SerialDeviceManager.
    /// </summary>
    internal class DeviceNt1_3 : DeviceNt1_2
    {
        #region Constructor

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="info">Device information</param>
        /// <param name="version">The software version</param>
        public DeviceNt1_3(DeviceInfo info, VersionInfo version) : base(info, version)
        {
            // don't need this legacy stuff anymore
            throw new NotSupportedException("Device 1_3 is not supported anymore.");
        }

        #endregion

        #region DeviceNt implementation

        /// <summary>
        /// Workaround for the splitter timeout, this is only respected for the
        /// Tec which seems to be running in a separate task.
        /// </summary>
        /// <param name="operation_timeout_ms">Operation timeout in [ms]</param>
        protected override void SendOperationTimeout(int operation_timeout_ms)
        {
            // New protocol, send splitter command
            var set_cmd = new Protocol.Command(SplitterProtocol.SetSplitterOperationTimeout);
            var op_timeout = new SplitterProtocol.SplitterOperationTimeoutData();

            // The cast does no range check: in the default unchecked context a negative value
            // wraps to a large unsigned timeout, so -1 becomes 4294967295.
            op_timeout.OperationTimeout = (uint)operation_timeout_ms;
            // The timeout is sent as the serialized bytes of the struct, so the field layout of
            // SplitterOperationTimeoutData decides the payload.
            set_cmd.TransferStructValue = Protocol.TransferStruct.GetBytes(op_timeout);

            WriteCommand(set_cmd, 1000, null, true);
        }

        #endregion

        #region Protocol class

        /// <summary>
        /// Protocol class used by the device class
        /// </summary>
        protected new class Protocol : DeviceNt1_2.Protocol
        {
            /// <summary>
            /// The internal constructor lets only this assembly create instances, and this nested
            /// class hides the base Protocol, so Protocol.Command above resolves through it.
            /// </summary>
            internal Protocol() { }
        } // class Protocol

        #endregion
    } // class DeviceNt1_3
} // namespace Obrinex.SGS.SgsNt
