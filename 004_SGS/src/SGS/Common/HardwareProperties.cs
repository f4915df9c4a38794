using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

using Obrinex.Unix;

namespace Obrinex.SGS.Common
{
	/// <summary>
	/// Hardware properties.
	/// </summary>
	[Serializable]
	public class HardwareProperties
	{
		/// <summary>
		/// Initialization
		/// </summary>
		public HardwareProperties()
			: base()
		{
			// These are the template values CreateTemplate writes. XmlSerializer calls this
			// constructor before applying the XML, so elements missing from a file keep these
			// defaults.
			Type = Catalog.GetString("n/a");
			GridConstant = 1600;
			IncidenceAngle = 10.0;
			DiffractionAngle = 15.0;
			MinTemperature = 15.0;
			MaxTemperature = 60.0;
			WavelengthDrift = 0.1;
			SpectralResolution = 10.0;
			Sensitivity = 0.0;
			SignalNoiseRatio = 200.0;
			DynamicRange = 0.0;
			MinWavelength = 1000.0;
			MaxWavelength = 1900.0;
			WavelengthIncrement = 1.0;
			WavelengthExtension = 0.0;
			MinAverage = 1;
			MaxAverage = 2000;
			MEMSInfo = 0;
			AdcConfigurationId = 0;
		}

		/// <summary>
		/// Initialization.
		/// </summary>
		/// <param name="type">Type</param>
		/// <param name="grid_constant">Grid instrument constant</param>
		/// <param name="incident_angle">Global incident angle</param>
		/// <param name="min_temp">Min. system temperature</param>
		/// <param name="max_temp">Max. system temperature</param>
		/// <param name="spectral_resolution">Spectral resolution</param>
		/// <param name="wavelength_drift">Wavelength drift</param>
		/// <param name="sensitivity">Sensitivity</param>
		/// <param name="signal_noise_ratio">Signal to noise ratio</param>
		/// <param name="dynamic_range">Dynamic range</param>
		/// <param name="refraction_angle">Refraction angle</param>
		/// <param name="min_average">Min. averaging value</param>
		/// <param name="max_average">Max. averaging value</param>
		public HardwareProperties(string type, double grid_constant, double incident_angle, double min_temp, double max_temp, double spectral_resolution, double wavelength_drift, double sensitivity, double signal_noise_ratio, double dynamic_range, double refraction_angle, uint min_average, uint max_average)
		{
			// MinWavelength, MaxWavelength, WavelengthIncrement, WavelengthExtension, MEMSInfo and
			// AdcConfigurationId are not set here and stay 0, so ToString shows n/a for the first
			// four and MEMSInfo. refraction_angle is stored as DiffractionAngle.
			Type = type;
			GridConstant = grid_constant;
			IncidenceAngle = incident_angle;
			DiffractionAngle = refraction_angle;
			MaxTemperature = max_temp;
			MinTemperature = min_temp;
			SpectralResolution = spectral_resolution;
			WavelengthDrift = wavelength_drift;
			Sensitivity = sensitivity;
			SignalNoiseRatio = signal_noise_ratio;
			DynamicRange = dynamic_range;
			MinAverage = min_average;
			MaxAverage = max_average;
		}

		/// <summary>
		/// Zeroes the values so ToString prints n/a for them; MEMSInfo and AdcConfigurationId keep
		/// their values. Nothing resets the flag afterwards.
		/// </summary>
		public void SetInvalid()
		{
			is_invalid = true;
			Type = Catalog.GetString("n/a");
			GridConstant = 0;
			IncidenceAngle = 0;
			DiffractionAngle = 0;
			MinTemperature = 0;
			MaxTemperature = 0;
			WavelengthDrift = 0;
			SpectralResolution = 0;
			Sensitivity = 0;
			SignalNoiseRatio = 0;
			DynamicRange = 0;
			MinWavelength = 0;
			MaxWavelength = 0;
			WavelengthIncrement = 0;
			WavelengthExtension = 0;
			MinAverage = 0;
			MaxAverage = 0;
		}

		/// <summary>
		/// Type.
		/// </summary>
		public string Type { get; set; }

		/// <summary>
		/// Grid constant.
		/// </summary>
		public double GridConstant { get; set; }

		/// <summary>
		/// Incidence angle.
		/// </summary>
		public double IncidenceAngle { get; set; }

		/// <summary>
		/// Diffraction angle.
		/// </summary>
		public double DiffractionAngle { get; set; }

		/// <summary>
		/// Max. temperature.
		/// </summary>
		public double MaxTemperature { get; set; }

		/// <summary>
		/// Min. temperature.
		/// </summary>
		public double MinTemperature { get; set; }

		/// <summary>
		/// Spectral resolution.
		/// </summary>
		public double SpectralResolution { get; set; }

		/// <summary>
		/// Wavelength drift.
		/// </summary>
		public double WavelengthDrift { get; set; }

		/// <summary>
		/// Sensitivity.
		/// </summary>
		public double Sensitivity { get; set; }

		/// <summary>
		/// Signal-to-noise ratio.
		/// </summary>
		public double SignalNoiseRatio { get; set; }

		/// <summary>
		/// Dynamic range.
		/// </summary>
		public double DynamicRange { get; set; }

		/// <summary>
		/// Min. wavelength.
		/// </summary>
		public double MinWavelength { get; set; }

		/// <summary>
		/// Max. wavelength.
		/// </summary>
		public double MaxWavelength { get; set; }

		/// <summary>
		/// Wavelength increment.
		/// </summary>
		public double WavelengthIncrement { get; set; }

		/// <summary>
		/// Wavelength extension.
		/// </summary>
		public double WavelengthExtension { get; set; }

		/// <summary>
		/// Min. averaging value.
		/// </summary>
		public uint MinAverage { get; set; }

		/// <summary>
		/// Max. averaging value.
		/// </summary>
		public uint MaxAverage { get; set; }

		/// <summary>
		/// MEMS information.
		/// </summary>
		public UInt16 MEMSInfo { get; set; }

		/// <summary>
		/// ADC configuration ID.
		/// </summary>
		public UInt16 AdcConfigurationId { get; set; }

		/// <summary>
		/// IsInvalid has no setter, so XmlSerializer neither writes nor reads it; an object loaded
		/// by Read always reports false.
		/// </summary>
		bool is_invalid = false;
		public bool IsInvalid
		{
			get
			{
				return is_invalid;
			}
		}


		/// <summary>
		/// Read hardware properties from file.
		/// </summary>
		/// <param name="file_path">File path</param>
		/// <returns>Hardware properties</returns>
		public static HardwareProperties Read(string file_path)
		{
			// FileMode.Open throws FileNotFoundException when the file is missing.
			using (var str = new FileStream(file_path, FileMode.Open, FileAccess.Read))
			{
				// deserialize
				var serializer = new XmlSerializer(typeof(HardwareProperties));
				// Malformed XML makes Deserialize throw InvalidOperationException; the null check
				// only covers a null result.
				return (HardwareProperties)serializer.Deserialize(str) ?? throw new Exception(Catalog.GetString("Error while deserialization."));
			}
		}

		/// <summary>
		/// Write hardware properties to file.
		/// </summary>
		/// <param name="file_path">File path</param>
		public void WriteToFile(string file_path)
		{
			// FileMode.Create overwrites and truncates an existing file.
			using (var str = new FileStream(file_path, FileMode.Create))
			{
				var serializer = new XmlSerializer(typeof(HardwareProperties));
				serializer.Serialize(str, this);
			}
		}

		/// <summary>
		/// Create hardware properties template.
		/// </summary>
		/// <param name="file_path">File path</param>
		public static void CreateTemplate(string file_path)
		{
			var props = new HardwareProperties();
			props.WriteToFile(file_path);
		}
		/// <summary>
		/// Any value of 0 or below prints as n/a, so Sensitivity 0 or MinTemperature -5 both show
		/// n/a.
		/// </summary>
		private string _na(double val, string fmt, string unit)
		{
			if (val <= 0)
			{
				return Catalog.GetString("n/a");
			}
			else
			{
				// Formats with the current culture: 10.0 with "f1" and "°" gives "10.0°", or
				// "10,0°" where the decimal separator is a comma.
				return val.ToString(fmt) + unit;
			}
		}

		/// <summary>
		/// Convert to string.
		/// </summary>
		/// <returns>String representation</returns>
		public override string ToString()
		{
			var sb = new StringBuilder();
			// The padding lives inside the translatable strings, so translations must keep it for
			// the values to line up.
			sb.AppendFormat(Catalog.GetString("Type:                      {0}"), Type);
			sb.AppendLine();
			sb.AppendFormat(Catalog.GetString("Grid constant:             {0}"), _na(GridConstant, "f0", "nm"));
			sb.AppendLine();
			sb.AppendFormat(Catalog.GetString("Incidence angle:           {0}"), _na(IncidenceAngle, "f1", "°"));
			sb.AppendLine();
			sb.AppendFormat(Catalog.GetString("Diffraction angle:         {0}"), _na(DiffractionAngle, "f1", "°"));
			sb.AppendLine();
			sb.AppendFormat(Catalog.GetString("Min. temperature:          {0}"), _na(MinTemperature, "f1", "°C"));
			sb.AppendLine();
			sb.AppendFormat(Catalog.GetString("Max. temperature:          {0}"), _na(MaxTemperature, "f1", "°C"));
			sb.AppendLine();
			sb.AppendFormat(Catalog.GetString("Spectral resolution:       {0}"), _na(SpectralResolution, "f1", "nm"));
			sb.AppendLine();
			sb.AppendFormat(Catalog.GetString("Wavelength drift:          {0}"), _na(WavelengthDrift, "f1", "nm/K"));
			sb.AppendLine();
			sb.AppendFormat(Catalog.GetString("Sensitivity:               {0}"), _na(Sensitivity, "f1", ""));
			sb.AppendLine();
			sb.AppendFormat(Catalog.GetString("Signal-to-noise ratio:     {0}"), _na(SignalNoiseRatio, "f0", ""));
			sb.AppendLine();
			sb.AppendFormat(Catalog.GetString("Dynamic range:             {0}"), _na(DynamicRange, "f1", ""));
			sb.AppendLine();
			sb.AppendFormat(Catalog.GetString("Min. wavelength:           {0}"), _na(MinWavelength, "f1", "nm"));
			sb.AppendLine();
			sb.AppendFormat(Catalog.GetString("Max. wavelength:           {0}"), _na(MaxWavelength, "f1", "nm"));
			sb.AppendLine();
			sb.AppendFormat(Catalog.GetString("Wavelength increment:      {0}"), _na(WavelengthIncrement, "f1", "nm"));
			sb.AppendLine();
			sb.AppendFormat(Catalog.GetString("Wavelength extension:      {0}"), _na(WavelengthExtension, "f1", "nm"));
			sb.AppendLine();
			// uint and UInt16 values widen implicitly to double for _na.
			sb.AppendFormat(Catalog.GetString("Min. average:              {0}"), _na(MinAverage, "f0", ""));
			sb.AppendLine();
			sb.AppendFormat(Catalog.GetString("Max. average:              {0}"), _na(MaxAverage, "f0", ""));
			sb.AppendLine();
			sb.AppendFormat(Catalog.GetString("MEMS info:                 {0}"), _na(MEMSInfo, "f0", ""));
			sb.AppendLine();
			// Printed raw, so 0 shows as "0", not n/a; the last line gets no trailing newline.
			sb.AppendFormat(Catalog.GetString("ADC configuration ID:      {0}"), AdcConfigurationId);
			return sb.ToString();
		}
	}
}
