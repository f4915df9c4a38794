#region Using directives

using System;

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
    internal class DeviceNt1_5 : DeviceNt1_4
    {
        #region Properties

        /// <summary>
        /// Sample position detection data
        /// </summary>
        protected BaseProtocol.SamplePositionDetectionData PositionDetection
        {
            // Set only in Open. Before Open runs it holds the default value of the struct.
            get; set;
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="info">Device information</param>
        /// <param name="version">The software version</param>
        public DeviceNt1_5(DeviceInfo info, VersionInfo version) : base(info, version)
        {

        }
        
        #endregion

        #region DeviceNt

        /// <summary>
        /// Open device
        /// </summary>
        /// <param name="auto_init">In auto mode, the device is initialized and spectra are settled</param>
        public override void Open(bool auto_init)
        {
            base.Open(auto_init);

            // Read after base.Open so the device is already open. If the read fails, the
            // SgsException leaves Open even though base.Open has finished.
            PositionDetection = ReadSamplePositionDetection();
        }

        /// <summary>
        /// Write the position detection sensors
        /// </summary>
        /// <param name="sample_positions">Sample positions</param>
        public override void WriteSamplePositionDetection(BaseProtocol.SamplePositionDetectionData sample_positions)
        {
            // Payload length comes from the command definition: the packed size of
            // SamplePositionDetectionData, three ushorts, so 6 bytes.
            var cmd = new Protocol.Command(Protocol.WriteSamplePositionDetection);

            cmd.TransferStructValue = Protocol.TransferStruct.GetBytes(sample_positions);

            // A null result means no usable response, and it is reported as an SgsException.
            if (WriteCommand(cmd, current_config.TimeoutMs, null, true) == null)
            {
                throw new SgsException(Catalog.GetString("Cannot read sample position detection."), this);
            }
        } // WriteSamplePositionDetection()

        /// <summary>
        /// Read the position detection status
        /// </summary>
        /// <returns>Sample position detection data</returns>
        public override BaseProtocol.SamplePositionDetectionData ReadSamplePositionDetection()
        {
            var cmd = new Protocol.Command(Protocol.ReadSamplePositionDetection);
            var rc = WriteCommand(cmd, current_config.TimeoutMs, null, true);

            if (rc == null)
            {
                throw new SgsException(Catalog.GetString("Cannot read sample position detection."), this);
            }

            // FromBuffer throws ArgumentException when the payload is shorter than 6 bytes. Extra
            // bytes are ignored.
            return (BaseProtocol.SamplePositionDetectionData)Protocol.TransferStruct.FromBuffer(rc.TransferStructValue,
                                                                                                typeof(BaseProtocol.SamplePositionDetectionData));
        } // ReadSamplePositionDetection()

        /// <summary>
        /// Get the sample holder position
        /// </summary>
        /// <returns>The sample holder position</returns>
        public override SampleHolderPosition GetSampleHolderPosition()
        {
            var data = ReadSamplePositionDetectionSensors();

            // The Position byte is cast straight to the enum. A value with no defined member is
            // passed on unchanged.
            return (SampleHolderPosition)Convert.ToInt32(data.Position);
        } // GetSampleHolderPosition()

        #endregion

        #region Protocol Class

        /// <summary>
        /// Protocol class used by the device class
        /// </summary>
        protected new class Protocol : DeviceNt1_4.Protocol
        {
            /// <summary>
            /// Hides DeviceNt1_4.Protocol. 'S','F' writes and 'G','F' reads the same
            /// SamplePositionDetectionData layout.
            /// </summary>
            internal Protocol() { }

            // sample position detection

            public static readonly BaseProtocol.Command WriteSamplePositionDetection = new BaseProtocol.Command(0, 'S', 'F',
                                                                                                                 typeof(BaseProtocol.SamplePositionDetectionData),
                                                                                                                 (ushort)System.Runtime.InteropServices.Marshal.SizeOf(typeof(BaseProtocol.SamplePositionDetectionData)),
                                                                                                                 null);
            /// <summary>
            /// The read request carries no payload. Only the response has one.
            /// </summary>
            public static readonly BaseProtocol.Command ReadSamplePositionDetection = new BaseProtocol.Command(0, 'G', 'F',
                                                                                                                null,
                                                                                                                0,
                                                                                                                typeof(BaseProtocol.SamplePositionDetectionData));
        } // class Protocol

        #endregion
    } // class DeviceNt1_5
} // namespace Obrinex.SGS.SgsNt
