/*
 * Writes a PCA model as .pca text built from closed-form pieces, then checks reading,
 * classification and writing against values recomputed here. The T rows are an orthonormal cosine
 * basis, and spectra are made as XCenter plus scores times T. Those absorbances are turned into
 * raw intensities against a dark level and a white reference, so projecting a spectrum gives back
 * the scores it came from. The Mahalanobis and confidence formulas are evaluated independently
 * here and compared with the model's results. Other tests cover the encrypted container, legacy
 * .pca versions, the DataContract and parameter-set files, self-verification, nearest neighbours
 * and routing inside a model bundle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MathNet.Numerics.LinearAlgebra;
using Obrinex.Chemometrics.CID.ModelStructure;
using Obrinex.Chemometrics.IO.PCA;
using Obrinex.Chemometrics.Method.PCA;
using Obrinex.Spectroscopy;
using Obrinex.Spectroscopy.Method;
using Xunit;
using static Obrinex.Common.Cryptography.StandardAes;

namespace Obrinex.Tests.Chemometrics
{
    /// <summary>
    /// A small PCA model written as a .pca text: 42 input wavelengths (1120-1140, 1160-1180 nm), an orthonormal
    /// (cosine) T matrix, and three identities A, B, C with six scores each. Spectra are made from scores
    /// (absorbance = XCenter + scores * T), so the model projects them back onto those scores.
    /// </summary>
    public class PcaTests : IDisposable
    {
        /// <summary>
        /// Numbers in the model text are formatted with the invariant culture, so the decimal
        /// separator never depends on the host.
        /// </summary>
        internal static readonly CultureInfo En = CultureInfo.InvariantCulture;
        /// <summary>
        /// 21 wavelengths from 1120 plus 21 from 1160 give 42, matching the INPUT_WAVELENGTHS
        /// header ranges.
        /// </summary>
        internal static readonly List<double> Input = Enumerable.Range(1120, 21).Concat(Enumerable.Range(1160, 21)).Select(i => (double)i).ToList();
        /// <summary>
        /// The identity centres differ only in the first two dimensions, matching PCA_DIMENSION=2;
        /// the third score is 0 for all of them.
        /// </summary>
        internal static readonly Dictionary<string, double[]> Centres = new()
        {
            ["A"] = new[] { 1.0, 0.0, 0.0 },
            ["B"] = new[] { 0.0, 1.0, 0.0 },
            ["C"] = new[] { -1.0, -1.0, 0.0 },
        };
        // deterministic spread of the six scores around each centre (not degenerate in the first two dimensions)
        static readonly double[][] Spread =
        {
            new[] { 0.05, 0.01, 0.02 }, new[] { -0.04, 0.03, -0.01 }, new[] { 0.02, -0.05, 0.01 },
            new[] { -0.03, -0.02, 0.00 }, new[] { 0.01, 0.04, -0.02 }, new[] { -0.01, -0.01, 0.01 },
        };

        readonly string dir = Path.Combine(Path.GetTempPath(), "chemo_pca_" + Guid.NewGuid().ToString("N"));

        public PcaTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// Row 0 is the constant 1/sqrt(42) ≈ 0.1543, and row r &gt; 0 is
        /// sqrt(2/42)·cos(π·r·(col+0.5)/42). These are rows of the orthonormal DCT-II basis, so
        /// projecting centred absorbance onto them returns the scores exactly.
        /// </summary>
        internal static double T(int row, int col) => row == 0
            ? 1.0 / Math.Sqrt(Input.Count)
            : Math.Sqrt(2.0 / Input.Count) * Math.Cos(Math.PI * row * (col + 0.5) / Input.Count);

        /// <summary>
        /// The centre spectrum rises linearly from 0.4 at the first input wavelength to 0.441 at
        /// the 42nd.
        /// </summary>
        internal static double XCenter(int col) => 0.4 + 0.001 * col;

        /// <summary>
        /// Adds each of the six Spread rows to the centre. The first two Spread columns each sum to
        /// zero, so the mean of an identity's scores in those dimensions is exactly its centre; for
        /// C that mean is (-1, -1).
        /// </summary>
        internal static IEnumerable<double[]> Scores(string id) =>
            Spread.Select(s => Centres[id].Zip(s, (c, d) => c + d).ToArray());

        /// <summary>The .pca text (version 3.2) of the test model.</summary>
        internal static string ModelText(string algorithm = "MahalanobisDistanceQR", string extra_header = "")
        {
            // Scientific notation with seven significant digits, so 0.4 is written as
            // "4.000000E-01".
            string f(double v) => v.ToString("0.000000E+00", En);
            var sb = new StringBuilder();
            sb.Append("#\n# PCA_VERSION=3.2\n# CULTURE=en-US\n# CREATION_TIME=2024-01-02_03:04:05\n# IDENTIFIER=Test model\n");
            sb.Append("# MODEL_ID=M1\n# SUBSTANCE_TYPE=Solid\n# INPUT_WAVELENGTHS=1120-1140,1160-1180\n# PRECONDITIONER=None\n");
            // MATCH_FACTOR 0.01 and OUTLIER_FACTOR 2 here, together with CONFIDENCE_THRESHOLD 0.3
            // below, are the constants the distance tests recompute their expectations from.
            sb.Append("# SG_PARAMETERS=2,11,1\n# ALGORITHM=" + algorithm + "\n# MATCH_FACTOR=0.01\n# OUTLIER_FACTOR=2\n");
            sb.Append("# SIGNIFICANCE_THRESHOLD=0.5\n# CONFIDENCE_THRESHOLD=0.3\n# CORRELATION_THRESHOLD=-1\n# RANKING_LIMIT=3\n");
            // Extra lines are inserted before the dimensions and the delimiter, so tests can add
            // parameter sets or MSC data without touching the body.
            sb.Append(extra_header);
            sb.Append("# PROJECTION_DIMENSION=3\n# PCA_DIMENSION=2\n#\n<<HEADER_DELIMITER>>\n");
            // There are three T rows, one per projection dimension, and each of these numeric rows
            // ends with a trailing comma.
            for (int r = 0; r < 3; r++)
            {
                sb.Append(string.Join(",", Enumerable.Range(0, Input.Count).Select(c => f(T(r, c))))).Append(",\n");
            }
            // The XCenter row follows directly after the T rows.
            sb.Append(string.Join(",", Enumerable.Range(0, Input.Count).Select(c => f(XCenter(c))))).Append(",\n");
            foreach (string id in Centres.Keys)
            {
                // For each identity, the first line holds the 42 absorbances of its centre and the
                // next six lines hold its three scores each. The 1.x test later strips the
                // 42-value lines by counting their fields.
                sb.Append(id).Append(',').Append(string.Join(",", Absorbance(Centres[id]).Select(f))).Append('\n');
                foreach (double[] s in Scores(id))
                {
                    sb.Append(id).Append(',').Append(string.Join(",", s.Select(f))).Append('\n');
                }
            }
            return sb.ToString();
        }

        /// <summary>Absorbance at the input wavelengths for the given scores.</summary>
        internal static double[] Absorbance(double[] scores) =>
            Enumerable.Range(0, Input.Count).Select(c => XCenter(c) + Enumerable.Range(0, scores.Length).Sum(r => scores[r] * T(r, c))).ToArray();

        /// <summary>A measured spectrum (1100-1200 nm, 1 nm) whose absorbance at the input wavelengths follows the scores.</summary>
        internal static Spectrum SpectrumOf(double[] scores, double white = 40000, double dark = 1000)
        {
            double[] a = Absorbance(scores);
            var x = Enumerable.Range(1100, 101).Select(i => (double)i).ToList();
            var raw = x.Select(w =>
            {
                int idx = Input.IndexOf(w);
                // Wavelengths outside the model input get a flat absorbance of 0.4.
                double abs = idx >= 0 ? a[idx] : 0.4;
                // Inverts absorbance = -log10((raw - dark)/(white - dark)). With white 40000, dark
                // 1000 and an absorbance of 0.4, raw is about 1000 + 39000·0.398 ≈ 16526.
                return dark + (white - dark) * Math.Pow(10, -abs);
            }).ToList();
            // The dark level and the white reference used to make the raw counts are attached to
            // the spectrum.
            return new Spectrum(new DataSet(x, raw), null)
            {
                DarkIntensity = new DarkIntensity(dark, 10),
                Reference = new Spectrum(new DataSet(x, white), null),
            };
        }

        /// <summary>
        /// Parses .pca text held in memory, so no file is needed.
        /// </summary>
        internal static PcaModel ReadModel(string text) =>
            PCA.Read(new MemoryStream(Encoding.UTF8.GetBytes(text)), false, false);

        // D^2 = n * v' (Xc' Xc)^-1 v over the first two dimensions, Xc the centred scores of the identity
        static double Mahalanobis(double[] p, string id)
        {
            var s = Scores(id).ToArray();
            // n is 6 for every complete identity.
            int n = s.Length;
            var mean = Enumerable.Range(0, 2).Select(d => s.Average(r => r[d])).ToArray();
            var xc = Matrix<double>.Build.Dense(n, 2, (i, j) => s[i][j] - mean[j]);
            var v = Vector<double>.Build.Dense(2, j => p[j] - mean[j]);
            // n·(Xc'Xc)⁻¹ is the inverse of the covariance with divisor n, so this is the
            // Mahalanobis distance from p to the identity's mean in dimensions 0 and 1.
            return Math.Sqrt(n * (v * (xc.TransposeThisAndMultiply(xc)).Inverse() * v));
        }


        // the model file keeps seven significant digits
        static void Near(double expected, double actual) => Assert.InRange(Math.Abs(actual - expected), 0, 1e-5 * Math.Max(1, Math.Abs(expected)));


        [Fact]
        public void Epca_IdentServerReadsEncryptedModelAndClassifiesSpectrum()
        {
            // the compiler's side: .pca text -> gzip -> AES
            var key = new CryptorKey();
            string path = Path.Combine(dir, "M1.epca");
            // Disposal runs from the innermost stream outward, so gzip flushes its last block into
            // the encryptor before the encryptor and the file close.
            using (var file = File.Create(path))
            using (var encryptor = new Encryptor(file, key))
            using (var gzip = new GZipStream(encryptor.InStream, CompressionMode.Compress))
            {
                byte[] text = Encoding.UTF8.GetBytes(ModelText());
                gzip.Write(text, 0, text.Length);
            }

            // Reading has to undo both layers to get back to the same text.
            PcaModel model = EPCA.Read(path, key);

            Assert.Equal("M1", model.ModelId);
            Assert.Equal("Test model", model.Name);
            Assert.Equal(SubstanceType.Solid, model.SubstanceType);
            Assert.Equal(Input, model.InputWavelengths);
            Assert.Equal(new[] { "A", "B", "C" }, model.Identities.Keys);
            Assert.Equal(6, model.Identities["B"].Scores.Count);

            // These scores lie within 0.02 of B's centre (0, 1, 0).
            PcaResult result = model.Classify(SpectrumOf(new[] { 0.02, 0.98, 0.01 }));

            Assert.Equal("B", result[0].Id);
            Assert.True(result.HasMatch);
            Assert.True(model.CheckMatch(result[0]));
            // Matches are ordered by falling significance.
            Assert.True(result[0].Significance > result[1].Significance);

            // a wrong key does not open the model
            Assert.ThrowsAny<Exception>(() => EPCA.Read(path, new CryptorKey()));
        }

        [Fact]
        public void Distances_MahalanobisSignificanceAndRating()
        {
            PcaModel model = ReadModel(ModelText());
            // The point lies 0.07 from A's centre in the first dimension and 0.06 in the second.
            double[] p = { 0.93, 0.06, 0.0 };
            PcaResult result = model.Classify(SpectrumOf(p));

            // projection recovers the scores
            var projection = model.GetProjection(model.Preprocess(SpectrumOf(p)));
            // Six decimal places hold because the spectrum was built from p with the same T and
            // XCenter the model uses.
            Assert.Equal(p[0], projection[0], 6);
            Assert.Equal(p[1], projection[1], 6);

            // MahalanobisDistanceQR: significance 1 / (1 + MatchFactor * D^2)
            foreach (string id in Centres.Keys)
            {
                double d = Mahalanobis(p, id);
                Near(d, model.MahalanobisDistance(projection, model.Identities[id]));
                // 0.01 is the MATCH_FACTOR from the header.
                Near(1.0 / (1.0 + 0.01 * d * d), result[id].Significance);
            }
            // p lies closest to A, then B, then C.
            Assert.Equal(new[] { "A", "B", "C" }, Enumerable.Range(0, 3).Select(i => result[i].Id));

            // a model of another algorithm classifies with the algorithm asked for, as the submodel search asks
            Near(result["A"].Significance, ReadModel(ModelText("EuclideanDistance")).Classify(SpectrumOf(p), PcaAlgorithm.MahalanobisDistanceQR)["A"].Significance);

            // rating of the first match: confidence from the distance and the farthest training score
            double dist = Mahalanobis(p, "A");
            // dist_max is the largest distance of any of A's six training scores from A's own
            // mean.
            double dist_max = Scores("A").Max(s => Mahalanobis(s, "A"));
            Near(dist, result[0].Distance);
            // Confidence falls linearly in D², from 1 at D = 0 to the threshold 0.3 at D =
            // 2·dist_max, where 2 is the OUTLIER_FACTOR. At D = dist_max, for example, it is 1 -
            // 0.7/4 = 0.825.
            Near(dist * dist * (0.3 - 1.0) / Math.Pow(dist_max * 2.0, 2.0) + 1.0, result[0].Confidence);

            // an outlier far from A still ranks A first, but fails the confidence threshold
            PcaResult outlier = model.Classify(SpectrumOf(new[] { 1.6, 0.0, 0.0 }));
            Assert.Equal("A", outlier[0].Id);
            Assert.True(outlier[0].Confidence < 0.3);
            Assert.False(model.CheckMatch(outlier[0]));
            Assert.False(outlier.HasMatch);
        }

        [Theory]
        [InlineData("EuclideanDistance")]
        [InlineData("DiscriminantAnalysis")]
        [InlineData("ProbabilityDensity")]
        public void Distances_OtherAlgorithmsRankTheNearestIdentityFirst(string algorithm)
        {
            PcaModel model = ReadModel(ModelText(algorithm));
            // The point lies within about 0.05 of C's centre.
            PcaResult result = model.Classify(SpectrumOf(new[] { -0.95, -1.02, 0.0 }));

            Assert.Equal("C", result[0].Id);
            if (algorithm != "EuclideanDistance")
            {
                // probabilities are normalised over the identities
                Assert.Equal(1.0, result.Sum(m => m.Significance), 9);
            }
            else
            {
                // C's score mean is exactly (-1, -1), so the Euclidean distance is sqrt(0.05² +
                // 0.02²) ≈ 0.0539. The significance is then 1/(1 + d) ≈ 0.949, with no match
                // factor involved.
                Assert.Equal(1.0 / (1.0 + Math.Sqrt(0.05 * 0.05 + 0.02 * 0.02)), result["C"].Significance, 3);
            }
        }

        [Fact]
        public void Distances_UnsupportedAlgorithmAndLowRankAreRefused()
        {
            PcaModel snn = ReadModel(ModelText("SharedNearestNeighbor"));
            // The header accepts SharedNearestNeighbor, but classifying with it is refused.
            Assert.Throws<NotSupportedException>(() => snn.Classify(SpectrumOf(Centres["A"])));

            // two scores cannot span a two-dimensional distribution
            string text = ModelText();
            var lines = text.Split('\n').ToList();
            // Removes A's lines after its mean line and first two scores, leaving identity A with
            // two score lines, as the next assertion checks.
            lines.RemoveAll(l => l.StartsWith("A,") && lines.IndexOf(l) > lines.FindIndex(x => x.StartsWith("A,")) + 2);
            PcaModel model = ReadModel(string.Join("\n", lines));
            Assert.Equal(2, model.Identities["A"].Scores.Count);
            // Two centred points lie on one line, so the 2×2 matrix Xc'Xc is singular and cannot
            // be inverted.
            Assert.Throws<Obrinex.Chemometrics.Method.FactorAnalysis.LowRankException>(() => model.Classify(SpectrumOf(Centres["A"])));
        }

        [Fact]
        public void PcaFile_WriteReadAndLegacyFormats()
        {
            // PARAMETER_SET fields follow the order id, match, outlier, significance, confidence,
            // correlation and ranking limit, the same columns as the parameter file further down.
            // So 0.7 is the significance threshold.
            PcaModel model = ReadModel(ModelText(extra_header: "# PARAMETER_SET=strict,0.02,1.5,0.7,0.5,0.1,2\n# FIX_PCA_DIMENSION\n"
                + "# MSC_WAVELENGTHS=1120,1130\n# MSC_MEANS=0.25,0.5\n"));
            Assert.Equal(0.7, model.ParameterSets["strict"].SignificanceThreshold);

            // 3.2 round trip
            string path = Path.Combine(dir, "copy");
            // Write appends the .pca extension to the path it is given.
            PCA.Write(path, model, false);
            PcaModel copy = PCA.Read(path + ".pca");
            Assert.Equal(model.ModelId, copy.ModelId);
            Assert.Equal(model.Timestamp, copy.Timestamp);
            Assert.Equal(model.InputWavelengths, copy.InputWavelengths);
            Assert.Equal(model.Identities.Keys, copy.Identities.Keys);
            Assert.Equal(model.Identities["C"].MeanSpectrum.Y[5], copy.Identities["C"].MeanSpectrum.Y[5], 6);
            Assert.Equal(0.1, copy.ParameterSets["strict"].CorrelationThreshold);
            Assert.Equal(new[] { 1120.0, 1130.0 }, copy.MscParameter.Means.X);
            Assert.Equal(new[] { 0.25, 0.5 }, copy.MscParameter.Means.Y);
            var s = SpectrumOf(new[] { 0.1, 0.9, 0.0 });
            // The same spectrum is classified by original and copy; five decimals allow for the
            // seven significant digits stored in the file.
            Assert.Equal(model.Classify(s)[0].Significance, copy.Classify(s)[0].Significance, 5);

            // template: header only
            PCA.Write(Path.Combine(dir, "template.pca"), model, false, true);
            PcaModel template = PCA.Read(Path.Combine(dir, "template.pca"), true);
            Assert.Empty(template.Identities);
            Assert.Equal(PcaAlgorithm.MahalanobisDistanceQR, template.Algorithm);

            // 2.6 stores the squared outlier factor and no mean spectra or model id
            PCA.Write2_6(Path.Combine(dir, "old"), model);
            PcaModel old = PCA.Read(Path.Combine(dir, "old.pca"));
            Assert.Equal(2.0, old.OutlierFactor, 9);
            // With no model id in the file, the reader substitutes "UNKNOWN".
            Assert.Equal("UNKNOWN", old.ModelId);
            Assert.Equal(6, old.Identities["A"].Scores.Count);
            // Version 2.6 files still carry all identities and can classify.
            Assert.Equal("A", old.Classify(SpectrumOf(Centres["A"]))[0].Id);

            // a 3.x file without model id is refused; an unknown header line too
            Assert.Throws<FormatException>(() => ReadModel(ModelText().Replace("# MODEL_ID=M1\n", "")));
            Assert.Throws<FormatException>(() => ReadModel(ModelText().Replace("# PRECONDITIONER", "# PRECOND")));
            // An unknown version is refused in the same way as the missing id and the unknown key
            // above.
            Assert.Throws<FormatException>(() => ReadModel(ModelText().Replace("# PCA_VERSION=3.2", "# PCA_VERSION=4.0")));

            // 1.x: positional header lines, 1-based preconditioner and algorithm
            var legacy = new StringBuilder("1120-1140,1160-1180\n1\n2,11,1\n4\n0.01\n0.5\n3,2\n");
            // Reuses the 3.2 body after the delimiter but drops the lines that start with a letter
            // and have more than five fields, which are the 42-value centre spectra; score lines
            // have four fields and stay.
            legacy.Append(string.Join("\n", ModelText().Split('\n').SkipWhile(l => l != "<<HEADER_DELIMITER>>").Skip(1)
                .Where(l => !(l.Length > 2 && char.IsLetter(l[0]) && l.Split(',').Length > 5))));
            File.WriteAllText(Path.Combine(dir, "v1.pca"), legacy.ToString());
            PcaModel v1 = PCA.ReadVersion1_x(Path.Combine(dir, "v1.pca"));
            Assert.Equal(PcaPreprocessingType.None, v1.Preprocessing);
            Assert.Equal(PcaAlgorithm.MahalanobisDistanceQR, v1.Algorithm);
            Assert.Equal(3, v1.Identities.Count);
            Assert.Equal("B", v1.Classify(SpectrumOf(Centres["B"]))[0].Id);
        }

        [Fact]
        public void PcaModel_DataContractAndParameterSetFile()
        {
            PcaModel model = ReadModel(ModelText());
            string path = Path.Combine(dir, "model.xml");
            // This writes the model object as DataContract XML, unlike the .pca text.
            PcaModel.Write(model, path);
            PcaModel copy = PcaModel.Read(path);
            Assert.Equal("M1", copy.ModelId);
            Assert.Equal(model.MatchFactor, copy.MatchFactor);
            Assert.Equal(model.InputWavelengths, copy.InputWavelengths);
            Assert.Equal(model.PcaDimension, copy.PcaDimension);

            string parameters = Path.Combine(dir, "parameters.txt");
            // Tab-separated sets in the same column order as the PARAMETER_SET header line used
            // earlier.
            File.WriteAllText(parameters, "# PCA_VERSION=3.2\n# CULTURE=en-US\n# id\tmatch\toutlier\tsig\tconf\tcorr\trank\n" +
                                          "default\t0.01\t2\t0.5\t0.3\t-1\t3\nstrict\t0.02\t1.5\t0.7\t0.5\t0.1\t2\n");
            PcaModel.ParameterSet[] sets = PcaParameters.Read(parameters);
            Assert.Equal(new[] { "default", "strict" }, sets.Select(p => p.Id));
            Assert.Equal(1.5, sets[1].OutlierFactor);
            Assert.Equal(2, sets[1].RankingLimit);

            File.WriteAllText(parameters, "# PCA_VERSION=2.6\n");
            // A parameter-set file needs a 3.x version line, so 2.6 is refused.
            Assert.Throws<FormatException>(() => PcaParameters.Read(parameters));
        }

        [Fact]
        public void Verify_NearestNeighboursAndBundleRouting()
        {
            PcaModel model = ReadModel(ModelText());
            var options = new ParallelOptions { MaxDegreeOfParallelism = 2 };

            // Every training score is checked against the model itself; a hit rate of 1.0 means
            // each one is nearest its own identity.
            PcaModel.VerificationResult verification = model.Verify((Structure)null, options);
            Assert.Null(verification.Exception);
            Assert.Equal(1.0, verification.HitRate);

            // spectra of 4712SI labelled 4711: misses, unless the model structure puts both samples in one classification
            PcaModel samples = ReadModel(ModelText().Replace("\nA,", "\n4711,").Replace("\nB,", "\n4712SI,").Replace("\nC,", "\n0815,"));
            var spectra = new Obrinex.Chemometrics.Method.SpectrumList(true);
            var ids = new List<string>();
            // Three spectra are made from B's scores but labelled 4711, so they land on 4712SI and
            // count as misses. The fourth, C's centre labelled 0815, is a hit, so 1 of 4 gives
            // 0.25.
            foreach (double[] score in Scores("B").Take(3))
            {
                var spectrum = SpectrumOf(score);
                spectrum.Id = "x_y_" + ids.Count;
                spectra.Add(spectrum);
                ids.Add("4711");
            }
            spectra.Add(new Spectrum(SpectrumOf(Centres["C"])) { Id = "x_y_c" });
            ids.Add("0815");
            Assert.Equal(0.25, samples.Verify(spectra, ids, null, options).HitRate);
            Structure structure = StructureTests.ModelStructure(Guid.NewGuid());
            // With the structure, all four count as hits: 4/4 = 1.0.
            Assert.Equal(1.0, samples.Verify(spectra, ids, structure, options).HitRate);
            // Two labels for four spectra make the lengths differ, and Verify throws.
            Assert.Throws<Exception>(() => samples.Verify(spectra, ids.Take(2).ToList(), structure, options));

            model.ComputeNearestNeighborsMahalanobis(options);
            // A's first neighbour list starts with an entry of A itself.
            Assert.Equal("A", model.Identities["A"].NearestNeighborLists[0][0].Name);

            // bundle: a model answers if it has no match, or if a match is one of its primary identities
            PcaModel second = ReadModel(ModelText().Replace("MODEL_ID=M1", "MODEL_ID=M2"));
            var first_assignment = new SubmodelAssignment("K1", "M1");
            var second_assignment = new SubmodelAssignment("K1", "M2");
            second_assignment.PrimaryModelIdentityIds.Add("B");
            // Both models hold identical data; they differ only in their id and in M2's primary
            // identity B.
            var bundle = new ModelBundle(new List<PcaModel> { model, second }, new HashSet<SubmodelAssignment> { first_assignment, second_assignment });

            bundle.Classify(SpectrumOf(Centres["A"]), out PcaModel assigned);
            Assert.Equal("M2", assigned.ModelId);
            // (3, 3) is far from every identity in both models, so neither has a match and the
            // bundle answers with M1.
            PcaResult no_match = bundle.Classify(SpectrumOf(new[] { 3.0, 3.0, 0.0 }), out assigned);
            Assert.False(no_match.HasMatch);
            Assert.Equal("M1", assigned.ModelId);

            second_assignment.PrimaryModelIdentityIds.Clear();
            // With no primary identities left, the bundle cannot route a spectrum that matches A,
            // and it throws.
            Assert.Throws<Exception>(() => bundle.Classify(SpectrumOf(Centres["A"])));
            var unassigned = new ModelBundle(new List<PcaModel> { second }, new HashSet<SubmodelAssignment> { first_assignment });
            // The only assignment names M1, but only M2 is loaded, so the bundle throws.
            Assert.Throws<Exception>(() => unassigned.Classify(SpectrumOf(Centres["A"])));
        }
    }
}
