#region Using directives


using Obrinex.Unix;
using Obrinex.SGS.SerialInterface;
using Obrinex.SGS.Common;
using Obrinex.SGS.SgsNt.Protocol;
using Obrinex.SGS.Splitter;
using VersionInfo = Obrinex.SGS.Common.VersionInfo;

#endregion

namespace Obrinex.SGS.SgsNt
{
    /// <summary>
    /// This class is used to instantiate a SGS device and add it to SerialDeviceManager.
    /// </summary>
    internal class DeviceNt1_7 : DeviceNt1_6
    {
        #region Constructor

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="info">Device information</param>
        /// <param name="version">The software version</param>
        public DeviceNt1_7(DeviceInfo info, VersionInfo version) : base(info, version)
        {

        }

        #endregion

        #region DeviceNt

        /// <summary>
        /// Start burn in mode
        /// </summary>
        /// <param name="key">Maintenance mode cookie, use null to use default cookie</param>
        /// <param name="idle_task">Idle task handler</param>
        public override void StartBurnIn(byte[] key, IdleTaskHandler idle_task)
        {
            // Maintenance mode is set first. If that throws, the burn-in command is never sent.
            SetMaintenanceMode(key);

            var cmd = new Protocol.Command(Protocol.SetBurnInVoltages);

            // 'B','I' has neither a request payload nor a response payload. Only the header errno
            // and the echo are checked.
            if (WriteCommand(cmd, current_config.TimeoutMs, idle_task, true) == null)
            {
                throw new SgsException(Catalog.GetString("Cannot set burn in voltages."), this);
            }
        } // StartBurnIn()

        #endregion

        #region Protocol Class

        /// <summary>
        /// Protocol class used by the device class
        /// </summary>
        protected new class Protocol : DeviceNt1_6.Protocol
        {
            /// <summary>
            /// Hides DeviceNt1_6.Protocol.
            /// </summary>
            internal Protocol() { }

            // burn-in
            public static readonly BaseProtocol.Command SetBurnInVoltages = new BaseProtocol.Command(0, 'B', 'I', null, 0, null);

            // status
            public static readonly BaseProtocol.Command ReadFinderStatus = new BaseProtocol.Command(0, 'F', 'T', null, 0, typeof(BaseProtocol.StatusReadDataFullError));
            /// <summary>
            /// Both status commands read StatusReadDataFullError, whose error flag is 32 bits,
            /// giving 6 bytes instead of the 4 bytes of StatusReadData.
            /// </summary>
            public static readonly BaseProtocol.Command ReadStatus = new BaseProtocol.Command(0, 'S', 'T', null, 0, typeof(BaseProtocol.StatusReadDataFullError));
        } // class Protocol

        #endregion
    } // class DeviceNt1_7
} // namespace Obrinex.SGS.SgsNt
