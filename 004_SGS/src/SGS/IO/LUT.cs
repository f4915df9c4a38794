/*
 * Reads and writes spectrometer LUTs as text in two formats. The .lut format has "# KEY=value"
 * header lines followed by one float per line. The .h format is a C header holding an offset, a
 * version string and a float array. Read hands .h paths to ReadHFormat and parses every other path
 * as .lut. Both readers first try each trimmed line as a number; a line that fails goes to
 * ParseLine or ParseLineHFormat once per known key, and those helpers throw InvalidDataException
 * when the key is absent, so the caller moves on to the next key.
 */
using System;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Obrinex.SGS.Common;
using static Obrinex.SGS.Common.Spectrometer;
using Obrinex.Unix;

namespace Obrinex.SGS.IO
{
	public static class LUT
	{
		/// <summary>
		/// Default parse culture for .lut lines until a CULTURE header replaces it; it is also used
		/// for all .h parsing and for the LUT_VERSION string that WriteHFormat writes.
		/// </summary>
		static System.Globalization.CultureInfo CultureInfo = new System.Globalization.CultureInfo("en-US");

		/// <summary>
		/// Header keys of the .lut format; ParseLine appends '=' and uses the result as an
		/// unanchored regex, so a key matches anywhere in a line.
		/// </summary>
		struct Parser
		{
			public const string Culture = "CULTURE";
			public const string Timestamp = "TIMESTAMP";
			public const string AcquisitionOffset = "ACQUISITION_OFFSET";
			public const string LutOffset = "LUT_OFFSET";
			public const string MsaFactor = "MSA_FACTOR";
			public const string FirmwareVersion = "FIRMWARE_VERSION";
			public const string ScanEngineVersion = "SCAN_ENGINE_VERSION";
			/// <summary>
			/// Used both when writing the timestamp and when ParseLine parses it back with
			/// ParseExact.
			/// </summary>
			public const string DateTimeFormat = "yyyy-MM-dd_HH:mm:ss";

			// extended LUT fields
			public const string AcquisitionChannelMask = "ACQUISITION_CHANNEL_MASK";
			public const string SkipCount = "SKIP_COUNT";
			public const string MinWavelength = "MIN_WAVELENGTH";
			public const string MaxWavelength = "MAX_WAVELENGTH";
			public const string Increment = "INCREMENT";
			public const string ExtensionRange = "EXTENSION_RANGE";
			public const string DarkIntensityEndpoint = "DARK_INTENSITY_ENDPOINT";			
		}

		/// <summary>
		/// Literal line prefixes exactly as WriteHFormat emits them; ParseLineHFormat treats
		/// everything after the prefix as the value.
		/// </summary>
		struct ParserHFormat
		{
			public const string LutOffset = "const long lut_offset =";
			public const string DateTime = "#define LUT_VERSION ";
		}


		#region .lut file format
		public static void Write(Obrinex.SGS.Common.Spectrometer.LUT lut, Uri uri, System.Globalization.CultureInfo culture)
		{
			// AbsolutePath is percent-encoded, so it is unescaped first; for example "%20" becomes
			// a space.
			Write(lut, Uri.UnescapeDataString(uri.AbsolutePath), culture);
		}

		// write .lut file
		public static void Write(Obrinex.SGS.Common.Spectrometer.LUT lut, string file_path, System.Globalization.CultureInfo culture)
		{
			// Any other extension is replaced, so "cal.txt" becomes "cal.lut", and a path without
			// an extension gets ".lut" appended.
			if (Path.GetExtension(file_path).Equals(".lut", StringComparison.CurrentCultureIgnoreCase) == false)
			{
				var lut_path = Path.ChangeExtension(file_path, ".lut");
				file_path = lut_path;
			}

			using (StreamWriter sw = new StreamWriter(file_path))
			{
				// CULTURE comes first because Read switches to it for every later line, including
				// the MSA factor, the extended floats and the data values formatted below with the
				// same culture.
				sw.WriteLine("# {0}={1}", Parser.Culture, culture.ToString());
				sw.WriteLine("# {0}={1}", Parser.Timestamp, lut.Timestamp.ToString(Parser.DateTimeFormat));
				// Read parses these back with UInt32.Parse and Int32.Parse, so LUT_OFFSET must fit
				// an unsigned value and ACQUISITION_OFFSET a signed one.
				sw.WriteLine("# {0}={1}", Parser.LutOffset, lut.Offset);
				sw.WriteLine("# {0}={1}", Parser.AcquisitionOffset, lut.AcquisitionOffset);
				// Formatted with the chosen culture so the decimal separator matches what Read's
				// Double.Parse expects, e.g. "1,5" under de-DE.
				sw.WriteLine(String.Format(culture, "# {0}={1}", Parser.MsaFactor, lut.MsaFactor));
				sw.WriteLine("# {0}={1}.{2}", Parser.FirmwareVersion, lut.FirmwareVersion.Major, lut.FirmwareVersion.Minor);
				sw.WriteLine("# {0}={1}.{2}", Parser.ScanEngineVersion, lut.ScanEngineVersion.Major, lut.ScanEngineVersion.Minor);

				// Read marks a LUT as extended as soon as it meets any of these keys, and it then
				// builds the LUT without the two offsets.
				if (lut.IsExtended)
				{
					sw.WriteLine("# {0}={1}", Parser.AcquisitionChannelMask, lut.AcquisitionChannelMask);
					sw.WriteLine("# {0}={1}", Parser.SkipCount, lut.SkipCount);
					sw.WriteLine(String.Format(culture, "# {0}={1}", Parser.MinWavelength, lut.MinWavelength));
					sw.WriteLine(String.Format(culture, "# {0}={1}", Parser.MaxWavelength, lut.MaxWavelength));
					sw.WriteLine(String.Format(culture, "# {0}={1}", Parser.Increment, lut.Increment));
					sw.WriteLine(String.Format(culture, "# {0}={1}", Parser.ExtensionRange, lut.ExtensionRange));
					sw.WriteLine("# {0}={1}", Parser.DarkIntensityEndpoint, lut.DarkIntensityEndpoint);
				}

				// Read tells data from header lines only by whether the trimmed line parses as a
				// number, so data lines carry no prefix.
				for (int i = 0; i < lut.Data.Length; i++)
				{
					sw.WriteLine(lut.Data[i].ToString(culture));
				}
			}
		}

		public static Obrinex.SGS.Common.Spectrometer.LUT Read(Uri uri)
		{
			return Read(Uri.UnescapeDataString(uri.AbsolutePath));
		}

		// read .lut file
		public static Obrinex.SGS.Common.Spectrometer.LUT Read(string file_path)
		{
			// Only the .h extension is dispatched; every other extension is parsed as .lut.
			if (Path.GetExtension(file_path).Equals(".h", StringComparison.CurrentCultureIgnoreCase))
			{
				return ReadHFormat(file_path);
			}

			var data = new List<Single>();
			// Zero here doubles as "not found": a non-extended LUT whose offset stays 0 is
			// rejected after the loop.
			uint lut_offset = 0;
			int acq_offset = 0;
			// The MSA factor stays NaN and the wavelength limits stay at the float extremes when
			// their header lines are absent.
			double msa_factor = double.NaN;
			DateTime timestamp = DateTime.MinValue;
			Obrinex.SGS.Common.Version firmware_version = new Obrinex.SGS.Common.Version(0);
			Obrinex.SGS.Common.Version scanengine_version = new Obrinex.SGS.Common.Version(0);

			bool is_extended = false;
			byte acq_channel_mask = 0;
			uint skip_count = 0;
			float min_wavelength = Single.MinValue;
			float max_wavelength = Single.MaxValue;
			float increment = 1.0f;
			float range = 0.0f;
			uint dark_endpoint = 0;

			using (StreamReader sr = File.OpenText(file_path))
			{
				var culture = CultureInfo;
				string s;
				int lines_info = 0;
				int j = 1;

				// NaN marks "no previous value"; the two flags accumulate over all neighbouring
				// pairs, and equal neighbours set both.
				var last_value = Single.NaN;
				var ascending = false;
				var descending = false;

				while ((s = sr.ReadLine()) != null)
				{
					j++;
					var s_trim = s.Trim();

					try
					{
						// No sign is allowed by these styles, so only unsigned decimal or exponent
						// numbers count as data; anything else, including blank lines, goes to the
						// header branch.
						var val = Single.Parse(s_trim, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, culture);

						// The first value has nothing to compare with. For 1, 2, 2 the second 2
						// sets both flags, and the check after the catch then rejects the file.
						if (float.IsNaN(last_value) == false)
						{
							descending |= (val <= last_value);
							ascending |= (val >= last_value);
						}

						if (Single.IsNaN(val))
						{
							throw new System.IO.InvalidDataException(Catalog.GetString("A LUT must not contain NaNs."));
						}

						last_value = val;
						data.Add(val);
					}
					catch (System.IO.InvalidDataException)
					{
						throw;
					}
					catch (Exception e)
					{
						lines_info++;
						try
						{
							// Takes effect for all following lines, data included.
							culture = (System.Globalization.CultureInfo)ParseLine(s, Parser.Culture, culture);
							continue;
						}
						catch (System.IO.InvalidDataException)
						{
						}
						try
						{
							timestamp = (DateTime)ParseLine(s, Parser.Timestamp, culture);
							continue;
						}
						catch (System.IO.InvalidDataException)
						{
						}
						try
						{
							lut_offset = (uint)ParseLine(s, Parser.LutOffset, culture);
							continue;
						}
						catch (System.IO.InvalidDataException)
						{
						}
						try
						{
							acq_offset = (int)ParseLine(s, Parser.AcquisitionOffset, culture);
							continue;
						}
						catch (System.IO.InvalidDataException)
						{
						}
						try
						{
							msa_factor = (double)ParseLine(s, Parser.MsaFactor, culture);
							continue;
						}
						catch (System.IO.InvalidDataException)
						{
						}
						try
						{
							firmware_version = (Obrinex.SGS.Common.Version)ParseLine(s, Parser.FirmwareVersion, culture);
							continue;
						}
						catch (System.IO.InvalidDataException)
						{
						}
						try
						{
							scanengine_version = (Obrinex.SGS.Common.Version)ParseLine(s, Parser.ScanEngineVersion, culture);
							continue;
						}
						catch (System.IO.InvalidDataException)
						{
						}
						// Any one extended key is enough to switch to the extended constructor.
						try
						{
							acq_channel_mask = (byte)ParseLine(s, Parser.AcquisitionChannelMask, culture);
							is_extended = true;
							continue;
						}
						catch (System.IO.InvalidDataException)
						{
						}
						try
						{
							skip_count = (uint)ParseLine(s, Parser.SkipCount, culture);
							is_extended = true;
							continue;
						}
						catch (System.IO.InvalidDataException)
						{
						}
						try
						{
							min_wavelength = (float)ParseLine(s, Parser.MinWavelength, culture);
							is_extended = true;
							continue;
						}
						catch (System.IO.InvalidDataException)
						{
						}
						try
						{
							max_wavelength = (float)ParseLine(s, Parser.MaxWavelength, culture);
							is_extended = true;
							continue;
						}
						catch (System.IO.InvalidDataException)
						{
						}
						try
						{
							increment = (float)ParseLine(s, Parser.Increment, culture);
							is_extended = true;
							continue;
						}
						catch (System.IO.InvalidDataException)
						{
						}
						try
						{
							range = (float)ParseLine(s, Parser.ExtensionRange, culture);
							is_extended = true;
							continue;
						}
						catch (System.IO.InvalidDataException)
						{
						}
						try
						{
							dark_endpoint = (uint)ParseLine(s, Parser.DarkIntensityEndpoint, culture);
							is_extended = true;
							continue;
						}
						catch (System.IO.InvalidDataException)
						{
						}
						// No key matched, so free-text comment lines and blank lines make the read
						// fail.
						throw new System.IO.InvalidDataException(String.Format(Catalog.GetString("Unknown parameter name in line: {0}"), s), e);
					}

					// Header lines skip this through continue; for data 1, 3, 2 the 3 sets
					// ascending and the 2 sets descending, which throws.
					if (ascending && descending)
					{
						throw new System.IO.InvalidDataException(Catalog.GetString("A LUT must increase or decrease monotonically."));
					}
				}
			}

			System.Console.WriteLine("Timestamp: {0}", timestamp.ToString());
			System.Console.WriteLine("LUT offset: {0}", lut_offset);
			System.Console.WriteLine("Acquisition offset: {0}", acq_offset);
			System.Console.WriteLine("MSA factor: {0}", msa_factor);
			System.Console.WriteLine("Firmware version: {0}", firmware_version.ToString());
			System.Console.WriteLine("Scan engine version: {0}", scanengine_version.ToString());
			System.Console.WriteLine("LUT length: {0}", data.Count);

			if (is_extended)
			{
				System.Console.WriteLine("Acquisition channel: {0}", acq_channel_mask);
				System.Console.WriteLine("Skip count: {0}", skip_count);
				System.Console.WriteLine("Min wavelength: {0}", min_wavelength);
				System.Console.WriteLine("Max wavelength: {0}", max_wavelength);
				System.Console.WriteLine("Increment: {0}", increment);
				System.Console.WriteLine("Extension range: {0}", range);
				System.Console.WriteLine("Dark intensity endpoint: {0}", dark_endpoint);
			}

			// At least one value is always required; the nonzero offset is required only for
			// non-extended LUTs.
			if (data.Count == 0 || (is_extended == false && lut_offset == 0))
			{
				throw new System.IO.InvalidDataException(Catalog.GetString("Cannot read LUT file: Invalid file format."));
			}
			else if (is_extended)
			{
				// LUT_OFFSET and ACQUISITION_OFFSET are read but not passed on for extended LUTs.
				return new Obrinex.SGS.Common.Spectrometer.LUT(
					data.ToArray(),
					msa_factor,
					timestamp,
					firmware_version,
					scanengine_version,
					acq_channel_mask,
					skip_count,
					min_wavelength,
					max_wavelength,
					increment,
					range,
					dark_endpoint);
			}
			else
			{
				return new Obrinex.SGS.Common.Spectrometer.LUT(
					data.ToArray(),
					lut_offset,
					acq_offset,
					msa_factor,
					timestamp,
					firmware_version,
					scanengine_version);
			}
		}

		// Helper function, parses a line for regexp
		static object ParseLine(string line, string regexp, System.Globalization.CultureInfo culture)
		{
			// Split at "KEY=": "# LUT_OFFSET=42" gives ["# ", "42"], and arr[1] is the value.
			var ra = new Regex(regexp + '=');
			var arr = ra.Split(line);

			// One element means the key is absent; the InvalidDataException thrown below tells the
			// caller to try the next key.
			if (arr.Length > 1)
			{
				switch (regexp)
				{
					// String parser
					case Parser.Culture:
						return new CultureInfo(arr[1]);

					// Date and time parser
					case Parser.Timestamp:
						DateTime dt_val;

						try
						{
							dt_val = DateTime.ParseExact(arr[1], Parser.DateTimeFormat, DateTimeFormatInfo.CurrentInfo);
						}
						catch (Exception e)
						{
							// Wrapped as FormatException, which Read does not catch, so a bad
							// timestamp aborts the read.
							throw new FormatException(Catalog.GetString("Cannot parse header line: Invalid time format:") + ' ' + arr[1], e);
						}

						return dt_val;

					// Integer parsers
					case Parser.LutOffset:
						{
							// Parsed without the header culture; Int32 below lets the acquisition
							// offset be negative.
							return UInt32.Parse(arr[1]);
						}
					case Parser.AcquisitionOffset:
						{
							return Int32.Parse(arr[1]);
						}

					// Version parsers
					case Parser.FirmwareVersion:
					case Parser.ScanEngineVersion:
						return new Obrinex.SGS.Common.Version(arr[1]);

					// float parser
					case Parser.MsaFactor:
						{
							// Uses the header culture to match how Write formatted it.
							return Double.Parse(arr[1], culture);
						}

					// Other parsers regarding extended LUTs
					case Parser.AcquisitionChannelMask:
						// Values above 255 throw OverflowException, which ends Read.
						return Byte.Parse(arr[1], culture);

					case Parser.SkipCount:
					case Parser.DarkIntensityEndpoint:
						return UInt32.Parse(arr[1], culture);

					case Parser.Increment:
					case Parser.MinWavelength:
					case Parser.MaxWavelength:
					case Parser.ExtensionRange:
						return Single.Parse(arr[1], culture);

					default:
						// Read passes only keys that have a case above, so this is reached only
						// with some other key.
						throw new ArgumentException(Catalog.GetString("Cannot parse header line: Unknown parameter field."));
				}
			}
			else
			{
				throw new System.IO.InvalidDataException();
			}
		}
		#endregion

		#region .h-file format
		// write .h file
		public static void WriteHFormat(Obrinex.SGS.Common.Spectrometer.LUT lut, Uri uri)
		{
			WriteHFormat(lut, Uri.UnescapeDataString(uri.AbsolutePath));
		}

		public static void WriteHFormat(Obrinex.SGS.Common.Spectrometer.LUT lut, string file_path)
		{
			// Same forcing as Write: "cal.lut" becomes "cal.h".
			if (Path.GetExtension(file_path).Equals(".h", StringComparison.CurrentCultureIgnoreCase) == false)
			{
				var h_path = Path.ChangeExtension(file_path, ".h");
				file_path = h_path;
			}

			using (StreamWriter sw = new StreamWriter(file_path))
			{
				sw.WriteLine("/* LUT origin: Obrinex Class Library (HCL) */");
				sw.WriteLine("#ifndef LUT_H");
				sw.WriteLine("#define LUT_H");
				sw.WriteLine();

				// en-US formatting puts "/" in the date, which ReadHFormat uses to pick en-US
				// again when parsing.
				sw.WriteLine("#define LUT_VERSION \"{0}\"", lut.Timestamp.ToString(CultureInfo));

				sw.WriteLine("const long lut_offset = {0};", lut.Offset);
				// The doubled braces emit a literal "{". Only the offset, the timestamp and the
				// data are written; MSA factor, versions, acquisition offset and extended fields
				// are not.
				sw.WriteLine("const float lut[{0}] = {{", lut.Data.Length);

				var culture = new System.Globalization.CultureInfo("en-US");
				for (int i = 0; i < lut.Data.Length; i++)
				{
					// The last element closes the array with "};" instead of a comma; ReadHFormat
					// strips either ending before parsing.
					if (i < lut.Data.Length - 1)
					{
						sw.WriteLine("  {0},", lut.Data[i].ToString(culture));
					}
					else
					{
						sw.WriteLine("  {0} }};", lut.Data[i].ToString(culture));
					}
				}

				sw.WriteLine();
				sw.WriteLine("#endif");
			}
		}

		public static Obrinex.SGS.Common.Spectrometer.LUT ReadHFormat(Uri uri)
		{
			return ReadHFormat(Uri.UnescapeDataString(uri.AbsolutePath));
		}

		// read .h file
		public static Obrinex.SGS.Common.Spectrometer.LUT ReadHFormat(string file_path)
		{
			var data = new List<Single>();
			uint lut_offset = 0;
			var timestamp = DateTime.MinValue;

			using (StreamReader sr = File.OpenText(file_path))
			{
				string s;
				int lines_info = 0;
				int j = 1;

				// Starting at float.MinValue lets the first value pass; after that each value must
				// be strictly greater, so descending LUTs that Read accepts, and repeated values,
				// are rejected here.
				var last_value = Single.MinValue;

				while ((s = sr.ReadLine()) != null)
				{
					j++;

					var s_trim = s.Trim();

					// "  1.5," becomes "1.5" and "  2.5 };" becomes "2.5".
					if (s_trim.EndsWith(",", StringComparison.InvariantCulture))
					{
						s_trim = s_trim.Remove(s_trim.Length - 1);
					}

					if (s_trim.EndsWith("};", StringComparison.InvariantCulture))
					{
						s_trim = s_trim.Remove(s_trim.Length - 2).Trim();
					}

					try
					{
						// Preprocessor lines and the array declaration fail here and go to the
						// catch below.
						var val = Single.Parse(s_trim, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo);

						if (val <= last_value)
						{
							throw new System.IO.InvalidDataException(Catalog.GetString("A LUT must increase monotonically."));
						}

						if (Single.IsNaN(val))
						{
							throw new System.IO.InvalidDataException(Catalog.GetString("A LUT must not contain NaNs."));
						}

						last_value = val;
						data.Add(val);
					}
					catch (System.IO.InvalidDataException)
					{
						throw;
					}
					catch (Exception)
					{
						lines_info++;
						try
						{
							lut_offset = (uint)ParseLineHFormat(s, ParserHFormat.LutOffset, CultureInfo);
							continue;
						}
						catch (System.IO.InvalidDataException)
						{
						}
						try
						{
							timestamp = (DateTime)ParseLineHFormat(s, ParserHFormat.DateTime, CultureInfo);
							continue;
						}
						catch (System.IO.InvalidDataException)
						{
						}
					}
				}
			}

			System.Console.WriteLine("LUT offset: {0}", lut_offset);
			System.Console.WriteLine("Date time: {0}", timestamp.ToString());
			System.Console.WriteLine("LUT length: {0}", data.Count);

			// Both a value and a nonzero offset are required.
			if (data.Count == 0 || lut_offset == 0)
			{
				throw new System.IO.InvalidDataException(Catalog.GetString("Cannot read LUT file: Invalid file format."));
			}

			// Fields the .h format lacks get fixed values: acquisition offset 0, MSA factor NaN
			// and version 0 for both versions.
			return new Obrinex.SGS.Common.Spectrometer.LUT(
					data.ToArray(),
					lut_offset,
					0,
					double.NaN,
					timestamp,
					new Obrinex.SGS.Common.Version(0),
					new Obrinex.SGS.Common.Version(0));
		}

		// Helper function, parses a line for string
		static object ParseLineHFormat(string line, string regexp, System.Globalization.CultureInfo culture)
		{
			// The prefix is used as the pattern: "const long lut_offset = 512;" splits into ["", "
			// 512;"], which is trimmed and loses its ";" to give 512.
			var ra = new Regex(regexp);
			var arr = ra.Split(line);

			if (arr.Length > 1)
			{
				string val;
				switch (regexp)
				{
					case ParserHFormat.LutOffset:
						{
							val = arr[1].Trim();
							if (val.EndsWith(";", StringComparison.InvariantCulture))
							{
								val = (string)val.Remove(val.Length - 1, 1);
							}
							return UInt32.Parse(val);
						}

					case ParserHFormat.DateTime:
						{
							// The quotes are replaced by spaces, and Trim then removes them from
							// the ends.
							val = (string)arr[1].Replace('"', ' ').Trim();
							try
							{
								// A "/" points to the en-US form WriteHFormat produces; otherwise
								// de-DE is tried, and any failure retries en-US, whose own
								// exception leaves ReadHFormat.
								if (val.Contains("/"))
								{
									return DateTime.Parse(val, new System.Globalization.CultureInfo("en-US"));
								}
								else
								{
									return DateTime.Parse(val, new System.Globalization.CultureInfo("de-DE"));
								}
							}
							catch
							{
								return DateTime.Parse(val, new System.Globalization.CultureInfo("en-US"));
							}
						}

					default:
						throw new ArgumentException(Catalog.GetString("Cannot parse header line: Unknown regexp."));
				}
			}
			else
			{
				// The prefix is absent, so the caller tries the next key or skips the line.
				throw new System.IO.InvalidDataException();
			}
		}
		#endregion
	}
}
