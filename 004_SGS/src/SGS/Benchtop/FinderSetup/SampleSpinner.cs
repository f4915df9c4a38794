/*
 * Drives an optional sample-spinner peripheral and remembers, per device serial number, where it
 * last left the spinner. Each public call returns false without touching the device when the
 * peripheral isn't a sample spinner or FINDER_NO_SAMPLE_SPINNER is "1". MoveToBlackReference
 * records the black position and MoveToWhiteReference moves from black to white. Start marks the
 * position unknown, so a white move after Start throws until the black move is repeated.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Obrinex.SGS.Benchtop.FinderSetup
{
    public static class SampleSpinner
    {
        #region Consts

        /// <summary>
        /// Read once from the environment, with defaults; a value that doesn't parse for its type
        /// makes the first use of the class throw.
        /// </summary>
        public static readonly sbyte SAMPLE_SPINNER_VMAX = sbyte.Parse(Environment.GetEnvironmentVariable("FINDER_SAMPLE_SPINNER_VMAX") ?? "16");
        public static readonly sbyte SAMPLE_SPINNER_VREF = sbyte.Parse(Environment.GetEnvironmentVariable("FINDER_SAMPLE_SPINNER_VREF") ?? "12");
        public static readonly sbyte SAMPLE_SPINNER_VMIN = sbyte.Parse(Environment.GetEnvironmentVariable("FINDER_SAMPLE_SPINNER_VMIN") ?? "1");
        public static readonly uint SAMPLE_SPINNER_INIT_TIME = uint.Parse(Environment.GetEnvironmentVariable("FINDER_SAMPLE_SPINNER_INIT_TIME") ?? "4000");
        public static readonly ushort SAMPLE_SPINNER_REF_ANGLE = ushort.Parse(Environment.GetEnvironmentVariable("FINDER_SAMPLE_SPINNER_REF_ANGLE") ?? "180");

        #endregion

        #region Interface

        public static bool MoveToBlackReference(IDevice dev)
        {
            if (dev.FinderVersion.Peripheral != FinderPeripheralType.SampleSpinner
                || Environment.GetEnvironmentVariable("FINDER_NO_SAMPLE_SPINNER") == "1")
            {
                return false;
            }

            // Waits up to 10 s for idle, spins at VMAX for INIT_TIME ms (4000 by default), then
            // stops; the stored position isn't consulted.
            dev.WaitForIdle(10 * 1000);  // 10 sec

            dev.StartSampleSpinner(SAMPLE_SPINNER_VMAX);
            Thread.Sleep((int) SAMPLE_SPINNER_INIT_TIME);
            dev.StopSampleSpinner();

            SetSampleSpinnerPosition(dev, SampleSpinnerPositionType.BlackReference);

            return true;
        }

        public static bool MoveToWhiteReference(IDevice dev)
        {
            if (dev.FinderVersion.Peripheral != FinderPeripheralType.SampleSpinner
                || Environment.GetEnvironmentVariable("FINDER_NO_SAMPLE_SPINNER") == "1")
            {
                return false;
            }

            // Already at white returns true without moving.
            if (GetSampleSpinnerPosition(dev) == SampleSpinnerPositionType.WhiteReference)
            {
                return true;
            }

            if (GetSampleSpinnerPosition(dev) != SampleSpinnerPositionType.BlackReference)
            {
                throw new Exception(Obrinex.Unix.Catalog.GetString("Cannot move to White Reference from unknown position."));
            }

            dev.WaitForIdle(10 * 1000);  // 10 sec

            // Rotates by REF_ANGLE (180 by default) at the negated VREF speed, which is -12 by
            // default.
            dev.RotateSampleSpinner((sbyte) (-SAMPLE_SPINNER_VREF), SAMPLE_SPINNER_REF_ANGLE);
            SetSampleSpinnerPosition(dev, SampleSpinnerPositionType.WhiteReference);

            return true;
        }

        public static bool Start(IDevice dev, ushort average)
        {
            if (dev.FinderVersion.Peripheral != FinderPeripheralType.SampleSpinner
                || Environment.GetEnvironmentVariable("FINDER_NO_SAMPLE_SPINNER") == "1")
            {
                return false;
            }

            // Speed from the average count. For average 1000: 0.0068*1000 + 0.648 = 7.448, times
            // 0.969 = 7.217, minus 19.3 = -12.08, rounded to -12.
            sbyte vset_spinner = (sbyte) Math.Round(0.969 * (0.0068 * average + 0.648) - 19.3);
            // The magnitude is clamped to VMIN..VMAX while keeping the sign: average 0 gives
            // -18.67, rounded to -19, clamped to -16. A result of 0 stays 0 because Math.Sign(0)
            // is 0.
            if (Math.Abs(vset_spinner) < SAMPLE_SPINNER_VMIN)
            {
                vset_spinner = (sbyte) (SAMPLE_SPINNER_VMIN * Math.Sign(vset_spinner));
            }
            if (Math.Abs(vset_spinner) > SAMPLE_SPINNER_VMAX)
            {
                vset_spinner = (sbyte) (SAMPLE_SPINNER_VMAX * Math.Sign(vset_spinner));
            }

            dev.StartSampleSpinner(vset_spinner);
            // Any spinning makes the stored position unknown.
            SetSampleSpinnerPosition(dev, SampleSpinnerPositionType.Unknown);

            return true;
        }

        public static bool Stop(IDevice dev)
        {
            if (dev.FinderVersion.Peripheral != FinderPeripheralType.SampleSpinner
                || Environment.GetEnvironmentVariable("FINDER_NO_SAMPLE_SPINNER") == "1")
            {
                return false;
            }

            // Stopping leaves the stored position as it was.
            dev.StopSampleSpinner();
            return true;
        }

        #endregion

        #region private functions / definitions
        private static SampleSpinnerPositionType GetSampleSpinnerPosition(IDevice dev)
        {
            // A serial number never seen before counts as Unknown.
            if (!_sample_spinner_positions.ContainsKey(dev.Info.SerialNumber))
            {
                return SampleSpinnerPositionType.Unknown;
            }

            return _sample_spinner_positions[dev.Info.SerialNumber];
        }

        private static void SetSampleSpinnerPosition(IDevice dev, SampleSpinnerPositionType position)
        {
            if (_sample_spinner_positions.ContainsKey(dev.Info.SerialNumber))
            {
                _sample_spinner_positions[dev.Info.SerialNumber] = position;
                return;
            }
            _sample_spinner_positions.Add(dev.Info.SerialNumber, position);
        }

        enum SampleSpinnerPositionType
        {
            Unknown,
            BlackReference,
            WhiteReference
        }

        /// <summary>
        /// Keyed by serial number, so devices with the same serial share one entry; entries are
        /// never removed.
        /// </summary>
        private static Dictionary<string, SampleSpinnerPositionType> _sample_spinner_positions = new Dictionary<string, SampleSpinnerPositionType>();

        #endregion
    }
}
