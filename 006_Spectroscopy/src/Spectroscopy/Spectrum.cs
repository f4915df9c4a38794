using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.IO;
using System.Globalization;

using Obrinex.Common;
using Obrinex.Spectroscopy.Math;
using Obrinex.Unix;


namespace Obrinex.Spectroscopy
{
    /// <summary>
    /// Provides a spectrum object to store and manage experimental data.
    /// </summary>
    [Serializable]
    [DataContract(Name = "Spectrum",
                  Namespace = "http://www.obrinex.com/spectroscopy")]
    [KnownType(typeof(GregorianCalendar))]
    public class Spectrum : IComparable<Spectrum>, IExtensibleDataObject
    {
        /// <summary>
        /// Holds the standard culture info of the en-US region to ensure that
        /// XML representations of spectra always use the dot (.) as decimal
        /// separator.
        /// </summary>
        public static readonly CultureInfo STANDARD_CULTURE = new CultureInfo("en-US");

        /// <summary>
        /// The spectrum culture info. Needed for DataContract serialization
        /// </summary>
        [DataMember(Order = 1)] private string CultureInfoName { get; set; }

        /// <summary>
        /// The file path (can be null)
        /// </summary>
        [DataMember(Order = 2)] private string FilePath { get; set; }

        /// <summary>
        /// For internal purposes
        /// </summary>
        internal string _CachedTimestamp;

        /// <summary>
        /// The C# culture info to specify application on how to parse strings,
        /// timestamps and more.
        /// </summary>
        public CultureInfo CultureInfo
        {
            get
            {
                // A new CultureInfo is built from the stored name on each read. Only the name is a
                // data member, so the culture survives serialization.
                if (CultureInfoName == null) return null;
                return new CultureInfo(CultureInfoName);
            }
            set
            {
                CultureInfoName = value != null ? value.Name : null;
            }
        }

        /// <summary>
        /// The FileInfo object for file IO operations (can be null)
        /// </summary>
        public FileInfo FileInfo
        {
            get
            {
                if (FilePath == null) return null;
                return new FileInfo(FilePath);
            }
            set
            {
                // Only the full path is stored, so it serializes. Each read returns a new
                // FileInfo.
                FilePath = value != null ? value.FullName : null;
            }
        }

        /// <summary>
        /// Timestamp of the (raw) spectrum
        /// </summary>
        [DataMember(Order = 3)] public DateTime Timestamp { get; set; }

        /// <summary>
        /// Type of the spectrum
        /// </summary>
        [DataMember(Order = 4)] public SpectrumType SpectrumType { get; set; }

        /// <summary>
        /// Type of the probe
        /// </summary>
        [DataMember(Order = 5)] public ProbeType ProbeType { get; set; }

        /// <summary>
        /// Serial number of the spectrometer that was used to measure the spectrum
        /// </summary>
        [DataMember(Order = 6)] public string Serial { get; set; }

        /// <summary>
        /// Firmware version at time of measuring
        /// </summary>
        [DataMember(Order = 7)] public string FirmwareVersion { get; set; }

        /// <summary>
        /// Firmware revision at time of measuring
        /// </summary>
        [DataMember(Order = 8)] public string FirmwareRevision { get; set; }

        /// <summary>
        /// Timestamp of LUT file used when acquiring this spectrum.
        /// </summary>
        [DataMember(Order = 9)] public string LutTimestamp { get; set; }

        /// <summary>
        /// Averaging count to calculate (raw) spectrum
        /// </summary>
        [DataMember(Order = 10)] public int AverageCount { get; set; }

        /// <summary>
        /// Comment on this spectrum
        /// </summary>
        [DataMember(Order = 11)] public string Comment { get; set; }

        /// <summary>
        /// Additional data from the spectrometer
        /// </summary>
        [DataMember(Order = 12)] public uint[] AddData { get; set; }

        /// <summary>
        /// An application used to create this spectrum
        /// </summary>
        [DataMember(Order = 13)] public string Creator { get; set; }

        /// <summary>
        /// Additional hardware info from the spectrometer
        /// </summary>
        [DataMember(Order = 14)] public byte[] HardwareInfo { get; set; }

        /// <summary>
        /// Spectral resolution
        /// </summary>
        [DataMember(Order = 15)] public double SpectralResolution { get; set; }

        /// <summary>
        /// Raw intensity dataset
        /// </summary>
        [DataMember(Order = 16, Name = "RawIntensity")] private DataSet raw_intensity;

        /// <summary>
        /// Reference spectrum for calculating absorbance and reflectance
        /// </summary>
        [DataMember(Order = 17, Name = "Reference")] private Spectrum reference;

        /// <summary>
        /// Dark intensity
        /// </summary>
        [DataMember(Order = 18, Name = "DarkIntensity")] private DarkIntensity dark_intensity;

        /// <summary>
        /// Correction object for the wavelength scale
        /// </summary>
        [DataMember(Order = 19, Name = "WavelengthCorrection")] private WavelengthCorrection wavelength_correction;
        
        /// <summary>
        /// Wavelength limits to remove unwanted areas of the spectrum.
        /// </summary>
        [DataMember(Order = 20, Name = "WavelengthLimits")] private WavelengthLimits wavelength_limits;

        /// <summary>
        /// Correction dataset for the ADC non-linearity
        /// </summary>
        [DataMember(Order = 21, Name = "AdcCorrction")] private DataSet adc_correction;

        /// <summary>
        /// Correction dataset for the linear system function
        /// </summary>
        [DataMember(Order = 22, Name = "SystemFunctionCorrection")] private double[] system_function_correction;

        /// <summary>
        /// Correction for linear distortions
        /// </summary>
        [DataMember(Order = 23, Name = "LinearDistortion")] private LinearDistortion linear_distortion;

        /// <summary>
        /// Id string
        /// </summary>
        [DataMember(Order = 24, Name = "Id")] private string id;

        /// <summary>
        /// User-defined label of the spectrum
        /// </summary>
        [DataMember(Order = 25, Name = "Label")] private string label;

        /// <summary>
        /// If set to true, remove artifacts from spectral correction
        /// </summary>
        [DataMember(Order = 26, Name = "LimitBandwith")] private volatile bool limit_bandwidth;


        /// <summary>
        /// For internal purposes
        /// </summary>
        [NonSerialized] private ExtensionDataObject extension_data;

        /// <summary>
        /// Dataset with corrected intensity spectrum
        /// </summary>
        [NonSerialized] private DataSet _intensity;

        /// <summary>
        /// Dataset with corrected absorbance spectrum
        /// </summary>
        [NonSerialized] private DataSet absorbance;

        /// <summary>
        /// Dataset with corrected reflectance spectrum
        /// </summary>
        [NonSerialized] private DataSet reflectance;

        /// <summary>
        /// Maximum absorbance value that still provides meaningful values.
        /// Above this value, silicon detectors are saturated and result in
        /// insufficient high intensities.
        /// </summary>
        [NonSerialized] private double? absorbance_limit;

        /// <summary>
        /// Stores colors for plotting. Will be applied to all child spectra
        /// and overrides their plotting colors
        /// </summary>
        [NonSerialized] private Color color;

        /// <summary>
        /// Stores the line width for plotting. Will be applied to all child spectra
        /// and overrides their line width. Requires IPlotter.DrawLines()
        /// </summary>
        [NonSerialized] private float line_width;

        /// <summary>
        /// Stores the line style for plotting. Will be applied to all child spectra
        /// and overrides their plotting line style. Requires IPlotter.DrawLines()
        /// </summary>
        [NonSerialized] private LineStyle line_style;

        /// <summary>
        /// Stores the marker style for plotting. Will be applied to all child spectra
        /// and overrides their plotting marker style. Requires IPlotter.DrawMarkers()
        /// </summary>
        [NonSerialized] private MarkerStyle marker_style;

        /// <summary>
        /// Stores the Z order for plotting.
        /// </summary>
        [NonSerialized] private int z_order;

        /// <summary>
        /// Holds the number of currently active instances.
        /// </summary>
        [NonSerialized] private static long instances = 0;


        /// <summary>
        /// Init a spectrum with default parameters
        /// </summary>
        public Spectrum()
        {
            Initialize();
            RawIntensity = new DataSet();
        }


        /// <summary>
        /// Init a spectrum with a wavelength limits object
        /// </summary>
        public Spectrum(WavelengthLimits limits)
          : this()
        {
            if (limits != null) WavelengthLimits = new WavelengthLimits(limits);
        }


        /// <summary>
        /// Init a spectrum with a target intensity dataset and a wavelength limits object
        /// </summary>
        public Spectrum(DataSet raw_intensity, WavelengthLimits limits)
          : this(limits)
        {
            // The dataset is copied, so the caller's instance is not tagged or altered by this
            // spectrum.
            this.raw_intensity = new DataSet(raw_intensity);
        }


        /// <summary>
        /// Create a spectrum from a collection of x values and a constant y value
        /// </summary>
        public Spectrum(IEnumerable<double> x, double y, WavelengthLimits limits)
          : this(limits)
        {
            List<double> l = new List<double>();
            // One y value per x; for example, x = {400, 500, 600} and y = 1 give three intensities
            // of 1.
            for (int i = 0; i < x.Count(); ++i) l.Add(y);
            raw_intensity = new DataSet(x, l);
        }


        /// <summary>
        /// Copy constructor.
        ///
        /// The (X-, Y-, Z-Order, color, linestyle and markerstyle will <b>not</b> be copied, because the additional
        /// plotting styles should <b>not</b> be a part of the spectrum object.
        /// If you want to transfer the plotting style, use the Clone() method.
        /// </summary>
        public Spectrum(Spectrum spectrum)
          : this(spectrum.RawIntensity, spectrum.WavelengthLimits)
        {
            // Requires the source CultureInfo to be non-null.
            this.CultureInfo = new CultureInfo(spectrum.CultureInfo.Name);
            this.Timestamp = spectrum.Timestamp;

            if (spectrum.DarkIntensity != null) dark_intensity = new DarkIntensity(spectrum.DarkIntensity);

            // The reference is deep-cloned, so the copy and the source do not share it.
            if (spectrum.HasReference) reference = spectrum.Reference.Clone();

            this.Creator = spectrum.Creator;

            this.SpectrumType = spectrum.SpectrumType;
            this.ProbeType = spectrum.ProbeType;
            this.Serial = spectrum.Serial;
            this.FirmwareVersion = spectrum.FirmwareVersion;
            this.FirmwareRevision = spectrum.FirmwareRevision;
            this.AverageCount = spectrum.AverageCount;
            this.LutTimestamp = spectrum.LutTimestamp;
            this.Comment = spectrum.Comment;

            if (spectrum.HasAddData) this.AddData = (uint[])spectrum.AddData.Clone();

            this.SpectralResolution = spectrum.SpectralResolution;

            this.Number = spectrum.Number;
            this.FileInfo = spectrum.FileInfo;
            this.IsComplete = spectrum.IsComplete;
            this.IsFromFile = spectrum.IsFromFile;

            if (spectrum.HasWavelengthCorrection)
                wavelength_correction = new WavelengthCorrection(spectrum.WavelengthCorrection);

            if (spectrum.HasAdcCorrection)
                adc_correction = new DataSet(spectrum.AdcCorrection);

            if (spectrum.HasLinearDistortion) linear_distortion = new LinearDistortion(spectrum.LinearDistortion);

            if (spectrum.HasSystemFunctionCorrection)
                system_function_correction = (double[])spectrum.SystemFunctionCorrection.Clone();

            limit_bandwidth = spectrum.LimitBandwidth;

            if (spectrum.HardwareInfo != null) HardwareInfo = (byte[])spectrum.HardwareInfo.Clone();

            // Absorbance is computed right away from the copied reference and dark level.
            UpdateAbsorbance();
        }


        /// <summary>
        /// Overrides the initialization with default when deserializing
        /// </summary>
        [OnDeserializing]
        private void SetValuesOnDeserializing(StreamingContext context)
        {
            // Data-contract deserialization builds the object without running a constructor, so
            // this sets the defaults that serialized members then overwrite. The non-serialized
            // plotting fields and caches keep these values. The generated id is replaced whenever
            // the stream carries an Id.
            Initialize();
        }


        /// <summary>
        /// Initialize a spectrum with default values.
        ///
        /// This must not be done in the default constructor, because this leads to strange
        /// effects when deserializing
        /// </summary>
        private void Initialize()
        {
            IsComplete = true;
            IsFromFile = true;

            color = Color.EMPTY;
            line_width = 2.0f;
            line_style = LineStyle.Inherit;
            marker_style = MarkerStyle.Cross1;
            z_order = int.MaxValue;

            CultureInfo = STANDARD_CULTURE;
            // The id uses the counter value before the increment below, so the first spectrum
            // created gets "spectrum_0".
            id = "spectrum_" + instances.ToString();
            label = string.Empty;
            Comment = string.Empty;
            Serial = string.Empty;
            FirmwareVersion = string.Empty;
            FirmwareRevision = string.Empty;
            LutTimestamp = string.Empty;
            Creator = string.Empty;

            IsVisible = true;
            Timestamp = DateTime.Now;

            HardwareInfo = new byte[] {};
            // A dark intensity of 0.0 means "no dark level", because HasDarkIntensity tests for
            // exactly zero.
            dark_intensity = new DarkIntensity(0.0, 0.0);
            SpectrumType = SpectrumType.Unknown;
            ProbeType = ProbeType.Unknown;

            _intensity = null;
            absorbance = null;
            absorbance_limit = null;
            reflectance = null;

            AddData = null;
            Number = -1;
            FileInfo = null;

            IsComplete = true;
            IsFromFile = true;

            AverageCount = -1;
            SpectralResolution = 10.0;

            wavelength_correction = null;
            adc_correction = null;
            linear_distortion = null;
            limit_bandwidth = false;
            wavelength_limits = null;

            DefaultStyle = true;

            instances++;
        }


        /// <summary>
        /// Compares the timestamps of 2 spectra
        /// </summary>
        public int CompareTo(Spectrum spectrum)
        {
            // A null argument sorts before every spectrum. Ordering uses the timestamp only, so
            // CompareTo returning 0 does not mean Equals is true.
            if (spectrum == null) return 1;
            return Timestamp.CompareTo(spectrum.Timestamp);
        }


        /// <summary>
        /// This function is called automatically whenever the reference spectrum
        /// or the (raw) intensity spectrum change.
        /// </summary>
        private void UpdateAbsorbance()
        {
            if (HasReference && HasDarkIntensity)
            {
                absorbance = DataSet.Absorbance(Intensity,
                                                Reference.Intensity,
                                                DarkIntensity);
                absorbance_limit = DataSet.AbsorbanceLimit(Reference.Intensity, DarkIntensity);
            }
            else
            {
                absorbance = null;
                absorbance_limit = null;
            }
        }


        /// <summary>
        /// This function is called automatically whenever the reference spectrum
        /// or the (raw) intensity spectrum change.
        /// </summary>
        private void UpdateReflectance()
        {
            if (HasReference && HasDarkIntensity)
                reflectance = DataSet.Reflectance(Intensity, Reference.Intensity);
            else
                reflectance = null;
        }


        /// <summary>
        /// Clones the spectrum with colors and line styles
        /// </summary>
        public Spectrum Clone()
        {
            // Id and Label are set through the fields, because the copy constructor gives a copy a
            // fresh generated id.
            Spectrum clone = new Spectrum(this) { id = this.Id,
                                                  label = this.Label,
                                                  DefaultLabel = this.DefaultLabel,
                                                  SpectrumType = this.SpectrumType };

            if (!DefaultStyle)
            {
                clone.Color = this.Color;
                clone.LineStyle = this.LineStyle;
                clone.LineWidth = this.LineWidth;
            }

            // The copy constructor has counted the clone as a new instance; this takes that count
            // back.
            instances--;

            return clone;
        }


        /// <summary>
        /// Applies the corrections specified by the passed bit mask to the raw
        /// data. This method is mainly used for preparing the raw data for
        /// serialization.
        /// </summary>
        public void ApplyCorrectionsToRawData(CorrectionMask mask)
        {
            // The 15 nm bandwidth filter is never written into the raw data. Intensity applies it
            // on read when LimitBandwidth is set.
            DataSet intensity = GetCorrectedRawIntensity(mask, false);
            if (HasDarkIntensity)
            {
                // The dark level gets the same ADC and linear-distortion steps as the data, so
                // subtracting it compares values on one scale.
                DarkIntensity dark_intensity = GetCorrectedDarkIntensity(mask);
                if ((mask & CorrectionMask.DarkIntensity) != 0)
                {
                    // Once the dark level is subtracted, the counts no longer match the levels at
                    // which the ADC table is interpolated. An ADC correction left out of the mask
                    // is therefore dropped, not kept for later.
                    if (HasAdcCorrection && ((mask & CorrectionMask.Adc) == 0))
                        adc_correction = null;
                    // The dark level must pass through the same linear distortion as the data
                    // before it is subtracted. Subtracting without it is refused.
                    if (HasLinearDistortion && ((mask & CorrectionMask.LinearDistortion) == 0))
                        throw new ArgumentException(Catalog.GetString("Cannot apply dark-intensity correction without linear-distortion correction."));
                    intensity = intensity - dark_intensity.Intensity;
                }
                else
                {
                    // The dark level is not subtracted here, so the corrected value is stored in
                    // its place to match the corrected data.
                    this.dark_intensity = dark_intensity;
                }
            }
            // GetCorrectedRawIntensity has already moved the data onto the corrected wavelength
            // scale. This resamples it back onto the stored raw X grid, so the raw data keeps its
            // original wavelengths.
            if (HasWavelengthCorrection && ((mask & CorrectionMask.WavelengthCorrection) != 0))
                intensity = InterpolateWavelengths(intensity, RawIntensity.X);
            // Points are cropped by wavelength value. The "<" pass is removed before the ">" pass
            // is searched, because RemoveAt shifts the indices.
            if (HasWavelengthLimits && ((mask & CorrectionMask.WavelengthLimits) != 0))
            {
                List<int> outliers;
                double min = WavelengthLimits.Minimum;
                double max = WavelengthLimits.Maximum;
                outliers = intensity.Find('x', '<', min);
                intensity.RemoveAt(outliers);
                outliers = intensity.Find('x', '>', max);
                intensity.RemoveAt(outliers);
            }
            this.RawIntensity = intensity;

            // The reference receives the same mask, so the intensity/reference ratio still uses
            // equally corrected data.
            if (HasReference)
                Reference.ApplyCorrectionsToRawData(mask);
            
            // remove corrections if they have been applied to the raw data
            if (HasAdcCorrection && ((mask & CorrectionMask.Adc) != 0))
                adc_correction = null;
            if (HasSystemFunctionCorrection && ((mask & CorrectionMask.SystemFunction) != 0))
                system_function_correction = null;
            // An empty correction is kept instead of null; GetCorrectedRawIntensity skips it when
            // IsEmpty, so the applied shift is not applied a second time.
            if (HasWavelengthCorrection && ((mask & CorrectionMask.WavelengthCorrection) != 0))
                wavelength_correction = new WavelengthCorrection();
            if (HasWavelengthLimits && ((mask & CorrectionMask.WavelengthLimits) != 0))
                wavelength_limits = null;
            if (HasDarkIntensity && ((mask & CorrectionMask.DarkIntensity) != 0))
            {
                // Epsilon rather than zero keeps HasDarkIntensity true, because it tests for
                // exactly 0.0. Absorbance therefore stays computable after the dark level has been
                // folded into the raw data, while subtracting Epsilon again leaves the counts
                // practically unchanged.
                dark_intensity = new DarkIntensity(double.Epsilon,
                                                        this.DarkIntensity.Sigma);
            }
            // Offset 0 and factor 1 is the identity that GetCorrectedRawIntensity detects and
            // skips.
            if (HasLinearDistortion && ((mask & CorrectionMask.LinearDistortion) != 0))
                linear_distortion = new LinearDistortion(0.0, 1.0);

            // The corrections changed after the RawIntensity assignment, so the cached intensity
            // is dropped again and absorbance recomputed from the new state.
            _intensity = null;
            UpdateAbsorbance();
        }


        /// <summary>
        /// Converts the spectrum timestamps from UTC to local time representation.
        /// </summary>
        public void ConvertTimestampsToLocalTime()
        {
            Timestamp = Timestamp.ToLocalTime();
            DarkIntensity.SetTimestamp(DarkIntensity.Timestamp.ToLocalTime());
            if (HasWavelengthCorrection)
                WavelengthCorrection.Timestamp = WavelengthCorrection.Timestamp.ToLocalTime();
            if (string.IsNullOrEmpty(LutTimestamp)) return;
            // LutTimestamp is stored as text, so it is parsed, converted and written back with its
            // UTC offset ("zzz"). DateTime.ToLocalTime treats an Unspecified kind as UTC and
            // leaves a Local value unchanged. DarkIntensity must be non-null.
            DateTime lut_timestamp = DateTime.Parse(LutTimestamp);
            lut_timestamp = lut_timestamp.ToLocalTime();
            LutTimestamp = lut_timestamp.ToString("yyyy-MM-ddTHH:mm:sszzz");
        }


        /// <summary>
        /// Converts the spectrum timestamps from local into UTC time representation.
        /// </summary>
        public void ConvertTimestampsToUniversalTime()
        {
            Timestamp = this.Timestamp.ToUniversalTime();
            DarkIntensity.SetTimestamp(this.DarkIntensity.Timestamp.ToUniversalTime());
            if (HasWavelengthCorrection)
                WavelengthCorrection.Timestamp = this.WavelengthCorrection.Timestamp.ToUniversalTime();
            if (string.IsNullOrEmpty(LutTimestamp)) return;
            // DateTime.ToUniversalTime treats an Unspecified kind as local time and leaves a Utc
            // value unchanged.
            DateTime lut_timestamp = DateTime.Parse(LutTimestamp);
            lut_timestamp = lut_timestamp.ToUniversalTime();
            LutTimestamp = lut_timestamp.ToString("yyyy-MM-ddTHH:mm:sszzz");
        }


        /// <summary>
        /// Zero and negative values print as "n/a". That is why unset limits are passed as -1, and
        /// why an AverageCount default of -1 shows as "n/a".
        /// </summary>
        private string _na(double val, string fmt, string unit)
        {
            if (val <= 0.0) return Catalog.GetString("n/a");
            return val.ToString(fmt) + unit;
        }


        private string _na(string val)
        {
            if (string.IsNullOrEmpty(val)) return Catalog.GetString("n/a");
            return val;
        }


        /// <summary>
        /// Comparer for Serial + Timestamp
        /// </summary>
        public override int GetHashCode()
        {
            // The hash uses only members that Equals compares first, so equal spectra get equal
            // hashes. Reading HasAbsorbance may compute the absorbance.
            return ((Timestamp.GetHashCode() * 397) ^ Serial.GetHashCode()) * 397 ^ HasAbsorbance.GetHashCode();
        }


        /// <summary>
        /// Comparer for Serial + Timestamp
        /// </summary>
        public override bool Equals(object obj)
        {
            Spectrum spectrum = obj as Spectrum;
            if (spectrum == null) return false;
            // Equal means same timestamp, same serial and the same data: absorbance when both have
            // it, otherwise the corrected intensity.
            if (Timestamp != spectrum.Timestamp) return false;
            if (Serial != spectrum.Serial) return false;
            if (HasAbsorbance != spectrum.HasAbsorbance) return false;
            if (HasAbsorbance) return Absorbance.Equals(spectrum.Absorbance);
            return Intensity.Equals(spectrum.Intensity);
        }


        /// <summary>
        /// Overrides the ToString method to return dark intensity, wavelength limits, serial,
        /// firmware version / release and timestamp
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();

            builder.AppendFormat(Catalog.GetString("Type:                      {0}"), SpectrumType); builder.AppendLine();

            builder.AppendFormat(Catalog.GetString("Label:                     {0}"), _na(Label)); builder.AppendLine();

            string filename = string.Empty;
            string location = string.Empty;
            if (FileInfo != null) { filename = FileInfo.Name; location = FileInfo.DirectoryName; }

            builder.AppendFormat(Catalog.GetString("Filename:                  {0}"), _na(filename)); builder.AppendLine();
            builder.AppendFormat(Catalog.GetString("Location:                  {0}"), _na(location)); builder.AppendLine();
            builder.AppendFormat(Catalog.GetString("Timestamp:                 {0}"), _na(Timestamp.ToString())); builder.AppendLine();

            builder.AppendFormat(Catalog.GetString("Dark intensity value:      {0}"), _na(this.DarkIntensity.Intensity, "f5", "")); builder.AppendLine();
            builder.AppendFormat(Catalog.GetString("Dark intensity sigma:      {0}"), _na(this.DarkIntensity.Sigma, "f5", "")); builder.AppendLine();
            builder.AppendFormat(Catalog.GetString("Dark intensity timestamp:  {0}"), _na(this.DarkIntensity.Timestamp.ToString())); builder.AppendLine();

            double wmin = -1.0; double wmax = -1.0;
            if (HasWavelengthLimits) { wmin = WavelengthLimits.Minimum; wmax = WavelengthLimits.Maximum; }

            builder.AppendFormat(Catalog.GetString("Wavelength minimum:        {0}"), _na(wmin, "f1", "nm")); builder.AppendLine();
            builder.AppendFormat(Catalog.GetString("Wavelength maximum:        {0}"), _na(wmax, "f1", "nm")); builder.AppendLine();
            builder.AppendFormat(Catalog.GetString("Spectral resolution:       {0}"), _na(SpectralResolution, "f1", "nm")); builder.AppendLine();
            builder.AppendFormat(Catalog.GetString("Averaging count:           {0}"), _na(AverageCount, "f0", "")); builder.AppendLine();
            builder.AppendFormat(Catalog.GetString("Spectrum type:             {0}"), _na(SpectrumType.ToString())); builder.AppendLine();
            builder.AppendFormat(Catalog.GetString("Probe type:                {0}"), _na(ProbeType.ToString())); builder.AppendLine();
            builder.AppendFormat(Catalog.GetString("Has ADC correction:        {0}"), _na(HasAdcCorrection.ToString())); builder.AppendLine();
            builder.AppendFormat(Catalog.GetString("Has wavelength correction: {0}"), _na(HasWavelengthCorrection.ToString())); builder.AppendLine();
            builder.AppendFormat(Catalog.GetString("Spectrometer serial:       {0}"), _na(Serial)); builder.AppendLine();
            builder.AppendFormat(Catalog.GetString("Firmware version:          {0}"), _na(FirmwareVersion)); builder.AppendLine();
            builder.AppendFormat(Catalog.GetString("Firmware revision:         {0}"), _na(FirmwareRevision)); builder.AppendLine();
            builder.AppendFormat(Catalog.GetString("LUT timestamp:             {0}"), _na(LutTimestamp)); builder.AppendLine();

            string hardware_info = string.Empty;
            // The bytes are joined with the spectrum culture's list separator and the trailing one
            // is trimmed; with en-US, {1, 2} prints "1,2".
            foreach (byte b in HardwareInfo)
                hardware_info += b.ToString() + CultureInfo.TextInfo.ListSeparator;

            builder.AppendFormat(Catalog.GetString("Hardware info:             {0}"), _na(hardware_info.TrimEnd(CultureInfo.TextInfo.ListSeparator.ToCharArray()))); builder.AppendLine();
            builder.AppendFormat(Catalog.GetString("Created with:              {0}"), _na(Creator)); builder.AppendLine();

            if (AddData != null)
            {
                for (int i = 0; i < AddData.Length; ++i)
                {
                    builder.AppendFormat(Catalog.GetString("Additional data:           {0}"), _na(AddData[i], "f0", ""));
                    if (i < AddData.Length - 1)
                        builder.AppendLine();
                }
            }

            return builder.ToString();
        }
        
        
        /// <summary>
        /// For internal purposes.
        /// </summary>
        public void _SetAbsorbance(DataSet ds)
        {
            absorbance = new DataSet(ds) { Id = this.Id,
                                           Label = this.Label,
                                           DataType = DataType.Absorbance };
        }


        /// <summary>
        /// Calculates a mean spectrum from a spectra. All spectra must have been measured with one device,
        /// otherwise they are not directly comparable because of different wavelength scales. In this case,
        /// an exception is thrown.
        /// </summary>
        public static Spectrum GetMeanSpectrum(IEnumerable<Spectrum> spectra)
        {
            // Each check requires one distinct value across all spectra. A missing reference or
            // wavelength correction counts as a value of its own (null), so mixing spectra with
            // and without one is refused.
            if (spectra.Select(s => s.Serial).Distinct().Count() > 1)
                throw new Exception(Catalog.GetString("Cannot calculate mean spectrum of spectra originated from different instruments."));
            
            if (spectra.Select(s => s.HasAbsorbance).Distinct().Count() > 1)
                throw new Exception(Catalog.GetString("Cannot calculate mean spectrum of mixed intensity and absorbance spectra."));
            
            if (spectra.Select(s => s.Reference?.Timestamp).Distinct().Count() > 1)
                throw new Exception(Catalog.GetString("Cannot calculate mean spectrum of spectra with different White Reference spectra."));
            
            if (spectra.Select(s => s.DarkIntensity.Timestamp).Distinct().Count() > 1)
                throw new Exception(Catalog.GetString("Cannot calculate mean spectrum of spectra with different dark intensities."));
            
            if (spectra.Select(s => s.WavelengthCorrection?.Timestamp).Distinct().Count() > 1)
                throw new Exception(Catalog.GetString("Cannot calculate mean spectrum of spectra with different Wavelength Corrections."));
            
            // An empty sequence fails at First(). The first spectrum's X grid is the common grid;
            // the others are interpolated onto it before summing.
            DataSet set = new DataSet(spectra.First().RawIntensity);
            foreach (Spectrum spectrum in spectra.Skip(1))
                set += spectrum.RawIntensity.Interpolate(set.X);

            // Point-wise mean; for example, 100 and 110 at the same wavelength give 105.
            set /= spectra.Count();
            
            // The metadata, reference and corrections come from the first spectrum; only the raw
            // data is replaced.
            Spectrum ret = spectra.First().Clone();
            ret.RawIntensity = set;
            
            return ret;
        }


        /// <summary>
        /// Returns a filtered copy and leaves this spectrum unchanged.
        /// </summary>
        public Spectrum FirLowpassFilter(double[] coeffs)
        {
            Spectrum spc = new Spectrum(this);
            if (!HasReference || !HasDarkIntensity)
            {
                spc.RawIntensity = RawIntensity.FirLowpassFilter(coeffs);
                return spc;
            }

            // When absorbance is computable, the reference is filtered with the same coefficients,
            // so the ratio uses equally smoothed data.
            Spectrum ref_spc = Reference.Clone();
            ref_spc.RawIntensity = ref_spc.RawIntensity.FirLowpassFilter(coeffs);
            spc.Reference = ref_spc;

            spc.RawIntensity = RawIntensity.FirLowpassFilter(coeffs);

            return spc;
        }


        /// <summary>
        /// Resamples an intensity dataset onto the given wavelength grid with a natural cubic
        /// spline. Both X lists must be non-empty and ascending, because the edges are taken from
        /// the first and last entries.
        /// </summary>
        private DataSet InterpolateWavelengths(DataSet intensity, List<double> wavelengths)
        {
            List<double> wl_ext = new List<double>(intensity.X);
            List<double> ii_ext = new List<double>(intensity.Y);

            // extend the intensities and wavelengths by two entries with larger and
            // smaller wavelengths than the original considered wavelength to include
            // the wavelength range of the new wavelength scale
            wl_ext.Insert(0, wavelengths[0] - 200.0);
            // Two padding points are added on each side, 200 and 400 nm beyond the target grid,
            // repeating the edge intensity. For a target of 500 to 1000 nm, the pads sit at 100,
            // 300, 1200 and 1400 nm. The spline then covers the whole target range and runs flat
            // at the ends instead of extrapolating.
            wl_ext.Insert(0, wavelengths[0] - 400.0);
            wl_ext.Add(wavelengths[wavelengths.Count - 1] + 200.0);
            wl_ext.Add(wavelengths[wavelengths.Count - 1] + 400.0);
            ii_ext.Insert(0, ii_ext[0]);
            ii_ext.Insert(0, ii_ext[0]);
            ii_ext.Add(ii_ext[ii_ext.Count - 1]);
            ii_ext.Add(ii_ext[ii_ext.Count - 1]);

            DataSet set = new DataSet(wl_ext, ii_ext);

            return set.Interpolate(wavelengths, InterpolationType.NaturalCubic);
        }


        /// <summary>
        /// Matches intensities of a new spectrum to a reference spectrum.
        /// 
        /// The NEW spectrum is modified according to:
        /// NEW' = slope * NEW + offset
        /// </summary>
        public static LinearDistortion MatchIntensities(Spectrum ref_spectrum,
                                                        Spectrum new_spectrum,
                                                        double min,
                                                        double max)
        {
            List<Spectrum> ref_spectra = new List<Spectrum>();
            List<Spectrum> fit_spectra = new List<Spectrum>();

            ref_spectra.Add(ref_spectrum);
            fit_spectra.Add(new_spectrum);

            return MatchIntensities(ref_spectra, fit_spectra, min, max);
        }


        /// <summary>
        /// Matches intensities of a new spectrum to a reference spectrum.
        /// 
        /// The NEW spectrum is modified according to:
        /// NEW' = slope * NEW + offset
        /// </summary>
        public static LinearDistortion MatchIntensities(List<Spectrum> ref_spectra,
                                                        List<Spectrum> fit_spectra,
                                                        double min,
                                                        double max)
        {
            if (ref_spectra.Count != fit_spectra.Count)
                throw new ArgumentException(Catalog.GetString("Dimension of reference spectrum and new spectrum must be the same."));

            DataSet ref_union = null;
            DataSet fit_union = null;

            // Each pair is copied first, because ApplyCorrectionsToRawData rewrites the spectra it
            // runs on and the caller's spectra must stay unchanged.
            for (int i = 0; i < ref_spectra.Count; ++i)
            {
                // make a copy of the spectra
                Spectrum ref_spectrum = new Spectrum(ref_spectra[i]);
                Spectrum fit_spectrum = new Spectrum(fit_spectra[i]);

                // correct for ADC and wavelength nonlinearity
                CorrectionMask mask = CorrectionMask.Adc |
                                      CorrectionMask.WavelengthCorrection |
                                      CorrectionMask.LinearDistortion |
                                      CorrectionMask.WavelengthLimits;
                ref_spectrum.ApplyCorrectionsToRawData(mask);
                fit_spectrum.ApplyCorrectionsToRawData(mask);

                DataSet ref_set = ref_spectrum.RawIntensity;
                // The fit data is resampled onto the reference X grid, so both sets have the same
                // length and index i means the same wavelength in each.
                DataSet fit_set = fit_spectrum.RawIntensity.Interpolate(ref_spectrum.RawIntensity.X);

                // remove outliers
                List<int> outliers;
                // The outlier indices come from the reference set and are removed from both sets,
                // which keeps them aligned. The lower bound is removed before the upper bound is
                // searched, because removal shifts the indices.
                outliers = ref_set.Find('X', '<', min);
                ref_set.RemoveAt(outliers);
                fit_set.RemoveAt(outliers);

                outliers = ref_set.Find('X', '>', max);
                ref_set.RemoveAt(outliers);
                fit_set.RemoveAt(outliers);

                // Points from all pairs are pooled, so one offset and factor is fitted over every
                // spectrum pair.
                if (ref_union == null) ref_union = ref_set; else ref_union.AddRange(ref_set);
                if (fit_union == null) fit_union = fit_set; else fit_union.AddRange(fit_set);
            }

            // calculate offset and slope
            LevenbergMarquardt.MatchLinearFit fit = new LevenbergMarquardt.MatchLinearFit(ref_union, fit_union, 1.0);
            double[] A = LevenbergMarquardt.Fit(fit).Coefficients;
            
            return new LinearDistortion(A[0], A[1]);
        }


        private DataSet GetCorrectedRawIntensity(CorrectionMask mask, bool apply_filter)
        {
            // When no correction is set at all, the stored raw dataset itself is returned, not a
            // copy, regardless of the mask. Callers must not modify the result in place.
            if (!HasAdcCorrection
             && !HasSystemFunctionCorrection
             && !LimitBandwidth
             && !HasWavelengthCorrection
             && !HasWavelengthLimits
             && !HasLinearDistortion)
                return RawIntensity;

            // Copy in the raw intensity
            DataSet set = new DataSet(RawIntensity);

            // The ADC table is interpolated at each measured count value (Y), not at the
            // wavelength. For example, a count of 1000 with a table value of 3 becomes 997. ADC
            // runs first because it depends on the untouched counts.
            if (HasAdcCorrection && ((mask & CorrectionMask.Adc) != 0))
                set -= adc_correction.Interpolate(set.Y, InterpolationType.NaturalCubic);

            if (HasSystemFunctionCorrection && ((mask & CorrectionMask.SystemFunction) != 0))
                set = set.FirLowpassFilter(system_function_correction);

            // Optional bandwidth limit, applied after the system-function filter and before the
            // wavelength scale is changed.
            if (apply_filter)
                set = set.FirLowpassFilter(DataSet.Get15nmFirLowpassCoefficients());

            if (HasWavelengthCorrection && !WavelengthCorrection.IsEmpty
             && ((mask & CorrectionMask.WavelengthCorrection) != 0))
                set = WavelengthCorrection.CorrectedSpectrum(set);

            if (HasWavelengthLimits && ((mask & CorrectionMask.WavelengthLimits) != 0))
                set = WavelengthLimits.CorrectedSpectrum(set);

            // Applies y' = k * y + b; for example, k = 1.02 and b = -5 map 1000 to 1015.
            if (HasLinearDistortion && ((mask & CorrectionMask.LinearDistortion) != 0))
            {
                double b = LinearDistortion.Offset;
                double k = LinearDistortion.Factor;

                // Offset 0 and factor 1 is the identity, so the arithmetic on the dataset is
                // skipped.
                if (!((b.Equals(0.0)) && (k.Equals(1.0))))
                {
                    DataSet.Operand op = new DataSet.Operand(0.0, b);
                    DataSet.Operand ok = new DataSet.Operand(1.0, k);

                    set = set * ok + op;
                }
            }

            return set;
        }

        public DarkIntensity GetCorrectedDarkIntensity(CorrectionMask mask)
        {
            // When neither ADC nor linear distortion is both present and selected, the stored dark
            // object is returned as it is.
            if (((!HasAdcCorrection) || ((mask & CorrectionMask.Adc) == 0))
             && ((!HasLinearDistortion) || ((mask & CorrectionMask.LinearDistortion) == 0)))
                return DarkIntensity;
            // A zero dark level means "none" and is returned unchanged, so HasDarkIntensity stays
            // false.
            if (!HasDarkIntensity) return DarkIntensity;

            double dark = DarkIntensity.Intensity;

            if (HasAdcCorrection && ((mask & CorrectionMask.Adc) != 0))
            {
                DataSet d = adc_correction.Interpolate(new double[] { dark },
                                                       InterpolationType.NaturalCubic);
                dark -= d.Y[0];
            }

            double b = 0.0;
            double k = 1.0;
            if (HasLinearDistortion && ((mask & CorrectionMask.LinearDistortion) != 0))
            {
                b = LinearDistortion.Offset;
                k = LinearDistortion.Factor;
            }

            // Same order as for the data: ADC first, then k * dark + b. For example, with dark
            // 1000, ADC value 3, k = 1.02 and b = -5, the result is 997 * 1.02 - 5 = 1011.94. The
            // sigma is kept as it is.
            return new DarkIntensity((dark * k) + b, DarkIntensity.Sigma);
        }


        /// <summary>
        /// For internal purposes.
        /// 
        /// Calculates a mean absorbance spectrum.
        /// 
        /// All spectra must have been measured with one device, otherwise they are
        /// not directly comparable because of different wavelength scales. In this case,
        /// an exception is thrown.
        /// </summary>
        public static Spectrum GetMeanAbsorbance(IEnumerable<Spectrum> spectra)
        {
            // Null and empty input are refused before First() is used for the wavelength limits.
            if ((spectra == null) || (spectra.Count() == 0))
                throw new Exception("At least one spectrum is needed to calculate a mean spectrum.");

            return GetMeanAbsorbance(spectra.Select(s => s.Absorbance),
                                     spectra.First().WavelengthLimits);
        }


        /// <summary>
        /// For internal purposes.
        /// 
        /// Calculates the mean absorbance from a bunch of absorbance data sets.
        /// </summary>
        public static Spectrum GetMeanAbsorbance(IEnumerable<DataSet> data_sets,
                                                 WavelengthLimits wavelength_limits)
        {
            DataSet abs = DataSet.Mean(data_sets);
            DataSet tr = new DataSet(abs.X, 1);

            // Builds an intensity of 1 / 10^A over a constant reference of 1, so the stored mean
            // absorbance is carried as intensity data. For example, a mean absorbance of 2 becomes
            // an intensity of 0.01. The Epsilon dark intensity makes HasDarkIntensity true, which
            // absorbance requires, without shifting the values.
            return new Spectrum(tr / DataSet.Pow(10, abs), wavelength_limits)
                         { Reference = new Spectrum(tr, wavelength_limits),
                           DarkIntensity = new DarkIntensity(double.Epsilon,0) };
        }


        /// <summary>
        /// True, if a valid reference spectrum was <i>explicitly</i> set
        /// </summary>
        public bool HasReference { get { return reference != null; } }


        /// <summary>
        /// True, if the intensity spectrum, a reference spectrum and a dark intensity
        /// was set.
        /// </summary>
        public bool HasAbsorbance
        {
            get
            {
                // Reading this property may compute absorbance. It is true only when both a
                // reference and a non-zero dark level exist.
                if ((absorbance == null) || (absorbance_limit == null))
                    UpdateAbsorbance();

                return ((absorbance != null) && (absorbance_limit != null));
            }
        }


        /// <summary>
        /// True, if the intensity spectrum, a reference spectrum and a dark intensity
        /// was set.
        /// </summary>
        public bool HasReflectance
        {
            get
            {
                // Reading this property may compute reflectance. It needs a reference and a
                // non-zero dark level.
                if (reflectance == null) UpdateReflectance();
                return reflectance != null;
            }
        }


        /// <summary>
        /// True, if a valid dark intensity was <i>explicitly</i> set
        /// </summary>
        public bool HasDarkIntensity { get { return this.DarkIntensity.Intensity != 0.0; } }


        /// <summary>
        /// True, if a valid wavelength correction was <i>explicitly</i> set
        /// </summary>
        public bool HasWavelengthCorrection { get { return wavelength_correction != null; } }


        /// <summary>
        /// True, if a valid wavelength limit object was <i>explicitly</i> set
        /// </summary>
        public bool HasWavelengthLimits { get { return wavelength_limits != null; } }


        /// <summary>
        /// True, if a valid ADC correction was <i>explicitly</i> set
        /// </summary>
        public bool HasAdcCorrection { get { return adc_correction != null; } }


        /// <summary>
        /// True, if a valid system function correction was <i>explicitly</i> set
        /// </summary>
        public bool HasSystemFunctionCorrection { get { return system_function_correction != null; } }


        /// <summary>
        /// True, if a linear distortion is specified.
        /// </summary>
        public bool HasLinearDistortion { get { return linear_distortion != null; } }


        /// <summary>
        /// True, if some additional data was specified.
        /// </summary>
        public bool HasAddData { get { return AddData != null && AddData.Length != 0; } }


        /// <summary>
        /// The raw (uncorrected) intensity
        /// </summary>
        public DataSet RawIntensity
        {
            get { return raw_intensity; }
            set
            {
                // The value must not be null. The dataset takes the spectrum's Id and Label, and
                // all derived data is dropped.
                raw_intensity = value;
                raw_intensity.Id = Id;
                raw_intensity.Label = Label;

                _intensity = null;
                absorbance = null;
                reflectance = null;
            }
        }


        /// <summary>
        /// The reference spectrum
        /// </summary>
        public Spectrum Reference
        {
            get { return reference; }
            set
            {
                if (value != null)
                {
                    // The reference is stored as a copy that shares this spectrum's Id and Label,
                    // so later changes to the passed spectrum do not reach it.
                    reference = new Spectrum(value) { Id = this.Id, Label = this.Label };
                    // A reference without its own dark level or linear distortion inherits this
                    // spectrum's, so that both sides of the ratio are corrected alike.
                    if (HasDarkIntensity && (!reference.HasDarkIntensity))
                        reference.DarkIntensity = this.DarkIntensity;
                    if (HasLinearDistortion && (!reference.HasLinearDistortion))
                        reference.LinearDistortion = this.LinearDistortion;
                    // The bandwidth setting is always forced to match, so both spectra are
                    // filtered alike.
                    reference.LimitBandwidth = this.LimitBandwidth;
                }
                else
                    reference = null;

                absorbance = null;
                absorbance_limit = null;
                reflectance = null;
            }
        }


        /// <summary>
        /// The corrected spectrum
        /// </summary>
        public DataSet Intensity
        {
            get
            {
                if (this._intensity == null)
                {
                    // Every correction is applied here, plus the 15 nm filter when LimitBandwidth
                    // is set. The result is cached until a setter clears _intensity.
                    DataSet intensity = GetCorrectedRawIntensity(CorrectionMask.All, LimitBandwidth);
                    intensity.DataType = DataType.Intensity;
                    intensity.Label = Label;
                    intensity.Id = Id;

                    // The dark level is subtracted after all corrections, using the dark value
                    // corrected the same way.
                    if (HasDarkIntensity)
                        intensity -= GetCorrectedDarkIntensity(CorrectionMask.All).Intensity;

                    this._intensity = intensity;
                }
                return this._intensity;
            }
        }


        /// <summary>
        /// The dark intensity
        /// </summary>
        public DarkIntensity DarkIntensity
        {
            get { return dark_intensity; }
            set
            {
                dark_intensity = value;
                // Dark level, wavelength correction, limits, ADC, system function, linear
                // distortion and bandwidth are all pushed down to the reference, so the reference
                // always follows the same correction settings.
                if (HasReference) Reference.DarkIntensity = value;
                _intensity = null;
                absorbance = null;
                absorbance_limit = null;
                reflectance = null;
            }
        }


        /// <summary>
        /// The wavelength correction
        /// </summary>
        public WavelengthCorrection WavelengthCorrection
        {
            get { return wavelength_correction; }
            set
            {
                wavelength_correction = value;
                if (HasReference) Reference.WavelengthCorrection = value;
                _intensity = null;
                absorbance = null;
                reflectance = null;
            }
        }


        /// <summary>
        /// The wavelength limits
        /// </summary>
        public WavelengthLimits WavelengthLimits
        {
            get { return wavelength_limits; }
            set
            {
                wavelength_limits = value;
                if (HasReference) Reference.WavelengthLimits = value;
                _intensity = null;
                absorbance = null;
                reflectance = null;
            }
        }


        /// <summary>
        /// The ADC correction
        /// </summary>
        public DataSet AdcCorrection
        {
            get { return adc_correction; }
            set
            {
                // The comparison is by reference only. Assigning the same object does nothing and
                // keeps the caches.
                if (adc_correction == value) return;
                adc_correction = value;
                if (HasReference) Reference.AdcCorrection = value;

                _intensity = null;
                absorbance = null;
                reflectance = null;
            }
        }


        /// <summary>
        /// The system function correction
        /// </summary>
        public double[] SystemFunctionCorrection
        {
            get { return system_function_correction; }
            set
            {
                if ((system_function_correction != null)
                  && (system_function_correction.GetHashCode() == value.GetHashCode()))
                    return;
                system_function_correction = value;
                if (HasReference) Reference.SystemFunctionCorrection = value;

                _intensity = null;
                absorbance = null;
                reflectance = null;
            }
        }


        /// <summary>
        /// The linear correction for electronic noise (offset) and changes in timing (factor).
        /// </summary>
        public LinearDistortion LinearDistortion
        {
            get { return linear_distortion; }
            set
            {
                if (linear_distortion == value) return;
                linear_distortion = value;
                if (HasReference) Reference.LinearDistortion = value;

                _intensity = null;
                absorbance = null;
                reflectance = null;
            }
        }


        /// <summary>
        /// The absorbance spectrum
        /// </summary>
        public DataSet Absorbance
        {
            get
            {
                if (absorbance == null) UpdateAbsorbance();
                return absorbance;
            }
        }


        /// <summary>
        /// The maximum meaningful absorbance value
        /// </summary>
        public double AbsorbanceLimit
        {
            get
            {
                if (absorbance_limit == null) UpdateAbsorbance();
                // Throws when there is no reference or no dark level, because the limit then stays
                // null.
                return absorbance_limit.Value;
            }
        }


        /// <summary>
        /// The reflectance spectrum
        /// </summary>
        public DataSet Reflectance
        {
            get
            {
                if (reflectance == null) UpdateReflectance();
                return reflectance;
            }
        }


        /// <summary>
        /// Id of the spectrum.
        /// 
        /// The Id will also be propagated to the current wavelength set, so every spectrum
        /// with this Id can be recognized as sub or parent spectrum.
        /// </summary>
        public string Id
        {
            get { return id; }
            set
            {
                id = value;

                // Raw data is only tagged when IsComplete. The HasAbsorbance and HasReflectance
                // checks below may compute those datasets first, so that they also carry the new
                // Id.
                if (IsComplete) RawIntensity.Id = value;
                if (_intensity != null) _intensity.Id = value;

                if (HasReference) reference.Id = value;
                if (HasAbsorbance) absorbance.Id = value;
                if (HasReflectance) reflectance.Id = value;
            }
        }


        /// <summary>
        /// User-defined label of the spectrum
        /// </summary>
        public string Label
        {
            get { return label; }
            set
            {
                // Newlines become spaces, which keeps the label on one line. A null label throws
                // here. Any explicit label clears DefaultLabel.
                string label = value.Replace('\n', ' ');

                this.label = label;

                if (IsComplete) RawIntensity.Label = label;
                if (_intensity != null) _intensity.Label = label;

                if (HasReference) reference.Label = label;
                if (HasAbsorbance)  absorbance.Label = label;

                DefaultLabel = false;
            }
        }


        /// <summary>
        /// True if the label is the same as the spectrum Id
        /// </summary>
        public bool DefaultLabel { get; set; }

        
        /// <summary>
        /// Stays true until a color or line or marker style is set explicitly. Clone reads it to
        /// decide whether to copy the style.
        /// </summary>
        public bool DefaultStyle { get; set; }


        /// <summary>
        /// Returns the size of intensity spectrum
        /// </summary>
        public int Count { get { return RawIntensity.Count; } }


        /// <summary>
        /// A unique number for identifying the spectrum
        /// </summary>
        public long Number { get; set; }


        /// <summary>
        /// If false, only a meta data set has been loaded from a file.
        /// This can be used to speed up something.
        /// </summary>
        public bool IsComplete { get; set; }


        /// <summary>
        /// If true, the spectrum was loaded from a file
        /// </summary>
        public bool IsFromFile { get; set; }


        /// <summary>
        /// If set to true, remove artifacts from spectral correction
        /// </summary>
        public bool LimitBandwidth
        {
            get { return limit_bandwidth; }
            set
            {
                if (value == limit_bandwidth) return;
                limit_bandwidth = value;

                if (HasReference) Reference.LimitBandwidth = value;

                _intensity = null;
                absorbance = null;
                reflectance = null;
            }
        }


        /// <summary>
        /// True, if this spectrum contains a preview measurement. Spectra with Id="9_preview"
        /// will <b><i>not</i></b> be saved on auto save and destructive operations are deactivated.
        /// For internal purposes.
        /// </summary>
        public bool IsPreview { get { return Id == "9_preview"; } }
        

        /// <summary>
        /// True, if the spectrum was measured in one of the stream modes. Needed for displaying
        /// certain status messages.
        /// </summary>
        public bool IsStream
        {
            get { return (SpectrumType == SpectrumType.Stream) || (SpectrumType == SpectrumType.QuickStream); }
        }


        /// <summary>
        /// If not set (i.e. Color.EMPTY), a palette of color spaces will be used for plotting.
        /// </summary>
        public Color Color
        {
            get { return color; }
            set
            {
                color = value;
                RawIntensity.Color = value;

                if (_intensity != null) _intensity.Color = value;
                if (HasReference) reference.Color = value;
                if (HasAbsorbance) absorbance.Color = value;
                if (HasReflectance) reflectance.Color = value;

                // Any explicit style setter clears DefaultStyle, and Clone copies color, line
                // style and width only when it is cleared.
                DefaultStyle = false;
            }
        }


        /// <summary>
        /// The line width for plotting. Requires IPlotter.DrawLines().
        /// </summary>
        public float LineWidth
        {
            get { return line_width; }
            set
            {
                line_width = value;
                RawIntensity.LineWidth = value;

                if (_intensity != null) _intensity.LineWidth = value;
                if (HasReference) reference.LineWidth = value;
                if (HasAbsorbance) absorbance.LineWidth = value;
                if (HasReflectance) reflectance.LineWidth = value;

                DefaultStyle = false;
            }
        }


        /// <summary>
        /// The line style for plotting. Requires IPlotter.DrawLines().
        /// </summary>
        public LineStyle LineStyle
        {
            get { return line_style; }
            set
            {
                line_style = value;
                RawIntensity.LineStyle = value;

                if (_intensity != null) _intensity.LineStyle = value;
                if (HasReference) reference.LineStyle = value;
                if (HasAbsorbance) absorbance.LineStyle = value;
                if (HasReflectance) reflectance.LineStyle = value;

                DefaultStyle = false;
            }
        }


        /// <summary>
        /// The marker style for plotting. Requires IPlotter.DrawMarkers().
        /// </summary>
        public MarkerStyle MarkerStyle
        {
            get { return marker_style; }
            set
            {
                marker_style = value;
                RawIntensity.MarkerStyle = value;

                if (_intensity != null) _intensity.MarkerStyle = value;
                if (HasReference) reference.MarkerStyle = value;
                if (HasAbsorbance) absorbance.MarkerStyle = value;
                if (HasReflectance) reflectance.MarkerStyle = value;

                DefaultStyle = false;
            }
        }


        /// <summary>
        /// The Z-Order for plotting. Useful for writing styles.
        /// For internal purposes.
        /// </summary>
        public int ZOrder
        {
            get { return z_order; }
            set
            {
                z_order = value;
                RawIntensity.ZOrder = value;

                if (_intensity != null) _intensity.ZOrder = value;
                if (HasReference) reference.ZOrder = value;
                if (HasAbsorbance) absorbance.ZOrder = value;
                if (HasReflectance) reflectance.ZOrder = value;
            }
        }


        /// <summary>
        /// Identifier of the spectrum for plotting.
        /// </summary>
        public string PlotId { get; set; }


        /// <summary>
        /// If true, the spectrum will be plotted.
        /// </summary>
        public bool IsVisible { get; set; }


        /// <summary>
        /// DataContract serialization data
        /// </summary>
        public ExtensionDataObject ExtensionData
        {
            get { return extension_data; }
            set { extension_data = value; }
        }
    }
}
