/*
 * Groups the four versions a device reports: protocol, firmware, scan engine and hardware. The
 * remote client rebuilds it from four packed version ids, and the share server sends it as those
 * ids.
 */
using System;

namespace Obrinex.SGS.Common
{
    /// <summary>
    ///   Versions the device reports in its handshake.
    /// </summary>
    [Serializable]
    public class VersionInfo
    {
        public VersionInfo(Version protocol, Version firmware, Version scan_engine, Version hardware)
        {
            ProtocolVersion = protocol;
            FirmwareVersion = firmware;
            ScanEngineVersion = scan_engine;
            HardwareVersion = hardware;
        }

        public Version ProtocolVersion { get; }

        public Version FirmwareVersion { get; }

        public Version ScanEngineVersion { get; }

        public Version HardwareVersion { get; }
    }
}
