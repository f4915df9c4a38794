/*
 * Writes synthetic calibration and validation data into a private temporary folder for the PLS
 * tests. MakeSpectrum builds 36-point spectra from 1090 to 1160 nm from a random baseline and
 * tilt, one Gaussian band per property whose height is proportional to its value, and noise.
 * WriteSampleSet saves replicates of these with a properties.csv, WriteTemplate edits the default
 * template, and Calibrate chains both with data preparation and the R calibration. All spectra
 * draw from one Random seeded with 7, so the data depend on the order of calls. Dispose deletes
 * the folder and everything written into it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Obrinex.PlsnLib;
using Obrinex.Spectroscopy;
using Obrinex.Spectroscopy.IO;
using RDotNet;

namespace Obrinex.Tests.Pls
{
    /// <summary>
    /// Sample sets as a user prepares them: spectrum files &lt;id&gt;_&lt;n&gt;.csv, properties.csv and an edited template.
    /// The absorbance is a baseline plus one band per property, linear in the property value.
    /// </summary>
    internal sealed class PlsTestData : IDisposable
    {
        internal static readonly CultureInfo EnUs = new CultureInfo("en-US");
        /// <summary>
        /// One band per property, so at most three properties; a fourth would index past this
        /// array.
        /// </summary>
        static readonly double[] BandCenters = { 1112, 1128, 1142 };

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "pls_" + Guid.NewGuid().ToString("N"));
        readonly Random random = new Random(7);

        public PlsTestData() { Directory.CreateDirectory(Dir); }

        public void Dispose() { Directory.Delete(Dir, true); }


        /// <summary>A spectrum (1090..1160 nm) whose absorbance carries the given property values.</summary>
        public Spectrum MakeSpectrum(double[] values, double noise = 0.0005)
        {
            // Baseline 0.3 to 0.4, tilt within ±0.001 per nm around 1125 nm.
            double baseline = 0.3 + 0.1 * random.NextDouble(), slope = 0.002 * (random.NextDouble() - 0.5);
            var x = Enumerable.Range(0, 36).Select(i => 1090.0 + 2 * i).ToList();
            // A band is 0.01·value at its centre and falls off with width 6 nm: fat 20 adds 0.2 at
            // 1112 nm and 0.2·e⁻¹ ≈ 0.074 at 1118 nm. Noise is uniform within ±noise/2.
            var absorbance = x.Select(w => baseline + slope * (w - 1125)
                + values.Select((v, p) => 0.01 * v * Math.Exp(-Math.Pow((w - BandCenters[p]) / 6, 2))).Sum()
                + noise * (random.NextDouble() - 0.5)).ToList();
            return Spectrum.GetMeanAbsorbance(new[] { new DataSet(x, absorbance) }, null);
        }


        /// <summary>Writes the spectra (replicates each) and properties.csv of a sample set into a new folder.</summary>
        public (List<FileInfo> Files, PropertyList Properties) WriteSampleSet(string name, string[] property_names,
            IEnumerable<(string Id, double[] Values)> samples, int replicates = 2)
        {
            var dir = Directory.CreateDirectory(Path.Combine(Dir, name)).FullName;
            // Two header rows: the names, then one "%" unit per property.
            var lines = new List<string> { "Id," + string.Join(",", property_names), "Id," + string.Join(",", property_names.Select(_ => "%")) };
            foreach (var (id, values) in samples)
            {
                for (int r = 1; r <= replicates; r++)
                    CSV.Write(MakeSpectrum(values), Path.Combine(dir, $"{id}_{r}.csv"));
                // Invariant culture writes a decimal point, which the en-US reading below expects.
                lines.Add(id + "," + string.Join(",", values.Select(v => v.ToString(CultureInfo.InvariantCulture))));
            }
            var properties_file = Path.Combine(dir, "properties.csv");
            File.WriteAllLines(properties_file, lines);

            // "*_*.csv" skips properties.csv, and ordering by name is by string, so S10 comes
            // before S2.
            var files = new DirectoryInfo(dir).GetFiles("*_*.csv").OrderBy(f => f.Name).ToList();
            return (files, new PropertyList(properties_file, EnUs));
        }


        /// <summary>A template made with Template.Create and edited for this sample set.</summary>
        public string WriteTemplate(string name, PlsAlgorithmType algorithm, string[] property_names, int components, int max_components)
        {
            var path = Path.Combine(Dir, name + ".template");
            new Template().Create(new FileInfo(path));

            string list(string v) => string.Join(",", property_names.Select(_ => v));
            var values = new Dictionary<string, string>
            {
                ["CULTURE"] = "en-US",
                ["IDENTIFIER"] = name,
                ["INPUT_WAVELENGTHS"] = "1100-1150",
                ["PRECONDITIONER"] = "None",
                ["SG_PARAMETERS"] = "2,5,0",
                ["CORRECTION_SLOPE"] = list("1"),
                ["CORRECTION_BIAS"] = list("0"),
                ["PROPERTY_NAME"] = string.Join(",", property_names),
                ["PROPERTY_UNIT"] = list("%"),
                ["PREDICTION_LIMIT"] = list("0-100"),
                ["ALGORITHM"] = algorithm.ToString(),
                ["NO_SEGMENTS"] = "1,1",
                ["PLS_COMPONENTS"] = components.ToString(),
                ["MAX_PLS_COMPONENTS"] = max_components.ToString(),
            };
            // Only lines containing '=' whose key is in the dictionary are rewritten. Keys absent
            // from the created template are never added, and all other lines are kept. The file is
            // already in memory, so overwriting the same path works.
            var lines = File.ReadAllLines(path).Select(l =>
            {
                var key = l.TrimStart('#').Split('=')[0].Trim();
                return l.Contains('=') && values.ContainsKey(key) ? $"# {key}={values[key]}" : l;
            });
            File.WriteAllLines(path, lines);
            return path;
        }


        /// <summary>Template, sample set, data preparation and the calibration call; returns the calibrated model read back.</summary>
        public PlsModel Calibrate(string name, PlsAlgorithmType algorithm, string[] property_names,
            IEnumerable<(string Id, double[] Values)> samples, int components, int max_components)
        {
            var template = WriteTemplate(name, algorithm, property_names, components, max_components);
            var (files, properties) = WriteSampleSet(name + "_cal", property_names, samples);

            var model = new Template().Read(template);
            model.AddSampleSet(files, properties, @"^\w+_\d+\.csv$");
            model.DataPreparation();
            var out_dir = Path.Combine(Dir, name + "_out");
            model.Calibrate(out_dir, REngine.GetInstance(), 1, true, false, 1);

            // The calibration writes <name>.plsn into out_dir, and that file is read back as a
            // fresh model.
            return new Template().Read(Path.Combine(out_dir, name + ".plsn"));
        }


        public static IEnumerable<(string, double[])> Grid(string prefix, int count, Func<int, double[]> values)
        {
            // Ids count from 1: Grid("S", 3, i => new[] { 1.0 * i }) yields (S1, [1]), (S2, [2]),
            // (S3, [3]); the sequence is lazy and calls values on every enumeration.
            return Enumerable.Range(1, count).Select(i => ($"{prefix}{i}", values(i)));
        }
    }
}
