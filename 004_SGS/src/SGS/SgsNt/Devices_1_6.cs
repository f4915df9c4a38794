#region Using directives

using System;
using System.Collections.Generic;

using Obrinex.Unix;
using Obrinex.SGS.SerialInterface;
using Obrinex.SGS.Common;
using Obrinex.SGS.SgsNt.Protocol;
using Obrinex.SGS.Splitter;
using VersionInfo = Obrinex.SGS.Common.VersionInfo;
using System.Threading;

#endregion

namespace Obrinex.SGS.SgsNt
{
    /// <summary>
    /// This class is used to instantiate a SGS device and add it to SerialDeviceManager.
    /// </summary>
    internal class DeviceNt1_6 : DeviceNt1_5
    {
        #region Properties

        /// <summary>
        /// Finder (tuning fork) positions per device type.
        /// </summary>
        protected static readonly Dictionary<DeviceType, Dictionary<int, int>> Positions = new Dictionary<DeviceType, Dictionary<int, int>>()
        {
            {
                DeviceType.ApoIdent, new Dictionary<int, int>()
                {
                    {(int)SpectrometerType.ApoIdent315, 0},
                    {(int)SpectrometerType.ApoIdent400_2, -25600},
                    {(int)SpectrometerType.ApoIdent800_2, 25600},
                    {(int)SpectrometerType.ApoIdent1600_2, -51200},
                    {(int)SpectrometerType.ApoIdent2600_600, 1},
                    {(int)SpectrometerType.ApoIdent2600, 1},
                }
            },
            {
                DeviceType.FinderX, new Dictionary<int, int>()
                {
                    {(int)SpectrometerType.FinderX315, 0},
                    {(int)SpectrometerType.FinderX400, -3840},
                    {(int)SpectrometerType.FinderX800, 71168},
                    {(int)SpectrometerType.FinderX1000, 93952},
                    {(int)SpectrometerType.FinderX1550, 141312},
                    {(int)SpectrometerType.FinderX1900, 185600},
                    {(int)SpectrometerType.FinderXTelecom, 90386},
                    {(int)SpectrometerType.FinderXG640, 177920},
                    {(int)SpectrometerType.FinderX300, 17920},
                    {(int)SpectrometerType.FinderX180, -3840},
                    {(int)SpectrometerType.FinderX350, 39680},
                }
            },
        };

        #endregion

        #region Constructor

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="info">Device information</param>
        /// <param name="version">The software version</param>
        public DeviceNt1_6(DeviceInfo info, VersionInfo version) : base(info, version)
        {

        }
        
        #endregion

        #region DeviceNt

        // moves the finder to given position
        /// <param name="position">Finder position to move to</param>
        /// <param name="idle_task">Idle Task</param>
        /// <param name="no_wait">If true, does not wait until motor has finished</param>
        /// <exception cref="SgsException">Thrown if error message we get from device does not indicate success or if no response from device.</exception>
        public override void SetFinderPosition(int position, IdleTaskHandler idle_task, bool no_wait = false)
        {
            // Devices that are not finders return without sending anything, and FinderPosition is
            // left unchanged.
            if (!IsFinder)
            {
                return;
            }

            // Copy of the shared static definition, so setting Int32Value does not alter the frame
            // other callers use.
            var cmd = new Protocol.Command(new Protocol.Command(Protocol.PeripheralSetFinderPosition));
            // position is a SpectrometerType value used as a key. It maps to a motor target, for
            // example ApoIdent400_2 to -25600. An unknown device type or spectrometer type throws
            // KeyNotFoundException before anything is sent.
            cmd.Int32Value = Positions[Info.DeviceType][position];
            // Marks the position as unknown while the motor moves. If the write throws, this value
            // stays in place.
            FinderPosition = int.MaxValue - 1;

            // state_changed is guarded by the lock on this instance, and other writers must take
            // the same lock.
            lock (this)
            {
                state_changed = true;
            }

            // Wait for the device to finish the operation
            int timeout = (int)TimeSpan.FromSeconds(60).TotalMilliseconds;

            // 60 s instead of the configured timeout because the reply only arrives once the motor
            // has finished.
            if (WriteCommand(cmd, timeout, idle_task, true) == null)
            {
                throw new SgsException(Catalog.GetString("Cannot set motor position."), this);
            }

            // Recorded before the no_wait return, so it holds the requested position whether or
            // not the caller waits.
            FinderPosition = position;

            if (no_wait)
            {
                return;
            }

            // Waiting covers the idle task and the 200 ms pause. If idle_task throws, the state
            // stays Waiting.
            SetState(Spectrometer.State.Waiting);

            if (idle_task != null)
            {
                idle_task();
            }

            Thread.Sleep(200);

            SetState(Spectrometer.State.Idle);

        } // SetFinderPosition()

        #endregion

        #region Protocol Class

        /// <summary>
        /// Protocol class used by the device class
        /// </summary>
        protected new class Protocol : DeviceNt1_5.Protocol
        {
            /// <summary>
            /// Hides DeviceNt1_5.Protocol. The finder command carries a 4-byte Int32 payload and
            /// expects no response payload.
            /// </summary>
            internal Protocol() { }

            // finder protocol
            public static readonly BaseProtocol.Command PeripheralSetFinderPosition = new BaseProtocol.Command(0, 'F', 'P',
                                                                                                               typeof(Int32),
                                                                                                               (ushort)System.Runtime.InteropServices.Marshal.SizeOf(typeof(Int32)),
                                                                                                               null);
        } // class Protocol

        #endregion
    } // class DeviceNt1_6
} // namespace Obrinex.SGS.SgsNt
