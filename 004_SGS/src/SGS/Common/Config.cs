/*
 * Groups spectrometer settings under the static Spectrometer class. It holds enums for stream,
 * trigger, dark-intensity and reference-spectrum modes and for device states, a LUT with a float
 * table and its offsets, versions and wavelength range, and a Config with the acquisition settings
 * of one IDevice. Config ties the timeout to the average count while AutoTimeout is on. It also
 * keeps its reference spectrum in step with its dark intensity, wavelength correction and ADC
 * correction: assigning a spectrum stamps those values onto it, and assigning any of them later
 * pushes it onto the stored spectrum. The copy constructor bypasses those setters and assigns
 * fields directly.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Xml.Serialization;
using Obrinex.SGS.Common;
using Obrinex.SGS.SerialInterface;
using Obrinex.Spectroscopy;
using Obrinex.Unix;

namespace Obrinex.SGS.Common
{
    [SuppressMessage("ReSharper", "StringLiteralTypo")]
    [SuppressMessage("ReSharper", "RedundantNameQualifier")]
    [SuppressMessage("ReSharper", "InvertIf")]
    public static class Spectrometer
    {
        public enum StreamType
        {
            Continuous,
            Timed
        };

        /// <summary>
        /// Byte-backed with explicit numbers, so each member keeps its value even if the list is
        /// reordered; Config starts at Software, which is 0.
        /// </summary>
        public enum TriggerType : byte
        {
            Software = 0,
            Edge = 1,
            Gate = 2,
            LineScanSlow = 3,
            LineScanFast = 4,
            TripletScanSlow = 5,
            TripletScanFast = 6,
            LineScanCustom = 7,
            TripletScanCustom = 8,
            TripletScan250Hz = 9,
            TripletScan250HzFirmwareLimit = 10
        };

        public enum DarkIntensityType
        {
            None,
            File,
            Record,
            Specify
        };

        /// <summary>
        /// Numbered in reverse, so the default value of this enum is Record (0), not None; the
        /// Config constructor sets None explicitly.
        /// </summary>
        public enum ReferenceSpectrumType
        {
            None = 2,
            File = 1,
            Record = 0
        };

        /// <summary>
        /// Lookup table of float values together with its offsets, MSA factor, versions, timestamp
        /// and wavelength settings. Constructors that take no wavelength settings use 1000 to 1900
        /// in steps of 1, extension range 10, channel mask 1, skip count 32 and dark-intensity
        /// endpoint 0. A table is marked extended by the constructor that takes those settings, or
        /// by the one that copies them from an extended LUT.
        /// </summary>
        public class LUT
        {
            public bool IsExtended { get; private set; }
            public int Length { get; }
            public float[] Data { get; }
            public uint Offset { get; }
            public int AcquisitionOffset { get; }
            public double MsaFactor { get; set; }
            public Version FirmwareVersion { get; }
            public Version ScanEngineVersion { get; }
            public DateTime Timestamp { get; }
            public float MinWavelength { get; }
            public float MaxWavelength { get; }
            public float Increment { get; }
            public float ExtensionRange { get; }
            public byte AcquisitionChannelMask { get; set; }
            public uint SkipCount { get; }
            public uint DarkIntensityEndpoint { get; }

            /// <summary>
            /// Wraps an existing table. Length is read from data, so data must not be null, and
            /// IsExtended stays false.
            /// </summary>
            public LUT(float[] data, uint lut_offset, int acquisition_offset, double msa_factor, DateTime timestamp, Version firmware, Version scan_engine)
            {
                Length = data.Length;
                Data = data;
                Offset = lut_offset;
                AcquisitionOffset = acquisition_offset;
                MsaFactor = msa_factor;
                Timestamp = timestamp;
                FirmwareVersion = firmware;
                ScanEngineVersion = scan_engine;

                MinWavelength = 1000;
                MaxWavelength = 1900;
                Increment = 1;
                ExtensionRange = 10;
                AcquisitionChannelMask = 1;
                SkipCount = 32;
                DarkIntensityEndpoint = 0;
            }

            /// <summary>
            /// Runs the basic constructor first, then overwrites the extension flag, channel mask,
            /// skip count, wavelength range, increment, extension range and dark-intensity endpoint
            /// with the values of lut. The table, offsets, MSA factor, timestamp and versions
            /// therefore come from the arguments, and the remaining settings come from lut.
            /// </summary>
            public LUT(LUT lut, float[] data, uint lut_offset, int acquisition_offset, double msa_factor, DateTime timestamp, Version firmware, Version scan_engine) :
                this (data, lut_offset, acquisition_offset, msa_factor, timestamp, firmware, scan_engine)
            {
                IsExtended = lut.IsExtended;
                AcquisitionChannelMask = lut.AcquisitionChannelMask;
                SkipCount = lut.SkipCount;
                MinWavelength = lut.MinWavelength;
                MaxWavelength = lut.MaxWavelength;
                Increment = lut.Increment;
                ExtensionRange = lut.ExtensionRange;
                DarkIntensityEndpoint = lut.DarkIntensityEndpoint;
            }

            /// <summary>
            /// Builds an extended table: both offsets are fixed at 0, and every wavelength and
            /// acquisition setting comes from the arguments.
            /// </summary>
            public LUT(float[] data, double msa_factor, DateTime timestamp, Version firmware, Version scan_engine, byte channel, uint skip_count,
                float min_wavelength, float max_wavelength, float increment, float extension_range, uint dark_intensity_endpoint) :
                this(data, 0, 0, msa_factor, timestamp, firmware, scan_engine)
            {
                IsExtended = true;
                MinWavelength = min_wavelength;
                MaxWavelength = max_wavelength;
                Increment = increment;
                ExtensionRange = extension_range;
                AcquisitionChannelMask = channel;
                SkipCount = skip_count;
                DarkIntensityEndpoint = dark_intensity_endpoint;
            }

            /// <summary>
            /// Computes a table of lut_length values from angles given in degrees instead of taking
            /// data. The offset is fixed at 250000, both versions at 0 and the timestamp at
            /// DateTime.MinValue. A length of 0 gives an empty table; a negative length makes the
            /// array allocation throw.
            /// </summary>
            public LUT(double msa, double g, double theta01, double theta2, int acquisition_offset, double msa_factor, int lut_length)
            {
                IsExtended = false;
                Length = lut_length;
                Offset = 250000;
                AcquisitionOffset = acquisition_offset;
                MsaFactor = msa_factor;
                FirmwareVersion = new Version(0);
                ScanEngineVersion = new Version(0);
                Timestamp = DateTime.MinValue;

                MinWavelength = 1000;
                MaxWavelength = 1900;
                Increment = 1;
                ExtensionRange = 10;
                AcquisitionChannelMask = 1;
                SkipCount = 32;
                DarkIntensityEndpoint = 0;

                // The three angles are converted from degrees to radians before use; for example,
                // 90 becomes π/2.
                msa *= (Math.PI / 180.0);
                theta01 *= (Math.PI / 180.0);
                theta2 *= (Math.PI / 180.0);

                Data = new float[Length];
                for (int i = 0; i < Data.Length; i++)
                {
                    // The phase rises in equal steps from 0 towards π without reaching it; for a
                    // length of 4 the phases are 0, π/4, π/2 and 3π/4.
                    var phase = (double)i / (double)Length * Math.PI;
                    // Since cos(π/2 − x) = sin x, this equals g·(sin(θ01 − m) + sin(θ01 − m + θ2))
                    // with m = msa·cos(phase). m runs from +msa at the first entry through 0 at
                    // the midpoint towards −msa. With msa 0, every entry is g·(sin θ01 + sin(θ01 +
                    // θ2)).
                    Data[i] = (float)(g * Math.Sin(theta01 - msa * Math.Cos(phase)) + g * Math.Cos(Math.PI / 2.0 - theta01 + msa * Math.Cos(phase) - theta2));
                }
            }
        }

        /// <summary>
        /// Acquisition settings bound to one IDevice, which also supplies the fallback Name.
        /// </summary>
        public class Config
        {
            /// <summary>
            /// Backing field for Average, kept apart so that its setter can recompute the automatic
            /// timeout.
            /// </summary>
            private ushort average;
            private bool auto_timeout;
            private int timeout_ms;
            private string name;
            private IDevice device;
            private Spectrum reference_spectrum;
            private DarkIntensity dark_intensity;
            private WavelengthCorrection wavelength_correction;
            private DataSet adc_correction;

            /// <summary>
            /// Sets the defaults of a new configuration that is not yet initialized. Grid 1600,
            /// LambdaCenter 1450, Amplitude 12 and Deviation 15 all lie inside the IsValid ranges.
            /// LambdaMin, LambdaMax, Frequency, SampleRate and Verbose stay at zero or false, and
            /// ReferenceSpectrum stays null.
            /// </summary>
            public Config(IDevice device)
            {
                IsInitialized = false;
                this.device = device;

                Collect = false;
                auto_timeout = true;
                average = 500;
                Samples = 5000;
                // Must come after average is set: with 500 the automatic timeout is 2000 + 32 ×
                // 500 = 18000 ms. The fields are assigned directly, so the Average setter plays no
                // part here.
                timeout_ms = CalculateAutoTimeout();
                TimedSpan = 0;
                TimedCount = 0;
                QuickAverage = 15;
                QuickSamples = 5000;
                name = string.Empty;
                DefaultComment = string.Empty;
                ReferenceSpectrumType = ReferenceSpectrumType.None;
                DarkIntensityType = DarkIntensityType.None;
                StreamType = StreamType.Timed;
                dark_intensity = new DarkIntensity(0, 0);
                wavelength_correction = null;
                adc_correction = null;
                TriggerDelay = 0;
                TriggerMode = TriggerType.Software;
                TriggerInvert = false;
                LambdaCenter = 1450;
                Amplitude = 12.0;
                Grid = 1600;
                Deviation = 15.0;
                UserData = null;
            }

            /// <summary>
            /// Marks the copy as initialized and takes every setting from config. auto_timeout,
            /// timeout_ms and reference_spectrum are assigned directly, so a manual timeout is kept
            /// even when it differs from the formula, and the reference spectrum is not relabelled.
            /// DarkIntensity receives a new DarkIntensity built from the source's, while both
            /// corrections and UserData are shared with the source.
            /// </summary>
            public Config(Config config)
            {
                IsInitialized = true;

                device = config.device;
                Collect = config.Collect;
                auto_timeout = config.AutoTimeout;
                Amplitude = config.Amplitude;
                average = config.Average;
                Deviation = config.Deviation;
                Grid = config.Grid;
                Samples = config.Samples;
                Frequency = config.Frequency;
                SampleRate = config.SampleRate;
                Verbose = config.Verbose;
                QuickAverage = config.QuickAverage;
                QuickSamples = config.QuickSamples;
                adc_correction = config.AdcCorrection;
                TriggerDelay = config.TriggerDelay;
                TriggerMode = config.TriggerMode;
                TriggerInvert = config.TriggerInvert;
                LambdaCenter = config.LambdaCenter;
                LambdaMin = config.LambdaMin;
                LambdaMax = config.LambdaMax;
                timeout_ms = config.TimeoutMs;
                TimedSpan = config.TimedSpan;
                TimedCount = config.TimedCount;
                name = config.Name;
                DefaultComment = config.DefaultComment;
                ReferenceSpectrumType = config.ReferenceSpectrumType;
                reference_spectrum = config.ReferenceSpectrum;
                StreamType = config.StreamType;
                DarkIntensityType = config.DarkIntensityType;
                dark_intensity = new DarkIntensity(config.DarkIntensity);
                wavelength_correction = config.WavelengthCorrection;
                adc_correction = config.AdcCorrection;
                UserData = config.UserData;
            }

            internal bool IsInitialized { get; set; }

            /// <summary>
            /// Checks only Grid, LambdaCenter, Amplitude and Deviation, against inclusive bounds;
            /// for example, Grid 3000 passes and 3001 fails. On failure it prints the settings to
            /// the console and returns false. The printout includes Samples, SampleRate, LambdaMin
            /// and LambdaMax, which are not checked themselves.
            /// </summary>
            public bool IsValid
            {
                get
                {
                    if (Grid            < 500 || Grid          > 3000 ||
                        LambdaCenter    < 900 || LambdaCenter  > 2500 ||
                        Amplitude       < 5.0 || Amplitude     > 25.0 ||
                        Deviation       < 5.0 || Deviation     > 45.0)
                    {
                        Console.WriteLine("Invalid configuration detected:");
                        Console.WriteLine("\tsamples: " + Samples);
                        Console.WriteLine("\tsample_rate: " + SampleRate);
                        Console.WriteLine("\tgrid: " + Grid);
                        Console.WriteLine("\tlambda_min: " + LambdaMin);
                        Console.WriteLine("\tlambda_center: " + LambdaCenter);
                        Console.WriteLine("\tlambda_max: " + LambdaMax);
                        Console.WriteLine("\tamplitude: " + Amplitude);
                        Console.WriteLine("\tdeviation: " + Deviation);
                        return false;
                    }

                    return true;
                }
            }

            /// <summary>
            /// Timeout in milliseconds from the current Average: 2000 plus 32 per unit, so Average
            /// 15 gives 2480. Even the largest ushort, 65535, gives 2099120, well within int.
            /// </summary>
            private int CalculateAutoTimeout()
            {
                return (int)(2000.0 + 32.0 * Average);
            }

            /// <summary>
            /// Falls back to the device's serial number while no name is set, so assigning null or
            /// an empty string restores the fallback; reading it then needs device.Info to be
            /// available.
            /// </summary>
            public string Name
            {
                get
                {
                    if (string.IsNullOrEmpty(name))
                    {
                        return device.Info.SerialNumber;
                    }

                    return name;
                }
                set { name = value; }
            }

            public string DefaultComment { get; set; }
            public bool HasDefaultComment                           { get { return !string.IsNullOrEmpty(DefaultComment); } }

            /// <summary>
            /// Writes are silently ignored while AutoTimeout is true. To set a manual timeout,
            /// switch AutoTimeout off first and then assign TimeoutMs.
            /// </summary>
            public int TimeoutMs
            {
                get
                {
                    return timeout_ms;
                }
                set
                {
                    if (!AutoTimeout)
                    {
                        timeout_ms = value;
                    }
                }
            }

            public ulong TimedSpan { get; set; }
            public ulong TimedCount { get; set; }

            public ushort Samples { get; set; }

            /// <summary>
            /// With AutoTimeout on, each new value recomputes the timeout, so 1000 gives 34000 ms;
            /// with AutoTimeout off, the manual timeout is kept.
            /// </summary>
            public ushort Average
            {
                get { return average; }
                set
                {
                    average = value;
                    if (AutoTimeout)
                    {
                        timeout_ms = CalculateAutoTimeout();
                    }
                }
            }

            public ushort QuickSamples { get; set; }
            public ushort QuickAverage { get; set; }

            public ushort TriggerDelay { get; set; }

            public ushort Grid { get; set; }

            public double LambdaMin { get; set; }
            public double LambdaCenter { get; set; }
            public double LambdaMax { get; set; }
            public double Amplitude { get; set; }
            public double Frequency { get; set; }
            public double Deviation { get; set; }

            public double SampleRate { get; set; }

            internal bool Collect { get; set; }

            public TriggerType TriggerMode { get; set; }
            public bool TriggerInvert { get; set; }

            /// <summary>
            /// Turning it on recalculates the timeout from the current Average at once. Turning it
            /// off keeps the last computed value until TimeoutMs is assigned.
            /// </summary>
            public bool AutoTimeout
            {
                get
                {
                    return auto_timeout;
                }
                set
                {
                    auto_timeout = value;
                    if (value)
                    {
                        timeout_ms = CalculateAutoTimeout();
                    }
                }
            }

            public ReferenceSpectrumType ReferenceSpectrumType { get; set; }
            public DarkIntensityType DarkIntensityType { get; set; }
            public StreamType StreamType { get; set; }

            /// <summary>
            /// Modifies the assigned spectrum itself. It sets the spectrum's localized label and an
            /// Id made of a fixed prefix plus its hash code, and gives it a new DarkIntensity built
            /// from the current one. The wavelength and ADC corrections are copied only when this
            /// config has them, and otherwise the spectrum's own corrections are left untouched.
            /// Assigning null just clears the reference.
            /// </summary>
            public Spectrum ReferenceSpectrum
            {
                get
                {
                    return reference_spectrum;
                }
                set
                {
                    reference_spectrum = value;

                    if (reference_spectrum != null)
                    {
                        reference_spectrum.Label = Catalog.GetString("Current reference spectrum");
                        reference_spectrum.Id = "8background" + reference_spectrum.GetHashCode();
                        reference_spectrum.DarkIntensity = new DarkIntensity(DarkIntensity);

                        if (HasWavelengthCorrection)
                        {
                            reference_spectrum.WavelengthCorrection = WavelengthCorrection;
                        }

                        if (HasAdcCorrection)
                        {
                            reference_spectrum.AdcCorrection = AdcCorrection;
                        }
                    }
                }
            }

            public bool HasReferenceSpectrum                        { get { return reference_spectrum != null; } }
            public bool HasWavelengthCorrection                     { get { return wavelength_correction != (WavelengthCorrection)null; } }
            public bool HasAdcCorrection                            { get { return adc_correction != null; } }

            /// <summary>
            /// Stores the given object itself, while the reference spectrum, if there is one,
            /// receives a new DarkIntensity built from it.
            /// </summary>
            public DarkIntensity DarkIntensity
            {
                get
                {
                    return dark_intensity;
                }
                set
                {
                    dark_intensity = value;

                    if (HasReferenceSpectrum)
                    {
                        ReferenceSpectrum.DarkIntensity = new DarkIntensity(value);
                    }
                }
            }

            /// <summary>
            /// Pushes the new value onto the reference spectrum even when it is null, so clearing
            /// the correction here also clears it on the spectrum. The ReferenceSpectrum setter, by
            /// contrast, copies corrections only when they are present.
            /// </summary>
            public WavelengthCorrection WavelengthCorrection
            {
                get
                {
                    return wavelength_correction;
                }
                set
                {
                    wavelength_correction = value;

                    if (HasReferenceSpectrum)
                    {
                        ReferenceSpectrum.WavelengthCorrection = WavelengthCorrection;
                    }
                }
            }

            /// <summary>
            /// Propagates like WavelengthCorrection: any value, null included, is written onto the
            /// current reference spectrum.
            /// </summary>
            public DataSet AdcCorrection
            {
                get
                {
                    return adc_correction;
                }
                set
                {
                    adc_correction = value;

                    if (HasReferenceSpectrum)
                    {
                        ReferenceSpectrum.AdcCorrection = AdcCorrection;
                    }
                }
            }

            public object UserData { get; set; }
            public bool Verbose { get; set; }
        }

        /// <summary>
        /// Device states read through IDevice.GetState and requested through IDevice.SetState.
        /// </summary>
        public enum State
        {
            Disconnected,
            Idle,
            Waiting,
            Single,
            Continuous,
            WriteConfig,
            ReadConfig,
            IdleRequest,
            Stream,
            QuickStream,
            Unprogrammed,
            TxD,
            RxD,
            Unknown,
            Shared,
            Init
        };
    };
}
