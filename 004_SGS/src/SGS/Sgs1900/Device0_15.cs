/*
 * Adds finder detection and hardware-version commands, a bus selector byte on I²C transfers, and
 * retries for invalid spectra. Open extends the inherited sequence by reading the finder hardware
 * version when a finder is present. FinderPresent parses the device's finder reply into
 * finder_version, and WriteFinderOverrideHardwareVersion relies on it to confirm an override.
 * ReadSpectrum wraps the inherited acquisition and repeats it until the mirror frequency is not
 * infinite or ReadSpectrumTryCount attempts are used up.
 */
using System;

using Obrinex.Unix;
using Obrinex.SGS.Common;
using static Obrinex.SGS.Common.Spectrometer;

using Obrinex.SGS.SerialInterface;
using Grpc.Core;
using VersionInfo = Obrinex.SGS.Common.VersionInfo;

namespace Obrinex.SGS.Sgs1900
{
    /// <summary/>
    internal class Device0_15 : Device0_14
    {
        #region protocol

        /// <summary>
        /// Redefines the I²C parameters so that the read query carries three bytes: bus, address
        /// and count.
        /// </summary>
        protected new class Protocol : Device0_14.Protocol
        {
            public static readonly Parameter FinderPresent = new Parameter('F', 'D', typeof(byte[]), 0);
            public static readonly Parameter WriteFinderOverrideHardwareVersion = new Parameter('F', 'W', typeof(byte[]), 4);
            public static readonly Parameter ReadFinderHardwareVersion = new Parameter('F', 'E', typeof(byte[]), 0);
            public static readonly Parameter WriteI2C = new Parameter('I', 'W', typeof(byte[]), 0); // variable parameter count
            public static readonly Parameter ReadI2C = new Parameter('I', 'R', typeof(byte[]), 3);
        }

        #endregion // protocol


        #region construction and initialization

        /// <summary/>
        public Device0_15(DeviceInfo info, VersionInfo version_info) : base(info, version_info)
        {
        }

        /// <summary/>
        public override void Open(bool auto_init)
        {
            lock (opening_mutex)
            {
                base.Open(auto_init);

                // Runs only for finder devices and only with auto_init; the returned version bytes
                // are not stored here.
                if (IsFinder && auto_init)
                {
                    ReadFinderHardwareVersion();
                }
            }
        }

        #endregion // construction and initialization


        #region operation

        /// <summary/>
        public override void SetFinderPosition(int position, IdleTaskHandler idle_task, bool no_wait = false)
        {
            if (IsFinder == false)
            {
                return;
            }

            var p = new Protocol.Parameter(Protocol.FinderWheel);
            p.ByteValue = (byte)position;

            // Same pending marker as in the base class; on failure it is replaced by int.MaxValue
            // before the exception is thrown.
            FinderPosition = int.MaxValue - 1;
            lock (this)
            {
                state_changed = true;
            }

            // A move to position 0 is allowed twice the time given to any other position.
            int tmo = (position == 0) ? 20000 : 10000;
            // Uses the inherited WriteParameter with idle_task instead of the base class's private
            // write path.
            if (!WriteParameter(p, tmo, idle_task))
            {
               // A failed move sets the state to Unknown. If even that change is refused, the
               // not-ready error is thrown instead and FinderPosition keeps the pending marker.
               if (!SetState(State.Unknown))
                {
                    throw new SgsException(Catalog.GetString("Device is not ready."), this);
                }

                FinderPosition = int.MaxValue;
                throw new SgsException(Catalog.GetString("Cannot set reference wheel position: Device returned error."), this);
            }
            FinderPosition = position;

            idle_task?.Invoke();
        }

        #endregion // operation


        #region private

        /// <summary>
        /// Reply rules: a single 0 byte means no finder, and exactly four bytes are a finder
        /// version stored in finder_version. Null, empty, a single non-zero byte or any other
        /// length throws.
        /// </summary>
        internal override bool FinderPresent()
        {
            var ver = ReadByteArrayParameter(Protocol.FinderPresent);

            if ((ver == null) || (ver.Length == 0) || ((ver.Length == 1) && (ver[0] != 0)))
            {
                throw new SgsException(Catalog.GetString("Cannot determine finder hardware version: Unexpected device response."), this);
            }

            if ((ver.Length == 1) && (ver[0] == 0))
            {
                return false;
            }
            else if (ver.Length != 4)
            {
                throw new SgsException(Catalog.GetString("Cannot determine finder hardware version: Unexpected device response."), this);
            }

            finder_version = new Obrinex.SGS.Benchtop.FinderSetup.FinderVersion(ver);

            return true;
        }

        /// <summary/>
        public override void WriteFinderOverrideHardwareVersion(byte[] key, byte[] versions)
        {
            if ((versions == null) || (versions.Length != 4))
            {
                throw new ArgumentException(Catalog.GetString("Invalid finder hardware version information."));
            }

            SetMaintenanceMode(key);

            var p = new Protocol.Parameter(Protocol.WriteFinderOverrideHardwareVersion);
            p.Count = (ushort)versions.Length;
            p.ByteArray = versions;

            // The override counts as successful only if the device acknowledges it and then
            // reports a finder; the || stops at the first failure.
            if (!WriteParameter(p, 5000) || !FinderPresent())
            {
                throw new SgsException(Catalog.GetString("Operation failed."), this);
            }

            // update finder info
            FinderVersion = new Obrinex.SGS.Benchtop.FinderSetup.FinderVersion(ReadByteArrayParameter(Protocol.FinderPresent));
        }

        /// <summary/>
        public override byte[] ReadFinderHardwareVersion()
        {
            return ReadByteArrayParameter(Protocol.ReadFinderHardwareVersion);
        }

        /// <summary/>
        public override void WriteI2C(byte[] key, I2CBusId bus_id, byte address, byte[] data)
        {
            // Unlike the base class, any bus id is accepted and passed to the device as the first
            // payload byte.
            if (data == null || data.Length == 0 || ((data.Length + 1) > UInt16.MaxValue))
            {
                throw new ArgumentException(Catalog.GetString("Unexpected I2C parameter number."));
            }

            SetMaintenanceMode(key);

            var p = new Protocol.Parameter(Protocol.WriteI2C);
            p.Count = (UInt16)(2 + data.Length);

            // The layout is bus, address, then data: bus id b, address 0x50 and data {7} give {b,
            // 0x50, 7} with a count of 3.
            var q = new byte[data.Length + 2];
            q[0] = (byte)bus_id;
            q[1] = address;
            Array.Copy(data, 0, q, 2, data.Length);
            p.ByteArray = q;

            if (!WriteParameter(p, 5000))
            {
                throw new SgsException(Catalog.GetString("I2C (write) operation failed."), this);
            }
        }

        /// <summary/>
        public override byte[] ReadI2C(byte[] key, I2CBusId bus_id, byte address, byte count)
        {
            SetMaintenanceMode(key);

            var p = new Protocol.Parameter(Protocol.ReadI2C);
            // The three-byte query matches the count of 3 declared for ReadI2C in Protocol.
            p.ByteArray = new byte[] { (byte)bus_id, address, count };
            p.QueryHasData = true;

            var ret = ReadByteArrayParameter(p, 5000);
            if (ret.Length == 0)
            {
                throw new SgsException(Catalog.GetString("I2C (read) operation failed."), this);
            }

            return ret;
        }

        const int spectrum_resend_timeout = 2; // [s]

        /// <summary/>
        protected override void ReadSpectrum(out uint[] add_data, out double[] lambda, out double[] intensity, IdleTaskHandler idle_task)
        {
            uint tries = 0;
            var timeout = new TimeSpan(0, 0, spectrum_resend_timeout);
            // tries is incremented in the condition, so it is 1 inside the loop on the first
            // attempt. With a try count of 3, at most three acquisitions are made.
            while (tries++ < ReadSpectrumTryCount)
            {
                var start = DateTime.Now;

                base.ReadSpectrum(out add_data, out lambda, out intensity, idle_task);

                // An infinite mirror frequency marks the acquisition as invalid; any other value
                // is accepted.
                if (!double.IsInfinity(AcquisitionInfo.MirrorFreq))
                {
                    if (add_data.Length > 1)
                    {
                        // The second additional-data word holds the temperature in hundredths,
                        // e.g. 2534 becomes 25.34.
                        LastTemperature = add_data[1] / 100.0;
                        lock (this)
                        {
                            state_changed = true;
                        }
                    }

                    // The attempt number is appended as a new last element, so callers see 1 when
                    // the first acquisition was valid.
                    Array.Resize(ref add_data, add_data.Length + 1);
                    add_data[add_data.Length - 1] = tries; // # of tries

                    return;
                }

                // Waits until two seconds have passed since this attempt started, polling every
                // 100 ms, so an attempt that already took longer is retried at once.
                while ((DateTime.Now - start) < timeout)
                {
                    System.Threading.Thread.Sleep(100);
                }

                Console.WriteLine("Device returned invalid spectrum. Try again ({0}).", tries);
            }

            // never succeeded
            intensity = new double[0];
            // intensity is replaced by an empty array before the exception is thrown.
            throw new InvalidSpectrumException(Catalog.GetString("Device returned an invalid spectrum."), this);
        }

        #endregion // private
    }
}
