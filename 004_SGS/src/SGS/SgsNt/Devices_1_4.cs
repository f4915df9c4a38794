#region Using directives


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
    internal class DeviceNt1_4 : DeviceNt1_2
    {
        #region Constructor

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="info">Device information</param>
        /// <param name="version">The software version</param>
        public DeviceNt1_4(DeviceInfo info, VersionInfo version) : base(info, version)
        {

        }

        #endregion

        #region Protocol Class

        /// <summary>
        /// Protocol class used by the device class
        /// </summary>
        protected new class Protocol : DeviceNt1_2.Protocol
        {
            /// <summary>
            /// Hides DeviceNt1_2.Protocol so later device versions can extend the command set by
            /// deriving from this class. It adds no commands of its own.
            /// </summary>
            internal Protocol() { }
        } // class Protocol

        #endregion
    } // class DeviceNt1_4
} // namespace Obrinex.SGS.SgsNt
