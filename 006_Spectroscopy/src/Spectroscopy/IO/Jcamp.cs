/*
 * Reads JCAMP-DX text into Spectrum objects and writes absorbance spectra back out in the same
 * format, with a reader for per-sample property tables from CSV and a small XML-based string
 * carrier for metadata. Read splits the file into "##NAME=value" fields and keeps header values in
 * local state. Each ##END turns the gathered X/Y points into a transmittance spectrum with a unit
 * reference, then clears the per-block state. Write emits one block per absorbance spectrum,
 * wrapped in a LINK header when more than one spectrum is passed. Properties read by
 * ReadPropertiesCsvFile are written into each block, matched by the part of the spectrum label
 * before the first underscore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Obrinex.Unix;

namespace Obrinex.Spectroscopy.IO
{
	using Math = System.Math;

	/// <summary>
	/// IO class for JCAMP-DX format (*.jdx).
	/// </summary>
	public static partial class Jcamp
	{
		#region Constants

		/// <summary>
		/// Numbers in the file are parsed and formatted with the invariant culture, so a decimal
		/// point is expected and written whatever the machine's regional settings are.
		/// </summary>
		private static readonly CultureInfo CULTURE = CultureInfo.InvariantCulture;

		#endregion Constants

		#region Methods: read

		/// <summary>
		/// Reads a JCAMP-DX file.
		/// </summary>
		/// <param name="file_path">File path.</param>
		/// <returns>Spectra.</returns>
		public static Spectrum[] Read(string file_path)
		{
			// Same as the two-argument overload, with the series title discarded.
			return Read(file_path, out _);
		}

		/// <summary>
		/// Reads a JCAMP-DX file.
		/// </summary>
		/// <param name="file_path">File path.</param>
		/// <param name="series_title">Series title.</param>
		/// <returns>Spectra.</returns>
		public static Spectrum[] Read(string file_path, out string series_title)
		{
			string fileContent = File.ReadAllText(file_path);

			// Splits at every "##" that starts a line, allowing one leading space. The text before
			// the first "##" becomes an empty piece, which the loop skips.
			string[] fieldGroups = JcampFieldSplitterRegex().Split(fileContent);

			series_title = string.Empty;

			// Stays 1 unless a ##BLOCKS field is read, so a file without BLOCKS must hold exactly
			// one spectrum to pass the final count check.
			uint nofBlocks = 1;

			string title = string.Empty;
			string dataType = string.Empty;
			string origin = string.Empty;
			string date = string.Empty;
			string time = string.Empty;
			string sampleDescription = string.Empty;
			string spectrometerData = string.Empty;
			string xUnit = string.Empty;
			string yUnit = string.Empty;
			double xFactor = 1;
			double yFactor = 1;
			uint nofPoints = 0;
			string concentrations = string.Empty;
			// If no ##DELTAX appears before ##XYDATA, deltaX stays NaN, and every X after the
			// first on a data line comes out as NaN.
			double deltaX = double.NaN;
			string comment = string.Empty;

			List<double> wavelengths = [];
			List<double> amplitudes = [];

			// Nesting depth of blocks: each ##TITLE adds one and each ##END takes one away, so it
			// must be zero again once the loop ends.
			int blockCount = 0;
			List<Spectrum> spectra = [];

			foreach (string fieldGroup in fieldGroups)
			{
				if (string.IsNullOrEmpty(fieldGroup))
				{
					continue;
				}

				// Splits on the first '=' only, so values may contain '='. "##END=" gives an empty
				// value.
				string[] groupFields = fieldGroup.Split('=', 2);

				if (groupFields.Length != 2)
				{
					throw new FormatException(Catalog.GetString("Invalid JCAMP data field."));
				}

				string fieldName = groupFields[0].Trim();
				string fieldValue = groupFields[1].Trim([' ', '\t', '\n', '\r']);

				switch (fieldName)
				{
					case "TITLE":
						// In a LINK file, the outer TITLE is read first. When the first inner
						// TITLE arrives, blockCount is already 1 and dataType is "LINK", so the
						// outer title is kept as the series title before title is overwritten.
						if (blockCount != 0 && dataType == "LINK")
						{
							series_title = title;
						}

						title = fieldValue;
						blockCount++;
						break;

					case "DATA TYPE":
						dataType = fieldValue;
						break;

					case "BLOCKS":
						nofBlocks = uint.Parse(fieldValue, CULTURE);
						break;

					case "ORIGIN":
						origin = fieldValue;
						break;

					case "DATE":
						date = FitDateFormat(fieldValue);
						break;

					case "LONGDATE":
						date = FitDateFormat(fieldValue);
						break;

					case "TIME":
						time = FitTimeFormat(fieldValue);
						break;

					case "SAMPLE DESCRIPTION":
						sampleDescription = fieldValue;
						break;

					case "SPECTROMETER/DATA SYSTEM":
						spectrometerData = fieldValue;
						break;

					case "XUNITS":
						// FitXUnit throws for units other than nanometers or 1/CM, so unsupported
						// files fail here, before any data is read.
						xUnit = FitXUnit(fieldValue);
						break;

					case "YUNITS":
						// FitYUnit maps every value to "ABSORBANCE", "REFLECTANCE" or
						// "TRANSFLECTANCE". Only "ABSORBANCE" keeps the Y values as they are
						// below.
						yUnit = FitYUnit(fieldValue);
						break;

					case "XFACTOR":
						xFactor = double.Parse(fieldValue, CULTURE);
						break;

					case "YFACTOR":
						yFactor = double.Parse(fieldValue, CULTURE);
						break;

					case "NPOINTS":
						nofPoints = uint.Parse(fieldValue, CULTURE);
						break;

					case "CONCENTRATIONS":
						concentrations = fieldValue;
						break;

					case "DELTAX":
						deltaX = double.Parse(fieldValue, CULTURE);
						break;

					case "DATA TABLE":
						throw new NotSupportedException("DATA TABLE format is not supported yet.");

					case "XYPOINTS":
						throw new NotSupportedException("XYPOINTS format is not supported yet");

					case "XYDATA":
						string[] lines = fieldValue.Split(['\n'], StringSplitOptions.RemoveEmptyEntries);

						for (int i = 0; i < lines.Length; i++)
						{
							// Each line holds one X value followed by one or more Y values. The
							// "(X++(Y..Y))" descriptor that follows "##XYDATA=" sits on its own
							// line and is skipped.
							string line = lines[i].Trim([' ', '\t', '\r']);

							if (line == "(X++(Y..Y))")
							{
								continue;
							}

							// XUNITS has to come before XYDATA, because the unit decides how X is
							// turned into a wavelength.
							if (string.IsNullOrEmpty(xUnit))
							{
								throw new FormatException(Catalog.GetString("Missing ##XUNITS definition."));
							}

							// Empty pieces are dropped, because splitting before a leading sign
							// yields one. For example, "400+1200-300" gives "400", "+1200" and
							// "-300".
							string[] dataPoints = JcampValueSplitterRegex().Split(line).Where(p => p.Length > 0).ToArray();

							if (dataPoints.Length < 2)
							{
								throw new FormatException(Catalog.GetString("Not supported or invalid ##XYDATA format."));
							}

							bool isAbsorbance = yUnit == "ABSORBANCE";

							switch (xUnit)
							{
								case "NANOMETERS":
								{
									double wavelength = double.Parse(dataPoints[0], CULTURE);
									wavelengths.Add(wavelength * xFactor);
									if (isAbsorbance)
									{
										amplitudes.Add(double.Parse(dataPoints[1], CULTURE) * yFactor);
									}
									else
									{
										// Non-absorbance Y values are turned into absorbance as
										// log10(1/y). For example, a transmittance of 0.1 becomes
										// 1.
										amplitudes.Add(Math.Log10(1 / (double.Parse(dataPoints[1], CULTURE) * yFactor)));
									}

									for (int k = 2; k < dataPoints.Length; k++)
									{
										// X for the k-th token is the line's X plus (k-1)·DELTAX.
										// With X=400, xFactor=1 and DELTAX=2, tokens 1, 2 and 3
										// map to 400, 402 and 404 nm.
										wavelengths.Add(wavelength * xFactor + (k - 1) * deltaX);
										if (isAbsorbance)
										{
											amplitudes.Add(double.Parse(dataPoints[k], CULTURE) * yFactor);
										}
										else
										{
											amplitudes.Add(Math.Log10(1 / (double.Parse(dataPoints[k], CULTURE) * yFactor)));
										}
									}

									break;
								}

								case "1/CM":
								{
									double cm = double.Parse(dataPoints[0], CULTURE);
									// Wavenumbers in cm⁻¹ become nanometres as 1e7/x. For example,
									// 10000 cm⁻¹ gives 1000 nm.
									wavelengths.Add(1e7 / (cm * xFactor));
									if (isAbsorbance)
									{
										amplitudes.Add(double.Parse(dataPoints[1], CULTURE) * yFactor);
									}
									else
									{
										amplitudes.Add(Math.Log10(1 / (double.Parse(dataPoints[1], CULTURE) * yFactor)));
									}

									for (int k = 2; k < dataPoints.Length; k++)
									{
										// DELTAX is added in wavenumber space before inverting, so
										// the resulting wavelengths are not evenly spaced and run
										// in descending order.
										wavelengths.Add(1e7 / (cm * xFactor + (k - 1) * deltaX));
										if (isAbsorbance)
										{
											amplitudes.Add(double.Parse(dataPoints[k], CULTURE) * yFactor);
										}
										else
										{
											amplitudes.Add(Math.Log10(1 / (double.Parse(dataPoints[k], CULTURE) * yFactor)));
										}
									}
									break;
								}

								default:
									throw new FormatException("Not supported variant of XUNITS: " + xUnit);
							}
						}
						break;

					case "END":
						if (blockCount == 0)
						{
							throw new FormatException(Catalog.GetString("Unexpected ##END field."));
						}
						// A LINK block's own END arrives with no collected points, so it only
						// lowers blockCount.
						if (amplitudes.Count > 0)
						{
							// NPOINTS must equal the number of Y values read across all XYDATA
							// lines of the block. NPOINTS is reset to 0 after each block.
							if (amplitudes.Count != nofPoints)
							{
								throw new FormatException(Catalog.GetString("Inconsistent ##XYDATA count."));
							}
							DataSet abs = new(wavelengths, amplitudes);
							// A constant reference of 1 makes transmittance equal to
							// 10^-absorbance. For example, absorbance 2 gives 0.01.
							DataSet reference = new(wavelengths, 1.0);

							DataSet transmittance = reference / DataSet.Pow(10.0, abs);

							// Sorting by X puts wavenumber-derived data, which arrives in
							// descending order, into ascending wavelength order.
							transmittance.Sort();
							reference.Sort();

							// The label drops a "$$" comment and everything after it. The
							// timestamp falls back to 00:00:00 and 1970/01/01 when TIME or DATE is
							// missing or cannot be parsed, because both format helpers substitute
							// those defaults.
							var spectrum = new Spectrum(transmittance, new WavelengthLimits(transmittance))
							{
								DarkIntensity = new DarkIntensity(double.Epsilon, 0.0),
								Reference = new Spectrum(reference, new WavelengthLimits(reference)),
								Label = JcampLabelRegex().Replace(title, string.Empty).Trim(),
								Comment = $"SAMPLE DESCRIPTION: {sampleDescription}\nCONCENTRATIONS: {concentrations}\nSPECTROMETER: {spectrometerData}\nORIGIN: {origin}\nCOMMENT: {comment}",
								Timestamp = DateTime.ParseExact(FitTimeFormat(time) + " " + FitDateFormat(date), "HH:mm:ss yyyy/MM/dd", CULTURE)
							};

							spectra.Add(spectrum);

							// Only the fields listed here are cleared between blocks. DATA TYPE,
							// CONCENTRATIONS and DELTAX carry over into the next block unless that
							// block sets them again.
							wavelengths.Clear();
							amplitudes.Clear();
							title = string.Empty;
							origin = string.Empty;
							date = string.Empty;
							time = string.Empty;
							sampleDescription = string.Empty;
							spectrometerData = string.Empty;
							xUnit = string.Empty;
							yUnit = string.Empty;
							xFactor = 1;
							yFactor = 1;
							nofPoints = 0;
						}
						blockCount--;
						break;
				}
			}

			if (blockCount > 0)
			{
				throw new FormatException(Catalog.GetString("Missing ##END field."));
			}

			// Compares against the last BLOCKS value read. A LINK file declaring BLOCKS=3 must
			// produce exactly three spectra.
			if (spectra.Count != nofBlocks)
			{
				throw new FormatException(Catalog.GetString("Inconsistent BLOCKS count."));
			}

			return [.. spectra];
		}



		#endregion Methods: read

		#region Methods: write

		/// <summary>
		/// Writes a JCAMP-DX file.
		/// </summary>
		/// <param name="spectra">Spectra.</param>
		/// <param name="file_path">File path.</param>
		public static void Write(IEnumerable<Spectrum> spectra, IEnumerable<Metadata>? metadata, string file_path)
		{
			Write(spectra, metadata, null, file_path);
		}

		/// <summary>
		/// Writes a JCAMP-DX file.
		/// </summary>
		/// <param name="spectra">Spectra.</param>
		/// <param name="properties">Properties.</param>
		/// <param name="file_path">File path.</param>
		public static void Write(IEnumerable<Spectrum> spectra, IEnumerable<Metadata>? metadata, IEnumerable<JcampProperty>? properties, string file_path)
		{
			// Disposing the writer at the end of the method flushes it and closes the file.
			using var tw = new StreamWriter(file_path);

			Write(spectra, metadata, properties, tw);
		}

		public static void Write(IEnumerable<Spectrum> spectra, IEnumerable<Metadata>? metadatas, IEnumerable<JcampProperty>? properties, TextWriter text_writer)
		{
			// Counts every spectrum passed in, not only the absorbance ones. Two spectra where
			// only one has absorbance still get the LINK wrapper.
			bool isLinkString = spectra.Count() > 1;

			if (spectra.Where(s => s.HasAbsorbance).Count() < 1)
			{
				throw new ArgumentException(Catalog.GetString("At least one absorbance spectrum is needed to write a JCAMP file."));
			}

			string seriesTitle = Catalog.GetString("Unknown Name");
			if (metadatas != null)
			{
				// If several metadata entries have Type "Title", the last one wins.
				foreach (Metadata metadata in metadatas)
				{
					if (metadata.Type == "Title")
					{
						seriesTitle = Metadata.DeserializeString(metadata.Data);
					}
				}
			}

			// Built from the entry assembly's name, with ".GUI" removed, and its version. Both are
			// dereferenced without a null check.
			string originString = string.Format("{0} {1}"
				, Assembly.GetEntryAssembly()!.GetName().Name!.Replace(".GUI", string.Empty)
				, Assembly.GetEntryAssembly()!.GetName().Version);

			if (isLinkString)
			{
				text_writer.WriteLine("##TITLE= {0}", seriesTitle);
				text_writer.WriteLine("##JCAMP-DX= 4.24");
				text_writer.WriteLine("##DATA TYPE= LINK");
				// Counts only absorbance spectra, matching the number of blocks the loop below
				// writes.
				text_writer.WriteLine("##BLOCKS= {0}", spectra.Count(s => s.HasAbsorbance));
				text_writer.WriteLine("##ORIGIN= {0}", originString);
				text_writer.WriteLine("##OWNER= ");
				text_writer.WriteLine("##DATE= {0}", DateTime.Now.ToString("yy/MM/dd", CULTURE));
				text_writer.WriteLine("##LONGDATE= {0}", DateTime.Now.ToString("yyyy/MM/dd", CULTURE));
				text_writer.WriteLine("##TIME= {0}", DateTime.Now.ToString("HH:mm:ss", CULTURE));
			}

			foreach (Spectrum spectrum in spectra
				.Where(s => s.HasAbsorbance)
				.Select(s => s.Clone()))
			{
				// Corrections are applied to the object returned by Clone(), not to the element of
				// the passed sequence.
				spectrum.ApplyCorrectionsToRawData(CorrectionMask.All);
				DataSet abs = spectrum.Absorbance;

				// The first X step is written as DELTAX. This needs at least two points, and the
				// reader rebuilds X correctly only if the spacing is uniform. For example, X
				// values 400 and 402 give DELTAX 2.
				double xFactor = abs.X[1] - abs.X[0];

				string description = seriesTitle;

				// A label such as "S12_scan3" gives the sample description "S12". A label without
				// an underscore falls back to the series title.
				if (spectrum.Label.Contains('_'))
				{
					description = spectrum.Label.Split('_')[0];
				}

				text_writer.WriteLine("##TITLE= {0}", spectrum.Label);
				text_writer.WriteLine("##JCAMP-DX= 4.24");
				text_writer.WriteLine("##DATA TYPE= INFRARED SPECTRUM");
				text_writer.WriteLine("##ORIGIN= {0}", originString);
				text_writer.WriteLine("##OWNER= ");
				text_writer.WriteLine("##DATE= {0}", spectrum.Timestamp.ToString("yy/MM/dd", CULTURE));
				text_writer.WriteLine("##LONGDATE= {0}", spectrum.Timestamp.ToString("yyyy/MM/dd", CULTURE));
				text_writer.WriteLine("##TIME= {0}", spectrum.Timestamp.ToString("HH:mm:ss", CULTURE));
				text_writer.WriteLine("##SAMPLE DESCRIPTION= {0}", description);
				text_writer.WriteLine("##SPECTROMETER/DATA SYSTEM= Obrinex SGS/Obrinex Class Library");
				text_writer.WriteLine("##XUNITS= NANOMETERS");
				text_writer.WriteLine("##YUNITS= ABSORBANCE");
				text_writer.WriteLine("##XFACTOR= 1");
				text_writer.WriteLine("##YFACTOR= 0.000000100");
				text_writer.WriteLine("##FIRSTX= {0}", abs.X[0].ToString("f0", CULTURE));
				text_writer.WriteLine("##LASTX= {0}", abs.X[abs.Count - 1].ToString("f0", CULTURE));
				text_writer.WriteLine("##FIRSTY= {0}", abs.Y[0].ToString("f6", CULTURE));
				text_writer.WriteLine("##MINY= {0}", abs.YMin().ToString("f6", CULTURE));
				text_writer.WriteLine("##MAXY= {0}", abs.YMax().ToString("f6", CULTURE));
				text_writer.WriteLine("##NPOINTS= {0}", abs.Count);
				text_writer.WriteLine("##CONCENTRATIONS= (NCU)");

				if (properties != null)
				{
					foreach (var p in properties)
					{
						// The same prefix-before-underscore key is used to look up property
						// values. It is the whole label when there is no underscore.
						string key = spectrum.Label.Split('_')[0];

						if (!p.ContainsKey(key))
						{
							throw new KeyNotFoundException(string.Format(Catalog.GetString("Cannot write JCAMP file: No properties (responses) found for sample ID {0}."), key));
						}
						
						// NaN property values are left out of the block, while a missing key
						// throws above.
						if (!double.IsNaN(p[key]))
						{
							text_writer.WriteLine("(<{0}>, {1,10}, {2})",
													p.Name,
													p[key].ToString("f6", CultureInfo.InvariantCulture),
													p.Unit);
						}
					}
				}

				// Written with "f0", so a non-integer step is rounded. The reader would then place
				// points at the rounded spacing.
				text_writer.WriteLine("##DELTAX= {0}", xFactor.ToString("f0", CULTURE));
				text_writer.WriteLine("##XYDATA= (X++(Y..Y))");

				for (int i = 0; i < abs.Count; i++)
				{
					// Six Y values go on each line, and the X of each line's first point opens
					// that line. With 14 points, lines hold 6, 6 and 2 values.
					if (i % 6 == 0)
					{
						text_writer.Write("{0,4}", abs.X[i].ToString("f0", CULTURE));
					}

					// Y is scaled by 1e7 and rounded to an integer, matching the YFACTOR of
					// 0.0000001 written above. For example, absorbance 0.1234567 is written as
					// 1234567, and the reader multiplies it back.
					text_writer.Write(" {0,10}", (abs.Y[i] * 1e7).ToString("f0", CULTURE));

					if (i % 6 == 5)
					{
						text_writer.WriteLine();
					}
				}

				// Ends the last, partly filled line. When the count is a multiple of six, the line
				// was already ended inside the loop.
				if (abs.Count % 6 != 0)
				{
					text_writer.WriteLine();
				}

				text_writer.WriteLine("##END=");
			}

			// Closes the outer LINK block after all inner blocks have each written their own
			// ##END.
			if (isLinkString)
			{
				text_writer.WriteLine("##END=");
			}

			text_writer.Flush();
		}
		#endregion Methods: write

		#region Methods: helper region
		/// <summary>
		/// Formats a date value.
		/// </summary>
		/// <param name="value">Value.</param>
		/// <returns>Formatted value.</returns>
		private static string FitDateFormat(string value)
		{
			string result = value;

			try
			{
				DateTime dateTime;

				// Dispatches on string length. Any parse failure, including an empty value, lands
				// in the catch and yields "1970/01/01".
				switch (value.Length)
				{
					case 8: // yy/MM/dd
						// Two-digit years above 70 are taken as 19xx and the rest as 20xx. For
						// example, "98/05/12" becomes "1998/05/12" and "70/01/01" becomes
						// "2070/01/01".
						if (int.Parse(value[..2]) > 70)
						{
							result = "19" + value;
						}
						else
						{
							result = "20" + value;
						}

						dateTime = DateTime.ParseExact(result, "yyyy/MM/dd", CULTURE);
						break;

					case 10: // yyyy/MM/dd or dd/MM/yyyy
						// A slash at index 2 means the day comes first, as in "12/05/1998".
						// Otherwise the year comes first.
						if (result.IndexOf('/') == 2)
						{
							dateTime = DateTime.ParseExact(result, "dd/MM/yyyy", CULTURE);
						}
						else
						{
							dateTime = DateTime.ParseExact(result, "yyyy/MM/dd", CULTURE);
						}

						break;

					default:
						// Other lengths are parsed with the current culture, unlike the exact
						// formats above.
						dateTime = DateTime.Parse(result);
						break;
				}

				result = dateTime.ToString("yyyy/MM/dd", CULTURE);
			}
			catch
			{
				result = "1970/01/01";
			}

			return result;
		}

		/// <summary>
		/// Formats a time value.
		/// </summary>
		/// <param name="value">Value.</param>
		/// <returns>Formatted value.</returns>
		private static string FitTimeFormat(string value)
		{
			try
			{
				DateTime dateTime;

				// Exactly eight characters must match HH:mm:ss. Anything else gets a general
				// parse, and a failure gives "00:00:00".
				if (value.Length == 8) // HH:mm:ss
				{
					dateTime = DateTime.ParseExact(value, "HH:mm:ss", CULTURE);
				}
				else
				{
					dateTime = DateTime.Parse(value, CULTURE);
				}

				return dateTime.ToString("HH:mm:ss", CULTURE);
			}
			catch
			{
				return "00:00:00";
			}
		}

		/// <summary>
		/// Formats a XUNIT value.
		/// </summary>
		/// <param name="value">JCAMP string.</param>
		/// <returns>HSGS string.</returns>
		private static string FitXUnit(string value)
		{
			// The three nanometre spellings are unified, so Read's switch needs only the
			// "NANOMETERS" and "1/CM" cases.
			return value switch
			{
				"NANOMETERS" or "NANOMETER" or "Wavelength" => "NANOMETERS",
				"1/CM" => value,
				_ => throw new NotSupportedException(string.Format(Catalog.GetString("JCAMP format ##XUNITS={0} is not supported (yet)."), value)),
			};
		}

		/// <summary>
		/// Formats a YUNIT value.
		/// </summary>
		/// <param name="value">JCAMP string.</param>
		/// <returns>HSGS string.</returns>
		private static string FitYUnit(string value)
		{
			// Both transmittance spellings map to "TRANSFLECTANCE", and any unrecognised unit
			// falls back to "REFLECTANCE". All results except "ABSORBANCE" take the log10(1/y)
			// conversion in Read.
			return value switch
			{
				"ABSORBANCE" or "REFLECTANCE" => value,
				"Tansmittance" or "TRANSMITTANCE" => "TRANSFLECTANCE",
				"Absorbance" => "ABSORBANCE",
				"Reflectance" => "REFLECTANCE",
				_ => "REFLECTANCE",
			};
		}
		#endregion Methods: helper region

		/// <summary>
		/// Reads a CSV table whose first column holds sample IDs and whose other columns hold
		/// property values. It returns one JcampProperty per column, each keyed by sample ID.
		/// </summary>
		public static List<JcampProperty> ReadPropertiesCsvFile(string file_path)
		{
			List<JcampProperty> values = [];
			List<string> propertyNames = [];
			List<string> unitNames = [];

			using (var reader = new StreamReader(file_path))
			{
				char[]? delimiter = null;
				var cultureInfo = CultureInfo.InvariantCulture;

				while (!reader.EndOfStream)
				{
					var line = reader.ReadLine()!;

					if (delimiter == null)
					{
						// The first character of the file is taken as the delimiter, so the
						// header's ID cell must be empty. A comma selects en-US number parsing and
						// a semicolon selects de-DE, where a comma is the decimal separator.
						delimiter = [line[0]];

						cultureInfo = delimiter[0] switch
						{
							',' => new CultureInfo("en-US"),
							';' => new CultureInfo("de-DE"),
							_ => throw new FormatException(Catalog.GetString("Cannot read reference value file: Invalid format or delimiter.")),
						};
					}

					if (propertyNames.Count == 0)
					{
						// Empty header cells are dropped, including the leading ID cell, so the
						// header yields one name per value column. Commas inside names become
						// underscores.
						string[] headerValues = line.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);

						if (headerValues.Length < 2)
						{
							throw new FormatException(Catalog.GetString("Cannot read reference value file: Invalid format (less than 2 rows in table)."));
						}

						foreach (string value in headerValues)
						{
							propertyNames.Add(value.Trim('"').Replace(",", "_"));
						}

						continue;
					}

					string[] values_ = line.Split(delimiter);

					// Each data row needs the ID column plus one cell per property name.
					if (values_.Length != propertyNames.Count + 1)
					{
						throw new FormatException(Catalog.GetString("Cannot read reference value file: Invalid format (inconsistent number of columns)."));
					}


					// A row with an empty ID, read before any units and before any data row, is
					// taken as the unit row. Surrounding quotes and brackets are stripped from
					// each unit.
					if (unitNames.Count == 0 && values.Count == 0 && string.IsNullOrEmpty(values_[0]))
					{
						foreach (string value in values_.Skip(1))
						{
							unitNames.Add(value.Trim('"', '[', ']'));
						}

						continue;
					}

					for (int i = 0; i < propertyNames.Count; i++)
					{
						if (i >= unitNames.Count)
						{
							continue;
						}

						// Appends the unit in parentheses to each property name that has a unit.
						// The names stored in the JcampProperty objects are fixed when the first
						// data row creates them.
						propertyNames[i] = propertyNames[i] + " (" + unitNames[i] + ")";
					}


					// check for equal names

					for (int i = 0; i < propertyNames.Count; i++) // get matches
					{
						List<int> indices = [];

						for (int j = 0; j < propertyNames.Count; j++)
						{
							if (propertyNames[i] ==propertyNames[j])
							{
								indices.Add(j);
							}
						}

						if (indices.Count == 1)
						{
							continue;
						}

						List<int> unit_indices;

						// check if names have different units

						unit_indices = [];

						// Counts pairs of duplicate columns that share a unit. Each column matches
						// itself, so the count equals the number of duplicates only when all their
						// units differ.
						for (int k = 0; k < indices.Count; k++)
						{
							for (int j = 0; j < indices.Count; j++)
							{
								if (unitNames.Count > 0 && unitNames[indices[k]] == unitNames[indices[j]])
								{
									unit_indices.Add(j); // count same units
								}
							}
						}

						if (unit_indices.Count == indices.Count)
						{
							foreach (int index in indices)
							{
								// Duplicates with distinct units get their unit appended. For
								// example, "Fat" in [%] and "Fat" in [g] become "Fat (%)" and "Fat
								// (g)".
								propertyNames[index] += " (" + unitNames[index] + ")"; // if different units => rename
							}

							continue;
						}

						// same name and same unit

						int round = 0;

						foreach (int index in indices)
						{
							// Duplicates that share a unit, or any duplicates when no unit row
							// exists, are numbered: "Fat (1)", "Fat (2)".
							propertyNames[index] += " (" + ++round + ")"; // if same unit => number
						}
					}



					string sampleId = values_[0];

					if (string.IsNullOrEmpty(sampleId))
					{
						throw new FormatException(Catalog.GetString("Cannot read reference value file: Missing entry in ID column."));
					}

					// The property objects are created on the first data row, with units attached
					// only if a unit row was read.
					if (values.Count == 0)
					{
						for (int i = 0; i < propertyNames.Count; i++)
						{
							if (unitNames.Count == 0)
							{
								values.Add(new JcampProperty(propertyNames[i]));
							}
							else
							{
								values.Add(new JcampProperty(propertyNames[i], unitNames[i]));
							}
						}
					}

					for (int i = 1; i < values_.Length; i++)
					{
						string val_str = values_[i].Trim('"');
						
						// An empty cell is stored as 0.0. A repeated sample ID makes
						// Dictionary.Add throw.
						if (string.IsNullOrEmpty(val_str))
						{
							values[i - 1].Add(sampleId, 0.0);
						}
						else
						{
							values[i - 1].Add(sampleId, double.Parse(val_str, cultureInfo));
						}
					}
				}
			}

			// Columns whose name is blank are dropped from the result.
			return [.. values.Where(p => !string.IsNullOrEmpty(p.Name.Trim()))];
		}



		#region Regex

		/// <summary>
		/// Matches "##" at the start of any line, optionally after one space. Read uses it to cut
		/// the text into fields.
		/// </summary>
		[
			GeneratedRegex("^ {0,1}\\#\\#", RegexOptions.Multiline)
		]
		private static partial Regex JcampFieldSplitterRegex();

		/// <summary>
		/// Removes a "$$" comment and the rest of the text from a title when the label is built.
		/// </summary>
		[
			GeneratedRegex("\\$\\$.*")
		]
		private static partial Regex JcampLabelRegex();

		// values are separated by white space or start with their sign (+/-), which belongs to the value
		[
			GeneratedRegex("\\s+|(?=[+-])")
		]
		private static partial Regex JcampValueSplitterRegex();

		#endregion Regex
	}

	/// <summary>
	/// Supplementary data compatible with JCAMP-DX
	/// </summary>
	public class JcampProperty
		: Dictionary<string, double>
	{
		/// <summary>
		/// Holds values keyed by sample ID for one property column, together with its name and
		/// unit.
		/// </summary>
		public JcampProperty(string name, string unit)
		{
			Name = name;
			Unit = unit;
		}

		public string Name
		{
			get;
			private set;
		}

		public string Unit
		{
			get;
			private set;
		}

		public JcampProperty(string name)
			: this(name, string.Empty)
		{
		}
	}

	/// <summary>
	/// Pairs a type tag with a byte payload. Write looks for the type "Title" and decodes its
	/// payload as an XML-serialized string.
	/// </summary>
	public class Metadata
	{
		public Metadata(string type, byte[] data)
		{
			Type = type;
			Data = data;
		}

		public string Type
		{
			get;
			private set;
		}

		public byte[] Data
		{
			get;
			private set;
		}

		/// <summary>
		/// Encodes a string as an XML document through XmlSerializer. DeserializeString reverses
		/// this.
		/// </summary>
		public static byte[] SerializeString(string s)
		{
			using var ms = new MemoryStream();

			var serializer = new System.Xml.Serialization.XmlSerializer(typeof(string));

			serializer.Serialize(ms, new string([.. s]));

			return ms.ToArray();
		}

		/// <summary>
		/// Expects bytes produced by SerializeString. Other content makes the serializer throw.
		/// </summary>
		public static string DeserializeString(byte[] b)
		{
			using var ms = new MemoryStream(b);

			var serializer = new System.Xml.Serialization.XmlSerializer(typeof(string));

			return (string)serializer.Deserialize(ms)!;
		}
	}
}
