/*
 * Checks the PLS library end to end through PlsTestData, which writes templates and sample sets
 * into a working directory, calibrates them with R and builds spectra for given property values.
 * The first tests then check predictions and validation reports for PLS1, PLS2 and PLS-DA models.
 * A second group reads tiny hand-written templates from KnownTemplate, with three wavelengths, one
 * component and three observations, so each expected number can be worked out by hand from the
 * coefficients, offsets, projection and leverage sections. The remaining tests cover encrypted
 * templates, writing a template under another culture, merging property files and rejecting
 * inconsistent headers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using MathNet.Numerics.Distributions;
using Obrinex.Common.Cryptography;
using Obrinex.PlsnLib;
using Obrinex.PlsnLib.IO;
using Obrinex.Spectroscopy;
using RDotNet;
using Xunit;

namespace Obrinex.Tests.Pls
{
    /// <summary>
    /// The PLS library as its callers use it: calibrate (through the R stand-in), read the template back,
    /// predict and validate (PLS1, PLS2, PLS-DA); Predict on hand-written templates with known answers.
    /// </summary>
    public class PlsModelTests
    {
        /// <summary>
        /// Property list for the single-output tests; the same name is the key later looked up in
        /// PropertyResponses and Performances.
        /// </summary>
        static readonly string[] Fat = { "Fat" };

        [Fact]
        public void CalibratedTemplatePredictsTheKnownLinearProperty()
        {
            // PlsTestData is disposed at the end of the test, and its Dir holds every file the
            // test writes.
            using var data = new PlsTestData();
            // Fat is twice the grid index, so the probes 5, 13 and 21 lie between calibration
            // values rather than on them; 3 components are used out of at most 4.
            var model = data.Calibrate("fat", PlsAlgorithmType.PLS1_Kernel, Fat,
                PlsTestData.Grid("S", 12, i => new[] { 2.0 * i }), components: 3, max_components: 4);

            Assert.True(model.IsCalibrated);
            Assert.IsType<Pls1Model>(model);

            foreach (var fat in new[] { 5.0, 13.0, 21.0 })
            {
                // MakeSpectrum builds a spectrum carrying the given fat, so a good model must
                // return roughly that value under the key "probe".
                var response = model.Predict("probe", data.MakeSpectrum(new[] { fat })).SampleResponses["probe"];
                Assert.Equal(fat, response.PropertyResponses["Fat"], 0.3);
                Assert.False(response.IsLeverageOutlier);
                // The uncertainty must be strictly positive for every probe, not merely present.
                Assert.True(response.PredictionUncertainty[0] > 0);
            }
        }


        [Fact]
        public void CalibrationErrorOfRIsRaisedAndTheTempDirRemoved()
        {
            using var data = new PlsTestData();
            // Only three samples are written below, too few for the R calibration, which is what
            // makes it fail.
            var template = data.WriteTemplate("few", PlsAlgorithmType.PLS1_Kernel, Fat, 3, 4);
            var (files, properties) = data.WriteSampleSet("few_cal", Fat, PlsTestData.Grid("S", 3, i => new[] { 1.0 * i }));

            // The steps that PlsTestData.Calibrate would otherwise run are done by hand in this
            // order (read, add samples with a file-name pattern, prepare the data) so the failure
            // comes from Calibrate itself.
            var model = new Template().Read(template);
            model.AddSampleSet(files, properties, @"^\w+_\d+\.csv$");
            model.DataPreparation();

            // The R error reaches the caller as RDotNet's EvaluationException with R's own message
            // text.
            var e = Assert.Throws<EvaluationException>(() => model.Calibrate(Path.Combine(data.Dir, "out"), REngine.GetInstance(), 1, true, false, 1));
            Assert.Contains("Too few observations", e.Message);
            // The temporary directory must be gone even though calibration threw.
            Assert.False(Directory.Exists(model.TempDirPath));
        }


        [Fact]
        public void Pls1ValidationReportsPerformance()
        {
            using var data = new PlsTestData();
            var model = data.Calibrate("fat", PlsAlgorithmType.PLS1_Nipals, Fat,
                PlsTestData.Grid("S", 12, i => new[] { 2.0 * i }), 3, 4);
            // Validation fats are 3i+1; PropertyMin 4 and PropertyMax 19 below show the grid runs
            // from 1 to 6 (3·1+1 = 4, 3·6+1 = 19).
            var (files, properties) = data.WriteSampleSet("val", Fat, PlsTestData.Grid("V", 6, i => new[] { 3.0 * i + 1 }));

            model.AddSampleSet(files, properties, @"^\w+_\d+\.csv$");
            // With on_sample_mean each sample counts once, so six samples give a
            // ValidationSpectraCount of 6.
            var validation = model.Validate(data.Dir, on_sample_mean: true);

            Assert.IsType<PlsValidation>(validation);
            Assert.Equal(6, validation.ValidationSpectraCount);
            var performance = validation.Performances["Fat"];
            Assert.True(performance.Rmsep < 0.3, $"RMSEP {performance.Rmsep}");
            Assert.True(performance.R2 > 0.99, $"R2 {performance.R2}");
            // A correction slope near 1 means predicted and actual values agree in scale, not just
            // in correlation.
            Assert.Equal(1.0, performance.CorrectionSlope, 0.05);
            Assert.Equal(4.0, performance.PropertyMin);
            Assert.Equal(19.0, performance.PropertyMax);

            var summary = Path.Combine(data.Dir, "summary.csv");
            validation.WriteSummaryCsv(summary, PlsTestData.EnUs);
            // The first data row starts with the identifier "fat" and the property "Fat"; the 6
            // matches the validation spectra count and the 3 the components used in calibration.
            Assert.StartsWith("fat,Fat,None,Mean,6,3,", File.ReadAllLines(summary)[1]);

            var observations = Path.Combine(data.Dir, "observations.csv");
            validation.WriteAllObservationCsv(observations, PlsTestData.EnUs, model.PlsSampleSet);
            // V2's actual fat is 3·2+1 = 7.00, and the pattern accepts a prediction from 6.70 to
            // 7.29.
            Assert.Contains(File.ReadAllLines(observations), l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^V2,(6\.[789]|7\.[012])\d,7\.00,"));   // predicted, actual, residue
        }


        [Fact]
        public void Pls2ValidationReportsEachProperty()
        {
            using var data = new PlsTestData();
            var names = new[] { "Fat", "Protein" };
            // Protein uses integer division, 1.5·(i/3)+2, so it rises in steps and varies
            // independently of fat, which repeats every five samples; this lets PLS2 separate the
            // two properties with 4 of at most 5 components.
            var model = data.Calibrate("milk", PlsAlgorithmType.PLS2_Kernel, names,
                PlsTestData.Grid("S", 15, i => new[] { 2.0 * (i % 5) + 1, 1.5 * (i / 3) + 2 }), 4, 5);
            var (files, properties) = data.WriteSampleSet("val", names, PlsTestData.Grid("V", 5, i => new[] { 1.7 * i, 9.0 - i }));

            model.AddSampleSet(files, properties, @"^\w+_\d+\.csv$");
            // Without sample means every spectrum counts on its own: 5 samples give 10 validation
            // spectra in the assertion below, two per sample.
            var validation = model.Validate(data.Dir, on_sample_mean: false);

            Assert.IsType<Pls2Model>(model);
            Assert.Equal(10, validation.ValidationSpectraCount);
            foreach (var name in names)
            {
                Assert.True(validation.Performances[name].Rmsep < 0.4, $"{name} RMSEP {validation.Performances[name].Rmsep}");
                Assert.True(validation.Performances[name].R2 > 0.98, $"{name} R2 {validation.Performances[name].R2}");
            }
        }


        [Fact]
        public void PlsDaValidationCountsTheConfusionTable()
        {
            using var data = new PlsTestData();
            var names = new[] { "Milk", "Whey", "Casein" };
            // Class c is encoded as a one-hot row over the three names, e.g. OneHot(1) = {0, 1, 0}
            // for Whey.
            double[] OneHot(int c) => Enumerable.Range(0, 3).Select(k => k == c ? 1.0 : 0.0).ToArray();
            var model = data.Calibrate("da", PlsAlgorithmType.PLSDA_Kernel, names,
                PlsTestData.Grid("S", 12, i => OneHot(i % 3)), 4, 5);
            // With grid indices 1 to 6 and class i % 3, each class has exactly two validation
            // samples.
            var (files, properties) = data.WriteSampleSet("val", names, PlsTestData.Grid("V", 6, i => OneHot(i % 3)));

            model.AddSampleSet(files, properties, @"^\w+_\d+\.csv$");
            var validation = Assert.IsType<PlsDaValidation>(model.Validate(data.Dir, on_sample_mean: true));

            foreach (var name in names)
            {
                var performance = Assert.IsType<PlsDaPerformance>(validation.Performances[name]);
                // Each class has 2 true positives and 4 true negatives out of 6 samples, with no
                // errors, so every sample was classified correctly.
                Assert.Equal((2, 4, 0, 0), (performance.TruePositiveCount, performance.TrueNegativeCount,
                                            performance.FalsePositiveCount, performance.FalseNegativeCount));
            }
            // V1 has i = 1, so its class is 1 % 3 = 1, Whey, which must head its hit list.
            Assert.Equal("Whey", validation.HitList["V1"].Keys.First());

            var observations = Path.Combine(data.Dir, "observations.csv");
            validation.WriteAllObservationCsv(observations, PlsTestData.EnUs, model.PlsSampleSet);
            // The observation row gives the sample, then the predicted class and the actual class.
            Assert.Contains(File.ReadAllLines(observations), l => l.StartsWith("V1,Whey,Whey,"));
        }


        // a calibrated template written by hand: 3 wavelengths, 1 component, 3 observations
        static string KnownTemplate(string algorithm, string names, string slope, string bias, string limits, string[] b1, string b0)
        {
            // p is the number of comma-separated property names; each coefficient and offset block
            // has one row per property.
            int p = names.Split(',').Length;
            // Builds a row of n zeros, used for the offset block ahead of b0.
            string zeros(int n) => string.Join(",", Enumerable.Repeat("0", n));
            // Each cumulated section is written as an all-zero block followed by the given b1 rows
            // or b0 row. Projection 1,0,0 with x-means 1,1,1 makes the score equal to the first
            // absorbance minus 1. The three scores -1, 0 and 1 match NSPEC 3, and TTinv 0.5 with
            // mean leverage 0.5 fix the leverage scale.
            return string.Join("\n", new[]
            {
                "#", "# PLS_VERSION=1.5.0", "# CULTURE=en-US", "# CREATION_TIME=2024-05-01_10:00:00", "# IDENTIFIER=Known",
                "# SUBSTANCE_TYPE=Solid", "# INPUT_WAVELENGTHS=1100-1102", "# PRECONDITIONER=None", "# SG_PARAMETERS=2,5,0",
                "# SAMPLE_REPRESENTATIVE=Mean", $"# CORRECTION_SLOPE={slope}", $"# CORRECTION_BIAS={bias}", $"# PROPERTY_NAME={names}",
                $"# PROPERTY_UNIT={string.Join(",", Enumerable.Repeat("%", p))}", $"# PREDICTION_LIMIT={limits}", $"# ALGORITHM={algorithm}",
                "# CROSS_VALIDATION=None", "# NO_SEGMENTS=1,1", "# NO_REPETITIONS=1", "# T_OUTLIER_THRESHOLD=3", "# D_OUTLIER_THRESHOLD=3",
                "# H_OUTLIER_THRESHOLD=3", "# S_OUTLIER_THRESHOLD=5", "# R_PACKAGE=PlsCalibrationLib", "# PLS_COMPONENTS=1",
                "# MAX_PLS_COMPONENTS=1", "#", "<<HEADER_DELIMITER>>",
                "<<COEFF_MATRIX_CUMULATED(B)>>" }
                .Concat(Enumerable.Repeat("0,0,0", p)).Concat(b1)
                .Concat(new[] { "<<OFFSET_CUMULATED(B0)>>", zeros(p), b0,
                "<<PROJECTION_MATRIX>>", "1,0,0", "<<NSPEC>>", "3", "<<SCORE_VALUES>>", "-1", "0", "1", "<<XMEANS>>", "1,1,1",
                "<<SSE_CAL>>", string.Join(",", Enumerable.Repeat("0.5", p)), "<<TTinv>>", "0.5", "<<MEAN_LEVERAGE>>", "0.5", "<<MEAN_SRE>>", "0.1" }));
        }

        static Spectrum Absorbance(params double[] a)
        {
            // The three wavelengths match INPUT_WAVELENGTHS 1100-1102 of KnownTemplate, and a
            // single DataSet is passed so the mean absorbance is just that data set.
            return Spectrum.GetMeanAbsorbance(new[] { new DataSet(new[] { 1100.0, 1101, 1102 }, a) }, null);
        }

        static PlsModel ReadTemplate(string text)
        {
            // The text is fed to Template.Read as UTF-8 bytes through a memory stream, so no file
            // is written.
            using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text));
            return new Template().Read(stream);
        }


        [Fact]
        public void Pls1PredictAppliesCorrectionLimitsAndUncertainty()
        {
            // Slope 2, bias 1, limits 0 to 20, coefficients 1,2,3 and offset 0.5.
            var model = ReadTemplate(KnownTemplate("PLS1_Kernel", "Fat", "2", "1", "0-20", new[] { "1,2,3" }, "0.5"));

            var responses = model.Predict(new Dictionary<string, Spectrum> { ["in"] = Absorbance(1, 2, 1), ["high"] = Absorbance(2, 2, 2) });

            var inside = responses.SampleResponses["in"];
            Assert.Equal(18.0, inside.PropertyResponses["Fat"], 6);          // (1+4+3+0.5)*2+1
            Assert.Equal("", inside.Signs[0]);
            // For "in" the first absorbance is 1, equal to its x-mean, so the score and the
            // leverage are 0.
            Assert.Equal(0.0, inside.Leverage, 9);
            double t = StudentT.InvCDF(0, 1, 1, 0.975);                     // dof = NObs - k - 1
            // With zero leverage the interval is t(dof 3-1-1 = 1) · sqrt(SSE_CAL 0.5) · sqrt(1 +
            // 1/NObs).
            Assert.Equal(t * Math.Sqrt(0.5) * Math.Sqrt(1 + 1.0 / 3), inside.PredictionUncertainty[0], 6);

            var high = responses.SampleResponses["high"];
            // (2+4+6+0.5)·2+1 = 26 lies above the upper limit 20, so the value is clamped and
            // flagged with ">".
            Assert.Equal(20.0, high.PropertyResponses["Fat"], 6);           // 26 clamped
            Assert.Equal(">", high.Signs[0]);
            Assert.Equal(1.0, high.LeverageNormalized, 9);                  // score 1 * TTinv 0.5 / mean 0.5

            // model data loaded through the chemometry interface replace those of an existing model
            IChemometryCalc calc = ReadTemplate(KnownTemplate("PLS1_Kernel", "Fat", "1", "0", "0-100", new[] { "0,0,1" }, "0"));
            // Data loaded through the interface replaces the slope-1, bias-0, 0-100 model, so the
            // result 18 below can only come from the new data.
            calc.SetModelData(KnownTemplate("PLS1_Kernel", "Fat", "2", "1", "0-20", new[] { "1,2,3" }, "0.5"));
            // Calculate returns strings keyed by property plus "_Value", parsed with the invariant
            // culture to match the en-US template.
            Assert.Equal(18.0, double.Parse(calc.Calculate(Absorbance(1, 2, 1))["Fat_Value"], System.Globalization.CultureInfo.InvariantCulture), 6);
        }


        [Fact]
        public void PdfBasedIntervalUsesThePseudoDegreesOfFreedom()
        {
            // PRESS_LOO is appended after the last section, with value 2.
            var text = KnownTemplate("PLS1_Kernel", "Fat", "1", "0", "0-100", new[] { "1,2,3" }, "0") + "\n<<PRESS_LOO>>\n2";
            var model = ReadTemplate(text);
            model.CalcPdfBasedPredictionInterval = true;

            var responses = model.Predict(new Dictionary<string, Spectrum> { ["in"] = Absorbance(1, 2, 1) });

            Assert.True(responses.HasPdfBasedPredictionInterval);
            // sqrt(0.5/2) = 0.5, so n_d_fit = 3 - 1.5 = 1.5 and the pseudo degrees of freedom are
            // 3 - 1.5 = 1.5.
            double n_d_fit = 3 - 3 * Math.Sqrt(0.5 / 2);                     // NObs * (1 - sqrt(SSE_CAL / PRESS_LOO))
            // The same 1.5 is both the t-distribution's degrees of freedom and the divisor of
            // SSE_CAL, so sigma is sqrt(0.5/1.5).
            double expected = StudentT.InvCDF(0, 1, 3 - n_d_fit, 0.975) * Math.Sqrt(0.5 / (3 - n_d_fit)) * Math.Sqrt(1 + 1.0 / 3);
            Assert.Equal(expected, responses.SampleResponses["in"].PredictionUncertainty[0], 6);
        }


        [Fact]
        public void EncryptedTemplateIsReadWithItsKey()
        {
            // A unique file name in the temp folder keeps parallel runs apart, and the finally
            // block deletes it.
            var path = Path.Combine(Path.GetTempPath(), "pls_" + Guid.NewGuid().ToString("N") + ".epls");
            var key = new StandardAes.CryptorKey();
            try
            {
                // Plain template bytes go into gzip, which writes into the encryptor, which writes
                // into the file; the usings are disposed in reverse order, so gzip flushes into
                // the encryptor before it and the file close.
                using (var file = File.Create(path))
                using (var encryptor = new StandardAes.Encryptor(file, key))
                using (var gzip = new GZipStream(encryptor.InStream, CompressionMode.Compress))
                {
                    var bytes = System.Text.Encoding.UTF8.GetBytes(KnownTemplate("PLS1_Kernel", "Fat", "2", "1", "0-20", new[] { "1,2,3" }, "0.5"));
                    gzip.Write(bytes, 0, bytes.Length);
                }

                // Epls.Read reverses the chain: decrypts with the key, decompresses, then reads
                // the template, which predicts 18 as in the unencrypted test.
                var model = Epls.Read(path, key);
                Assert.Equal(18.0, model.Predict("in", Absorbance(1, 2, 1)).SampleResponses["in"].PropertyResponses["Fat"], 6);
                // A second, newly created key must not be able to read the file; any exception
                // type is accepted.
                Assert.ThrowsAny<Exception>(() => Epls.Read(path, new StandardAes.CryptorKey()));
            }
            finally
            {
                File.Delete(path);
            }
        }


        [Fact]
        public void WrittenTemplateHeaderReadsBackUncalibrated()
        {
            var path = Path.Combine(Path.GetTempPath(), "pls_" + Guid.NewGuid().ToString("N") + ".template");
            // The current culture is saved so the finally block can restore it for later tests.
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            try
            {
                // written in the en-US template's own culture, whatever the current one is
                System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
                // The template is read from an en-US text while the current culture is de-DE,
                // where the decimal separator would be a comma.
                var template = new Template();
                using (var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(KnownTemplate("PLS1_Kernel", "Fat", "1.1", "1", "0.5-99.5", new[] { "1,2,3" }, "0.5"))))
                    template.Read(stream);
                // The values 1.1 and 0.5-99.5 only come back intact below if Write uses the
                // template's culture.
                template.Write(path);

                var model = new Template().Read(path);
                // The written file reads back as an uncalibrated model, yet the header values
                // survive.
                Assert.False(model.IsCalibrated);
                Assert.Equal(new[] { 1100.0, 1101, 1102 }, model.Wavelengths);
                Assert.Equal((1.1, 1.0, 0.5, 99.5), (model.CorrSlope[0], model.CorrBias[0], model.PredictionLimit[0][0], model.PredictionLimit[0][1]));
                Assert.Equal(("Known", "PlsCalibrationLib", 1), (model.Identifier, model.RPackage, model.PlsDimension));
            }
            finally
            {
                System.Globalization.CultureInfo.CurrentCulture = culture;
                File.Delete(path);
            }
        }


        [Fact]
        public void PropertyFilesWithOtherColumnOrderAreMerged()
        {
            using var data = new PlsTestData();
            var first = Path.Combine(data.Dir, "a.csv");
            var second = Path.Combine(data.Dir, "b.csv");
            // S2 has no protein value, and the second file lists its columns in the other order
            // and repeats S1.
            File.WriteAllLines(first, new[] { "Id,Fat,Protein", "Id,%,%", "S1,1.5,20", "S2,2.5," });
            File.WriteAllLines(second, new[] { "Id,Protein,Fat", "Id,%,%", "S3,30,3.5", "S1,99,99" });

            // Both files are read with the en-US culture and merged into one list.
            var list = ParameterFile.ReadPropertiesListFiles(new List<string> { first, second }, PlsTestData.EnUs);

            Assert.True(list.IsMerged);
            Assert.Equal(new[] { 3.5, 30 }, list.Properties["S3"]);          // columns put in the first file's order
            Assert.Equal(new[] { 1.5, 20 }, list.Properties["S1"]);          // the first entry stays
            Assert.Single(list.Warnings, w => w.Contains("S1"));
            // The missing protein value of S2 becomes NaN rather than an error.
            Assert.True(double.IsNaN(list.Properties["S2"][1]));
        }


        [Fact]
        public void PlsDaPredictGivesOneClassAndTheHitList()
        {
            // Identity coefficients with zero offsets, slopes 1 and bias 0, so each class response
            // equals one absorbance.
            var model = ReadTemplate(KnownTemplate("PLSDA_Kernel", "Milk,Whey,Casein", "1,1,1", "0,0,0", "0-1,0-1,0-1",
                new[] { "1,0,0", "0,1,0", "0,0,1" }, "0,0,0"));

            // Raw responses are 0.2 for Milk, 0.9 for Whey and 0.4 for Casein.
            var responses = model.Predict("probe", Absorbance(0.2, 0.9, 0.4));

            // Only the largest response, Whey, is reported as 1; the others become 0.
            Assert.Equal(new[] { 0.0, 1.0, 0.0 }, responses.SampleResponses["probe"].PropertyResponses.Values);
            var hits = responses.HitList["probe"];
            // The hit list is ordered by response, highest first: 0.9, 0.4, 0.2.
            Assert.Equal(new[] { "Whey", "Casein", "Milk" }, hits.Keys);
            Assert.Equal(0.9, hits["Whey"], 6);
        }


        [Theory]
        [InlineData("# PROPERTY_NAME=Fat", "# PROPERTY_NAME=Fat,Water", typeof(Exception))]           // PLS1 with two properties
        [InlineData("# ALGORITHM=PLS1_Kernel", "# ALGORITHM=PLS1NoYDeflation", typeof(NotSupportedException))]
        [InlineData("# PLS_VERSION=1.5.0", "# PLS_VERSION=1.4.0", typeof(FormatException))]
        [InlineData("# PLS_COMPONENTS=1", "# PLS_COMPONENTS=2", typeof(ArgumentException))]           // more than MAX_PLS_COMPONENTS
        public void TemplateRefusesInconsistentHeaders(string line, string replacement, Type expected)
        {
            // Each case swaps one header line of a valid PLS1 template and expects the exact
            // exception type given.
            var text = KnownTemplate("PLS1_Kernel", "Fat", "1", "0", "0-100", new[] { "1,2,3" }, "0").Replace(line, replacement);
            // The two-property case needs slope, bias and limits for both properties and keeps
            // only the text before the coefficient sections, so the only fault left is PLS1 with
            // two properties.
            if (replacement.Contains("Water"))     // a template before calibration: header only
                text = text.Replace("# CORRECTION_SLOPE=1", "# CORRECTION_SLOPE=1,1").Replace("# CORRECTION_BIAS=0", "# CORRECTION_BIAS=0,0")
                           .Replace("# PREDICTION_LIMIT=0-100", "# PREDICTION_LIMIT=0-100,0-100")
                           .Split("<<COEFF")[0];

            // Assert.IsType checks the exact type, so the first case needs a plain Exception;
            // Record.Exception gives null if nothing is thrown, and that fails too.
            Assert.IsType(expected, Record.Exception(() => ReadTemplate(text)));
        }
    }
}
