/*
 * Writes twelve synthetic absorbance spectra, three repeats for each of four samples, from the PCA
 * test model, then checks FactorAnalysis on them. The checks cover per-sample means, X-matrix
 * assembly and centring, NIPALS loadings, Mahalanobis distance, wavelength range strings and PLS1
 * regression. Analysis adds the files in sample-then-repeat order and returns the sample IDs in
 * that same order, and the per-sample steps rely on this.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using Obrinex.Chemometrics.Method;
using Obrinex.Chemometrics.Method.PCA;
using Obrinex.Spectroscopy.IO;
using Xunit;

namespace Obrinex.Tests.Chemometrics
{
    /// <summary>
    /// Factor analysis over spectrum CSV files: twelve spectra of four samples whose absorbance varies along the first
    /// two cosine components of the PCA test model.
    /// </summary>
    public class FactorAnalysisTests : IDisposable
    {
        /// <summary>
        /// A unique directory per test instance, deleted recursively in Dispose.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "chemo_fa_" + Guid.NewGuid().ToString("N"));

        public FactorAnalysisTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { Directory.Delete(dir, true); }

        static readonly string[] Samples = { "4711", "4712", "0815", "0816" };

        /// <summary>
        /// Scores for the first two model components; the third is always 0. Example: sample 0,
        /// repeat 1 gives {1 + 0.02, 0 − 0.01, 0} = {1.02, −0.01, 0}.
        /// </summary>
        static double[] ScoresOf(int sample, int repeat) =>
            new[] { Math.Cos(sample * 1.3) + 0.02 * repeat, 0.5 * Math.Sin(sample * 1.3) - 0.01 * repeat, 0.0 };

        FactorAnalysis Analysis(out List<string> sample_ids)
        {
            PcaModel model = PcaTests.ReadModel(PcaTests.ModelText());
            var analysis = new FactorAnalysis(model, true);
            sample_ids = new List<string>();
            for (int s = 0; s < Samples.Length; s++)
            {
                for (int r = 0; r < 3; r++)
                {
                    // The name follows the sample_run_repeat pattern; CSV.Write adds the .csv
                    // extension that AddSpectrum then opens.
                    string path = Path.Combine(dir, $"{Samples[s]}_1_{r + 1}");
                    CSV.Write(PcaTests.SpectrumOf(ScoresOf(s, r)), path);
                    analysis.AddSpectrum(new FileInfo(path + ".csv"));
                    // One ID per added file, parallel to the order of AddSpectrum.
                    sample_ids.Add(Samples[s]);
                }
            }
            return analysis;
        }


        [Fact]
        public void FactorAnalysis_MeanSpectraCentringAndNipals()
        {
            FactorAnalysis analysis = Analysis(out List<string> sample_ids);
            List<double> wavelengths = PcaTests.Input;

            // mean spectra per sample
            analysis.ComputeMeanSpectra(sample_ids, wavelengths);
            Assert.Equal(Samples.OrderBy(s => s), analysis.MeanSpectra.Keys.OrderBy(s => s));
            // Sample index 2 is "0815": the expected mean averages the absorbances of its three
            // repeats wavelength by wavelength.
            double[] expected = Enumerable.Range(0, 3).Select(r => PcaTests.Absorbance(ScoresOf(2, r))).Aggregate((a, b) => a.Zip(b, (x, y) => x + y).ToArray()).Select(v => v / 3).ToArray();
            for (int w = 0; w < wavelengths.Count; w++)
            {
                Assert.Equal(expected[w], analysis.MeanSpectra["0815"].Y[w], 5);
            }

            // one row per sample mean, centred
            analysis.ComputeXMatrix(wavelengths, null, FactorAnalysis.AveragingType.Sample);
            Assert.Equal(4, analysis.XMatrix.RowCount);
            analysis.ComputeXMatrix(wavelengths, null, FactorAnalysis.AveragingType.None);
            Assert.Equal(12, analysis.XMatrix.RowCount);
            Assert.Equal(wavelengths.Count, analysis.XMatrix.ColumnCount);
            Assert.False(analysis.XIsCentered);
            analysis.CenterXMatrix();
            Assert.True(analysis.XIsCentered);
            for (int w = 0; w < wavelengths.Count; w++)
            {
                Assert.Equal(0.0, analysis.XMatrix.Column(w).Sum(), 6);
            }

            // NIPALS: unit loadings spanning the two varying cosine components
            var loadings = analysis.NIPALS(2);
            Assert.Equal(2, loadings.RowCount);
            // The rows are the model's two varying cosine components; when they are orthonormal, a
            // unit loading whose projection onto them has norm 1 lies in their span.
            var basis = DenseMatrix.Create(2, wavelengths.Count, (r, c) => PcaTests.T(r, c));
            for (int i = 0; i < 2; i++)
            {
                var p = loadings.Row(i);
                Assert.Equal(1.0, p.L2Norm(), 6);
                Assert.Equal(1.0, (basis * p).L2Norm(), 4);
            }
            // The two loadings are orthogonal to each other.
            Assert.Equal(0.0, loadings.Row(0) * loadings.Row(1), 4);

            // Identity averaging needs the argument passed as null here and throws
            // ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => analysis.ComputeXMatrix(wavelengths, null, FactorAnalysis.AveragingType.Identity));
        }

        [Fact]
        public void FactorAnalysis_MahalanobisDistanceBetweenGroups()
        {
            // variables in rows, observations in columns
            var x = DenseMatrix.OfArray(new double[,] { { 1, 2, 3, 4, 2.5 }, { 2, 1, 4, 3, 2 } });
            var y = DenseMatrix.OfArray(new double[,] { { 6, 7 }, { 5, 6 } });

            // Example: the row means of x are (1 + 2 + 3 + 4 + 2.5)/5 = 2.5 and (2 + 1 + 4 + 3 +
            // 2)/5 = 2.4; y's means are 6.5 and 5.5, so delta is (4.0, 3.1).
            var mean = Vector<double>.Build.Dense(2, r => x.Row(r).Average());
            var centred = DenseMatrix.Create(2, 5, (r, c) => x[r, c] - mean[r]);
            var delta = Vector<double>.Build.Dense(2, r => y.Row(r).Average()) - mean;
            // Scaling by 5, the number of observations in x, turns C·Cᵀ into the population
            // covariance of x, so this is √(δᵀ S⁻¹ δ).
            double expected = Math.Sqrt(5 * (delta * (centred * centred.Transpose()).Inverse() * delta));

            Assert.Equal(expected, FactorAnalysis.MahalanobisDistance(x, y), 9);
            // x has two variables and the second matrix three, so the distance is refused.
            Assert.Throws<ArgumentException>(() => FactorAnalysis.MahalanobisDistance(x, DenseMatrix.Create(3, 2, 1.0)));
            // The second row is twice the first, so the covariance is singular and the rank check
            // throws.
            Assert.Throws<FactorAnalysis.LowRankException>(() =>
                FactorAnalysis.MahalanobisDistance(DenseMatrix.OfArray(new double[,] { { 1, 2, 3 }, { 2, 4, 6 } }), y));
        }

        [Fact]
        public void Wavelengths_RangeSyntax()
        {
            var culture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
            // A range expands in integer steps of 1 with both ends included, and ToString joins
            // consecutive values back into the same ranges.
            var wavelengths = FactorAnalysis.WavelengthsFromString("1100-1103,1200-1201", "-", culture);
            Assert.Equal(new double[] { 1100, 1101, 1102, 1103, 1200, 1201 }, wavelengths);
            Assert.Equal("1100-1103,1200-1201", FactorAnalysis.WavelengthsToString(wavelengths, "-", culture));
            // A descending range and a single value without a range are both rejected.
            Assert.Throws<FormatException>(() => FactorAnalysis.WavelengthsFromString("1200-1100", "-", culture));
            Assert.Throws<FormatException>(() => FactorAnalysis.WavelengthsFromString("1100", "-", culture));
        }

        [Fact]
        public void Pls1_RegressesPropertyOnSpectra()
        {
            FactorAnalysis analysis = Analysis(out List<string> sample_ids);
            // No averaging, so the 12 rows line up with the 12 property values below.
            analysis.ComputeXMatrix(PcaTests.Input, null, FactorAnalysis.AveragingType.None);

            // property linear in the first two scores: y = 2 + 3 s0 - s1
            var y = DenseVector.OfEnumerable(Enumerable.Range(0, 12).Select(i => { var sc = ScoresOf(i / 3, i % 3); return 2 + 3 * sc[0] - sc[1]; }));
            // Three PLS components are requested, and one regression vector is returned per
            // component count.
            var result = analysis.PLS1NoYDeflateRegression(y, 3);
            Assert.Equal(result.PlsCount, result.BVectors.Count);
            for (int i = 0; i < 12; i++)
            {
                // The last vector and intercept, built from all components, predict the property
                // as row · b + b0.
                double predicted = analysis.XMatrix.Row(i) * result.BVectors[^1] + result.B0s[^1];
                Assert.True(Math.Abs(y[i] - predicted) < 1e-3, $"{i}: {y[i]} vs {predicted} ({string.Join(", ", result.B0s)})");
            }
        }
    }
}
