/*
 * Exercises the spectrum file readers and writers by writing spectra, data sets and string tables
 * through CSV, PlainCSV, Jcamp and the data contract serializer, then reading them back or reading
 * hand-written text and comparing the results. Each test class instance gets its own temporary
 * folder, which the constructor creates and Dispose deletes together with every file the test left
 * in it. Sample and Wavelengths build a synthetic spectrum on a fixed wavelength grid, which most
 * tests use as input. Some tests edit a written file or feed malformed text to check that the
 * readers throw the expected exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Obrinex.Spectroscopy;
using Obrinex.Spectroscopy.IO;
using Xunit;

namespace Obrinex.Tests.Spectroscopy
{
    /// <summary>
    /// Round trips of the spectrum file formats: spectrum CSV, PlainCSV, JCAMP-DX.
    /// </summary>
    public class SpectrumFileTests : IDisposable
    {
        /// <summary>
        /// The Guid in "N" format is 32 hex digits without hyphens, so every instance writes to a
        /// folder no other instance uses.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "spectro_" + Guid.NewGuid().ToString("N"));

        public SpectrumFileTests() { Directory.CreateDirectory(dir); }

        /// <summary>
        /// The recursive flag is needed because the folder still holds the files the test wrote.
        /// </summary>
        public void Dispose() { Directory.Delete(dir, true); }


        /// <summary>
        /// Builds count evenly spaced values; the defaults give 1000, 1002, … 1400 (201 points),
        /// and (850, 5, 11) gives 850 to 900.
        /// </summary>
        internal static List<double> Wavelengths(double start = 1000, double step = 2, int count = 201)
        {
            return Enumerable.Range(0, count).Select(i => start + step * i).ToList();
        }


        /// <summary>A sample spectrum with white reference and dark intensity: known absorbance.</summary>
        internal static Spectrum Sample(double white = 41000, double dark = 1000)
        {
            var x = Wavelengths();
            // Chosen so that (raw - dark) / (white - dark) = 10^-A, with A = 0.2 + 0.5·exp(-((w -
            // 1200)/20)²); at w = 1200, A = 0.7 and raw ≈ 1000 + 40000·0.1995 ≈ 8981, far from the
            // peak A ≈ 0.2 and raw ≈ 26238.
            var raw = x.Select(w => dark + (white - dark) * System.Math.Pow(10, -(0.2 + 0.5 * System.Math.Exp(-System.Math.Pow((w - 1200) / 20, 2)))));
            var sample = new Spectrum(new DataSet(x, raw.ToList()), null)
            {
                // The reference is built on the same x grid as the sample from the single white
                // value.
                DarkIntensity = new DarkIntensity(dark, 10),
                Reference = new Spectrum(new DataSet(x, white), null),
            };
            return sample;
        }


        [Fact]
        public void Csv_SpectrumRoundTripKeepsDataHeaderAndCorrections()
        {
            Spectrum spectrum = Sample();
            // Header values are picked to stress the writer: a label with a comma, a comment with
            // a newline, semicolons and colons, the largest uint in AddData, and a timestamp with
            // milliseconds.
            spectrum.Id = "1_abc-001";
            spectrum.Label = "abc, 001";
            spectrum.Comment = "[Apo-Ident::IsMatch]True\n[Apo-Ident::MatchName]Lactose; anhydrous";
            spectrum.Creator = "IdentModule 4.2";
            spectrum.SpectrumType = SpectrumType.ProcessedSolidSpecimen;
            spectrum.ProbeType = ProbeType.FinderSDInsert;
            spectrum.Serial = "SN 42";
            spectrum.AverageCount = 32;
            spectrum.HardwareInfo = new byte[] { 1, 7 };
            spectrum.AddData = new uint[] { 5, 4294967295 };
            spectrum.Timestamp = new DateTime(2024, 5, 6, 7, 8, 9, 123, DateTimeKind.Utc);
            spectrum.WavelengthLimits = new WavelengthLimits(1010, 1390);
            spectrum.LinearDistortion = new LinearDistortion(3.5, 1.02);
            spectrum.WavelengthCorrection = new WavelengthCorrection(new[] { 0.5, 0.001, -1e-6 });

            string path = Path.Combine(dir, "abc-001");
            // The path has no extension; the assertion below expects the writer to append ".csv".
            CSV.Write(spectrum, path);
            Assert.True(File.Exists(path + ".csv"));
            string text = File.ReadAllText(path + ".csv");
            Assert.Contains("ProcessedSolidSpecimen", text);
            Assert.Contains("FinderSDInsert", text);

            // The spectrum is read from the file just written, so every assertion below tests a
            // full write-then-read cycle.
            Spectrum read = CSV.Read(path + ".csv");

            Assert.Equal(spectrum.Id, read.Id);
            Assert.Equal(spectrum.Label, read.Label);
            Assert.Equal(spectrum.Comment, read.Comment);
            Assert.Equal(spectrum.Creator, read.Creator);
            Assert.Equal(SpectrumType.ProcessedSolidSpecimen, read.SpectrumType);
            Assert.Equal(ProbeType.FinderSDInsert, read.ProbeType);
            Assert.Equal(spectrum.Serial, read.Serial);
            Assert.Equal(32, read.AverageCount);
            Assert.Equal(spectrum.HardwareInfo, read.HardwareInfo);
            Assert.Equal(spectrum.AddData, read.AddData);
            // DateTime equality compares ticks and ignores Kind, so this checks the millisecond
            // part survives but not that the value is still UTC.
            Assert.Equal(spectrum.Timestamp, read.Timestamp);
            // Only the minimum of the limits and the factor of the distortion are compared.
            Assert.Equal(1010, read.WavelengthLimits.Minimum);
            Assert.Equal(1.02, read.LinearDistortion.Factor);
            Assert.Equal(spectrum.WavelengthCorrection.FitParameters, read.WavelengthCorrection.FitParameters);
            Assert.Equal(spectrum.DarkIntensity.Intensity, read.DarkIntensity.Intensity);
            // A spectrum read from disk is expected to know the file it came from.
            Assert.True(read.IsFromFile);
            Assert.Equal(path + ".csv", read.FileInfo.FullName);

            Assert.True(read.HasReference);
            Assert.Equal(spectrum.RawIntensity.Y, read.RawIntensity.Y);
            Assert.Equal(spectrum.Absorbance.X, read.Absorbance.X);
            Assert.Equal(spectrum.Absorbance.Y, read.Absorbance.Y);
        }


        [Fact]
        public void Csv_RefusesACorruptDataLine()
        {
            string path = Path.Combine(dir, "corrupt.csv");
            CSV.Write(Sample(), path);
            var lines = File.ReadAllLines(path).ToList();
            int data = lines.IndexOf("[Data]");
            // "0.3x" cannot be parsed as a number, and the exception message must quote the whole
            // bad line.
            lines[data + 100] = "1500,0.3x";
            File.WriteAllLines(path, lines);

            var e = Assert.Throws<FormatException>(() => CSV.Read(path));
            Assert.Contains("1500,0.3x", e.Message);
        }


        [Fact]
        public void DataContract_SpectrumRoundTripKeepsLinearDistortion()
        {
            Spectrum spectrum = Sample();
            spectrum.SpectrumType = SpectrumType.SolidSpecimen;
            spectrum.LinearDistortion = new LinearDistortion(-4, 0.98);

            // The round trip runs in memory through the data contract serializer rather than
            // through a file.
            var serializer = new System.Runtime.Serialization.DataContractSerializer(typeof(Spectrum));
            using var stream = new MemoryStream();
            serializer.WriteObject(stream, spectrum);
            // Writing leaves the stream at its end, so it must be rewound before ReadObject.
            stream.Position = 0;
            var read = (Spectrum)serializer.ReadObject(stream);

            Assert.Equal(SpectrumType.SolidSpecimen, read.SpectrumType);
            Assert.Equal(-4, read.LinearDistortion.Offset);
            // This reads the factor from the deserialized Reference, so the distortion set on the
            // sample is expected to appear on its reference as well.
            Assert.Equal(0.98, read.Reference.LinearDistortion.Factor);
            Assert.Equal(spectrum.Absorbance.Y, read.Absorbance.Y);
        }


        [Fact]
        public void Csv_UsesTheSpectrumCultureForSeparatorAndDecimals()
        {
            Spectrum spectrum = Sample();
            spectrum.CultureInfo = new CultureInfo("de-DE");
            spectrum.Comment = "a;b,c";
            string path = Path.Combine(dir, "de.csv");

            CSV.Write(spectrum, path);
            string[] lines = File.ReadAllLines(path);

            // The first line names the culture and already uses the semicolon separator of de-DE.
            Assert.Equal("CultureInfo;de-DE", lines[0]);
            // At least one data row must look like "1000;" followed by a decimal-comma number,
            // proving both separator and decimal mark follow the culture.
            Assert.Contains(lines, l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^1000;\d+,\d+$"));

            Spectrum read = CSV.Read(path);
            Assert.Equal("de-DE", read.CultureInfo.Name);
            // The comment contains both the de-DE separator and decimal mark, so it must be
            // escaped to round-trip.
            Assert.Equal("a;b,c", read.Comment);
            Assert.Equal(spectrum.Absorbance.Y, read.Absorbance.Y);

            // as SpectrumList reads spectra: the decimal comma is also guessed
            Assert.Equal(spectrum.Absorbance.Y, CSV.Read(path, CSVParseOptions.GuessWhiteSpaceDecimalFormat).Absorbance.Y);
        }


        [Fact]
        public void Csv_DataSetRoundTripAndHeaderlessData()
        {
            // Y values as small as 1.5e-5 check that number formatting loses no precision; the Id
            // must round-trip too.
            var ds = new DataSet(Wavelengths(850, 5, 11), Enumerable.Range(0, 11).Select(i => 1.5e-5 * i).ToList()) { Id = "pec" };
            string path = Path.Combine(dir, "pec.csv");
            CSV.Write(ds, path);

            DataSet read;
            using (var stream = File.OpenRead(path)) read = CSV.ReadDataSet(stream);
            Assert.Equal(ds.X, read.X);
            Assert.Equal(ds.Y, read.Y);
            Assert.Equal("pec", read.Id);

            // a plain x,y table, as the resource files are
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes("850,0.00011\n855,1.2E-4\n")))
                read = CSV.ReadDataSet(stream);
            // Plain rows with no header are accepted, including exponent notation: 1.2E-4 reads as
            // 0.00012.
            Assert.Equal(new[] { 850.0, 855.0 }, read.X);
            Assert.Equal(new[] { 0.00011, 0.00012 }, read.Y);

            // a spectrum file's data set is its raw intensity, also where the ADC correction is written before it
            Spectrum spectrum = Sample();
            // With an ADC correction present, its table is written ahead of the raw data, and
            // ReadDataSet must skip it.
            spectrum.AdcCorrection = new DataSet(new List<double> { 0, 100000 }, new List<double> { 0, 1000 });
            CSV.Write(spectrum, Path.Combine(dir, "adc"));
            using (var stream = File.OpenRead(Path.Combine(dir, "adc.csv"))) read = CSV.ReadDataSet(stream);
            Assert.Equal(spectrum.RawIntensity.Y, read.Y);

            // A header with no data rows is rejected with a FormatException.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes("Id,x\n")))
                Assert.Throws<FormatException>(() => CSV.ReadDataSet(stream));
            // The cast selects the Stream overload, which must reject null.
            Assert.Throws<ArgumentNullException>(() => CSV.Read((Stream)null));
        }


        [Fact]
        public void Csv_GuessWhiteSpaceDecimalFormatReadsForeignTables()
        {
            string path = Path.Combine(dir, "foreign.csv");
            // Columns are separated by a tab, by several spaces and by one space, and decimals mix
            // commas with a point and an exponent; the header's second field becomes the Id.
            File.WriteAllText(path, "Id,x_1\n1000\t0,5\n1002   0,25\n1004 1.5e-1\n");

            Spectrum read = CSV.Read(path, CSVParseOptions.GuessWhiteSpaceDecimalFormat);

            Assert.Equal("x_1", read.Id);
            Assert.Equal(new[] { 1000.0, 1002.0, 1004.0 }, read.RawIntensity.X);
            Assert.Equal(new[] { 0.5, 0.25, 0.15 }, read.RawIntensity.Y);

            // without the option, the whitespace table has no data
            Assert.False(CSV.Read(path).IsComplete);
        }


        [Fact]
        public void PlainCsv_RoundTripMasksSeparatorsQuotesAndNewlines()
        {
            // Keys are row numbers starting at 1; row 1 is the header, and the other rows hold a
            // separator, quotes and a newline inside cells.
            var data = new Dictionary<int, List<string>>
            {
                { 1, new List<string> { "id", "text" } },
                { 2, new List<string> { "1", "a;b" } },
                { 3, new List<string> { "2", "say \"hi\"\nnext line" } },
            };
            string path = Path.Combine(dir, "plain.csv");

            PlainCSV.Write(data, path);
            var read = PlainCSV.Read(path);

            // The header row is only counted, not compared.
            Assert.Equal(3, read.Count);
            Assert.Equal(data[2], read[2]);
            Assert.Equal(data[3], read[3]);
        }


        [Fact]
        public void Jcamp_RoundTripOfASeriesWithTitleAndProperties()
        {
            Spectrum a = Sample();
            a.Label = "S1_a";
            a.Timestamp = new DateTime(2023, 2, 3, 4, 5, 6);
            Spectrum b = Sample(white: 30000);
            b.Label = "S2_b";
            b.Timestamp = new DateTime(2023, 2, 3, 4, 5, 7);
            // negative absorbance: intensity above the white reference
            b.RawIntensity = new DataSet(b.RawIntensity.X, b.RawIntensity.Y.Select((y, i) => i == 3 ? 32000.0 : y).ToList());

            string props = Path.Combine(dir, "props.csv");
            // Row one holds the property names, row two their units in brackets, then one row per
            // sample key; S2 has no Fat value.
            File.WriteAllText(props, ",Protein,Fat\n,[%],[g]\nS1,1.5,2.25\nS2,3,\n");
            List<JcampProperty> properties = Jcamp.ReadPropertiesCsvFile(props);
            // Each name is combined with its unit in parentheses, while Unit keeps the bare unit
            // without brackets.
            Assert.Equal(new[] { "Protein (%)", "Fat (g)" }, properties.Select(p => p.Name));
            Assert.Equal("g", properties[1].Unit);
            // The empty Fat cell for S2 reads as 0.
            Assert.Equal(0.0, properties[1]["S2"]);

            string path = Path.Combine(dir, "series.jdx");
            var metadata = new[] { new Metadata("Title", Metadata.SerializeString("Series 1")) };
            // The row keys S1 and S2 differ from the labels S1_a and S2_b, yet the comment checks
            // below expect S1's values in the first spectrum and S2's in the second.
            Jcamp.Write(new[] { a, b }, metadata, properties, path);

            Spectrum[] read = Jcamp.Read(path, out string title);

            Assert.Equal("Series 1", title);
            Assert.Equal(new[] { "S1_a", "S2_b" }, read.Select(s => s.Label));
            Assert.Equal(b.Timestamp, read[1].Timestamp);
            // Property values appear in the comment with six decimals, padded to a fixed width,
            // followed by the unit.
            Assert.Contains("(<Protein (%)>,   1.500000, %)", read[0].Comment);
            Assert.Contains("(<Protein (%)>,   3.000000, %)", read[1].Comment);
            for (int k = 0; k < 2; k++)
            {
                DataSet expected = new[] { a, b }[k].Absorbance;
                Assert.Equal(expected.X, read[k].Absorbance.X);
                // X must match exactly, while Y is only required to agree within 1e-6.
                for (int i = 0; i < expected.Count; i++)
                    Assert.True(System.Math.Abs(expected.Y[i] - read[k].Absorbance.Y[i]) < 1e-6);
            }
            Assert.True(read[1].Absorbance.Y[3] < 0);

            // a series without metadata is linked in blocks too
            Jcamp.Write(new[] { a, b }, null, null, path);
            Assert.Equal(2, Jcamp.Read(path, out title).Length);
        }


        [Fact]
        public void FileNamesFollowTheSpectrumId()
        {
            // The Id has a "1_" prefix that the expected names leave out, so "1_0042-007" yields
            // file names starting with "0042-007".
            var spectrum = new Spectrum { Id = "1_0042-007" };

            Assert.Equal("0042-007_intwhite.csv", SpectrumFileNames.GetInternalWhite(spectrum));
            Assert.Equal("0042-007_fix2glass_blackmaster.csv", SpectrumFileNames.GetFix2GlassBlackMaster(spectrum));
        }
    }
}
