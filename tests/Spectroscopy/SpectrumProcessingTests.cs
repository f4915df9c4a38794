/*
 * Checks spectrum and DataSet processing against answers known in closed form. Data come from
 * lines, parabolas, Gaussians and sines through Gauss and Make, or from SpectrumFileTests.Sample.
 * They pass through absorbance and its corrections, Savitzky-Golay filters, normalisations, the
 * FFT and the wavelength-correction fits, and each result is compared with the value its formula
 * predicts. Scalars are compared with xUnit's precision argument, and arrays with the Tolerance
 * comparer. Each test builds its own data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrinex.Spectroscopy;
using Obrinex.Spectroscopy.Math;
using Xunit;
using static Obrinex.Spectroscopy.Math.LevenbergMarquardt;

namespace Obrinex.Tests.Spectroscopy
{
    /// <summary>
    /// Processing rules on spectra with known answers: absorbance and its corrections, DataSet
    /// filters and statistics, wavelength correction with the Levenberg-Marquardt fits.
    /// </summary>
    public class SpectrumProcessingTests
    {
        /// <summary>
        /// Unnormalised Gaussian. Its full width at half maximum is 2·√(2 ln 2)·σ ≈ 2.3548·σ, the
        /// value the FWHM test expects.
        /// </summary>
        private static double Gauss(double x, double center, double sigma, double height = 1.0)
        {
            return height * System.Math.Exp(-System.Math.Pow(x - center, 2) / (2 * sigma * sigma));
        }

        /// <summary>
        /// The x sequence is listed once, so X and Y share order and count.
        /// </summary>
        private static DataSet Make(IEnumerable<double> x, Func<double, double> f)
        {
            var xs = x.ToList();
            return new DataSet(xs, xs.Select(f).ToList());
        }


        [Fact]
        public void Spectrum_AbsorbanceAndReflectanceFromIntensityWhiteAndDark()
        {
            Spectrum sample = SpectrumFileTests.Sample(white: 41000, dark: 1000);

            // Dark 1000 is subtracted from both sample and white, so absorbance returns the A that
            // Sample built in, and reflectance is 10^−A.
            for (int i = 0; i < sample.Count; i++)
            {
                double x = sample.Absorbance.X[i];
                double expected = 0.2 + 0.5 * System.Math.Exp(-System.Math.Pow((x - 1200) / 20, 2));
                Assert.Equal(expected, sample.Absorbance.Y[i], 9);
                Assert.Equal(System.Math.Pow(10, -expected), sample.Reflectance.Y[i], 9);
            }

            // dark intensity from a dark spectrum: mean and sigma inside the wavelength limits
            var dark = new Spectrum(Make(SpectrumFileTests.Wavelengths(), x => x < 1100 ? 900 : 1100), new WavelengthLimits(1100, 1400));
            var di = new DarkIntensity(dark);
            Assert.Equal(1100, di.Intensity, 9);
            Assert.Equal(0, di.Sigma, 9);

            // without dark intensity there is no absorbance
            Assert.False(new Spectrum(sample.RawIntensity, null) { Reference = sample.Reference }.HasAbsorbance);
        }


        [Fact]
        public void Spectrum_CorrectionsOfTheRawIntensity()
        {
            var x = SpectrumFileTests.Wavelengths();
            // Raw intensity 10000 + w on 1000 to 1400, with limits 1010 to 1390 trimming one point
            // at each end.
            var spectrum = new Spectrum(Make(x, w => 10000 + w), new WavelengthLimits(1010, 1390))
            {
                DarkIntensity = new DarkIntensity(500, 5),
                LinearDistortion = new LinearDistortion(20, 2),
                AdcCorrection = new DataSet(new double[] { 0, 100000 }, new double[] { 0, 1000 }),   // 1 % ADC offset
            };

            // Per point, the expected value reduces to (raw − 500)·0.99·2, since the offset 20
            // cancels. At w = 1010: 10510·1.98 = 20809.8.
            DataSet intensity = spectrum.Intensity;
            Assert.Equal(1010, intensity.X.First());
            Assert.Equal(1390, intensity.X.Last());
            for (int i = 0; i < intensity.Count; i++)
            {
                double raw = 10000 + intensity.X[i];
                double expected = (raw * 0.99 * 2 + 20) - (500 * 0.99 * 2 + 20);
                Assert.Equal(expected, intensity.Y[i], 6);
            }

            // applying the corrections to the raw data keeps the intensity and drops the corrections
            spectrum.ApplyCorrectionsToRawData(CorrectionMask.All);
            Assert.False(spectrum.HasWavelengthLimits);
            Assert.False(spectrum.HasAdcCorrection);
            Assert.Equal(1.0, spectrum.LinearDistortion.Factor);
            Assert.Equal(intensity.Y.ToArray(), spectrum.Intensity.Y.ToArray(), new Tolerance(1e-6));

            // the dark correction needs the linear distortion correction
            var other = new Spectrum(Make(x, w => w), null) { DarkIntensity = new DarkIntensity(1, 1), LinearDistortion = new LinearDistortion(1, 2) };
            // Asking for the dark correction alone, while a linear distortion is set, is refused
            // with ArgumentException.
            Assert.Throws<ArgumentException>(() => other.ApplyCorrectionsToRawData(CorrectionMask.DarkIntensity));
        }


        [Fact]
        public void Spectrum_MatchIntensitiesFindsTheLinearDistortion()
        {
            var x = SpectrumFileTests.Wavelengths();
            // The reference has a band at 1300 on 20000; measured is (reference − 30)/1.05.
            var reference = new Spectrum(Make(x, w => 20000 + 5000 * Gauss(w, 1300, 40)), null);
            var measured = new Spectrum(Make(x, w => (20000 + 5000 * Gauss(w, 1300, 40) - 30) / 1.05), null);

            // A flat range could not tell factor from offset; 1100 to 1350 includes the band,
            // which gives the fit the variation it needs.
            LinearDistortion distortion = Spectrum.MatchIntensities(reference, measured, 1100, 1350);

            // set on the reference, the distortion maps it onto the new spectrum
            Assert.Equal(1 / 1.05, distortion.Factor, 6);
            // Factor ≈ 0.95238 and offset ≈ −28.571 turn each reference value y into y/1.05 −
            // 30/1.05, the measured value.
            Assert.Equal(-30 / 1.05, distortion.Offset, 3);
            reference.LinearDistortion = distortion;
            Assert.Equal(measured.RawIntensity.Y.ToArray(), reference.Intensity.Y.ToArray(), new Tolerance(1e-6));
        }


        [Fact]
        public void DataSet_SavitzkyGolayAndRegressionOnAKnownLine()
        {
            DataSet line = Make(SpectrumFileTests.Wavelengths(1000, 1, 60), x => 3 * x + 2);

            // Savitzky-Golay with arguments 2 and 7 reproduces a line at every point, edges
            // included, and its first derivative is the slope 3.
            Assert.Equal(line.Y.ToArray(), line.Filter(2, 7).Y.ToArray(), new Tolerance(1e-6));
            Assert.All(line.Derivative(2, 7, 1).Y, d => Assert.Equal(3, d, 6));

            DataSet parabola = Make(SpectrumFileTests.Wavelengths(0, 0.5, 60), x => 0.25 * x * x - x);
            // The second derivative of 0.25x² − x is 0.5. The grid step here is 0.5, so the result
            // holds only if the derivative is scaled by the spacing.
            Assert.All(parabola.Derivative(3, 9, 2).Y, d => Assert.Equal(0.5, d, 6));

            DataSet.LinearRegressionResult regression = line.LinearRegression();
            Assert.Equal(3, regression.Slope, 9);
            Assert.Equal(2, regression.Offset, 6);
            // The correlation of X and Y is +1 for a rising line and −1 for y = −x.
            Assert.Equal(1, line.Corr(), 9);
            Assert.Equal(-1, Make(line.X, x => -x).Corr(), 9);

            // A window of 61 exceeds the 60 points; X and Y of different lengths are refused as
            // well.
            Assert.Throws<ArgumentException>(() => line.Filter(2, 61));
            Assert.Throws<ArgumentException>(() => new DataSet(new double[] { 1, 2 }, new double[] { 1 }));
        }


        [Fact]
        public void DataSet_FwhmAndExtremaOfKnownPeaks()
        {
            // σ = 10 at 1150 on a 0.1 baseline. The expected 23.55 holds only when half maximum is
            // taken above the baseline; at half of the raw 1.1 peak the width would be about 25.3.
            DataSet peak = Make(SpectrumFileTests.Wavelengths(1000, 1, 301), x => 0.1 + Gauss(x, 1150, 10));

            DataSet.FwhmResult fwhm = peak.FWHM();
            Assert.Equal(1150, fwhm.XPeak, 0);
            Assert.Equal(2 * System.Math.Sqrt(2 * System.Math.Log(2)) * 10, fwhm.FWHM, 1);

            // Peaks at 1080 and 1220, the second 0.6 high, with a valley between them.
            DataSet two = Make(SpectrumFileTests.Wavelengths(1000, 1, 301), x => Gauss(x, 1080, 8) + 0.6 * Gauss(x, 1220, 8));
            DataSet.Extrema extrema = two.FindExtremaSG(2, 7, 0.01, -10);
            // Each maximum must lie within 1 nm of its centre, and one minimum must lie between
            // the two.
            Assert.Contains(extrema.Maxima.X, x => System.Math.Abs(x - 1080) <= 1);
            Assert.Contains(extrema.Maxima.X, x => System.Math.Abs(x - 1220) <= 1);
            Assert.Contains(extrema.Minima.X, x => x > 1080 && x < 1220);
        }


        [Fact]
        public void DataSet_NormalisationsAndFilters()
        {
            var x = SpectrumFileTests.Wavelengths(1000, 1, 200);
            DataSet mean = Make(x, w => 1 + Gauss(w, 1100, 15));

            // SNV centres and scales each set to mean 0 and sigma 1.
            DataSet snv = mean.SNV();
            Assert.Equal(0, snv.YMean(), 9);
            Assert.Equal(1, snv.YSigma(), 9);

            // MSC undoes a multiplicative and additive scatter against the mean spectrum
            DataSet scattered = mean * 1.7 + 0.3;
            // Regressing the scattered spectrum on the mean gives slope 1.7 and offset 0.3. MSC
            // returns (y − 0.3)/1.7, the mean spectrum again.
            DataSet msc = scattered.MSC(new DataSet.MscParameter(x, mean.Y));
            Assert.Equal(mean.Y.ToArray(), msc.Y.ToArray(), new Tolerance(1e-6));

            // auto scale: centred by the mean and scaled by the sigma of the set, per wavelength
            var sets = new[] { new DataSet(x, 1.0), new DataSet(x, 2.0), new DataSet(x, 3.0) };
            // Per wavelength the constants 1, 2 and 3 have mean 2 and sigma √(2/3) ≈ 0.816,
            // dividing by n, not n − 1.
            DataSet scaled = mean.AutoScale(new DataSet.AutoScaleParameter(sets, x));
            for (int i = 0; i < x.Count; i += 20)
                Assert.Equal((mean.Y[i] - 2) / System.Math.Sqrt(2.0 / 3), scaled.Y[i], 6);

            // FIR low-pass filters keep a constant and smooth out a spike
            DataSet constant = new DataSet(x, 5.0);
            // A constant 5 stays 5 at every point, edges included, only if each tap set sums to 1.
            foreach (double[] coefficients in new[] { DataSet.Get6nmFirLowpassCoefficients(), DataSet.Get11nmFirLowpassCoefficients(), DataSet.Get15nmFirLowpassCoefficients() })
                Assert.All(constant.FirLowpassFilter(coefficients).Y, y => Assert.Equal(5.0, y, 6));
            // The unit spike at 1100 is spread over the taps, so its peak drops below 0.5.
            DataSet spike = Make(x, w => w == 1100 ? 1 : 0);
            Assert.True(spike.FirLowpassFilter(DataSet.Get15nmFirLowpassCoefficients()).YMax() < 0.5);

            // interpolation of a line
            Assert.Equal(new[] { 2.25, 3.5 }, Make(x, w => w / 2 - 498).Interpolate(new[] { 1000.5, 1003.0 }).Y);

            // the moving average keeps a constant, borders included
            Assert.All(new DataSet(SpectrumFileTests.Wavelengths(1000, 1, 5), 3.0).Filter(3).Y, y => Assert.Equal(3.0, y));
        }


        [Fact]
        public void DataSet_StatisticsSkipNaNAndFollowAddedPoints()
        {
            // NaN is skipped. Mean of 1 and 3 is 2, and sigma is 1 because the sum of squares is
            // divided by the count 2, not 1.
            Assert.Equal(2.0, DataSet.Mean(new[] { 1.0, double.NaN, 3.0 }));
            Assert.Equal(1.0, DataSet.Sigma(new[] { 1.0, double.NaN, 3.0 }));

            var ds = new DataSet(new List<double> { 1, 2 }, new List<double> { 1, 5 });
            Assert.Equal(5.0, ds.YMax());
            // The YMax already read as 5 must not stick: after Add both maxima follow the point
            // (3, 9).
            ds.Add(3, 9);
            Assert.Equal(3.0, ds.XMax());
            Assert.Equal(9.0, ds.YMax());
        }


        [Fact]
        public void DataSet_FftFindsTheFrequencyOfASine()
        {
            // 64 periods over the range; FFT zero-pads to twice the range on 1024 points: peak at bin 128
            var x = SpectrumFileTests.Wavelengths(0, 1, 1024);
            // 64 full periods across x = 0 to 1023.
            DataSet sine = Make(x, w => System.Math.Sin(2 * System.Math.PI * 64 * w / 1023));

            DataSet fft = sine.FFT();
            // Bin 0 is skipped, then the largest value in the first half is taken. Tuples compare
            // by y first, so Max yields the strongest bin and its index.
            int peak = fft.Y.Take(512).Select((y, i) => (y, i)).Skip(1).Max().i;

            Assert.Equal(128, peak);
        }


        [Fact]
        public void WavelengthCorrection_QuadraticFitOfDeviations()
        {
            double[] wavelengths = { 1100, 1200, 1300, 1400, 1500, 1600, 1700 };
            // An exact quadratic in (w − 1400): 1.69 at 1100, 1 at 1400, 0.49 at 1700.
            double[] deviations = wavelengths.Select(w => 1.0 - 0.002 * (w - 1400) + 1e-6 * System.Math.Pow(w - 1400, 2)).ToArray();

            var correction = new WavelengthCorrection(wavelengths, deviations);

            for (int i = 0; i < wavelengths.Length; i++)
                Assert.Equal(deviations[i], correction.FitFunction(wavelengths[i], wavelengths[i] + 1, 1).Y[0], 6);

            // deviations above the limit are refused; all-zero deviations give an empty correction
            Assert.Throws<Exception>(() => new WavelengthCorrection(wavelengths, wavelengths.Select(w => 20.0).ToArray()));
            Assert.True(new WavelengthCorrection(wavelengths, new double[wavelengths.Length]).IsEmpty);

            // the fit stops after the maximum iteration number
            var data = new DataSet(wavelengths, deviations);
            // A single iteration cannot converge, and the fit throws rather than returning a
            // partial result.
            Assert.Throws<MaxIterationNumberException>(() => LevenbergMarquardt.Fit(new QuadraticFit(data, 1.0), new OptimParams { MaxIterations = 1 }));
        }


        [Fact]
        public void WavelengthCorrection_FindsAKnownShift()
        {
            // 350 points, 2 nm apart, from 1100 to 1798.
            var x = SpectrumFileTests.Wavelengths(1100, 2, 350);
            Func<double, double> absorbance = w => 0.2 + Gauss(w, 1262, 6) + 0.8 * Gauss(w, 1535, 7) + 0.6 * Gauss(w, 1681, 6);

            DataSet reference = Make(x, absorbance);
            // absorbance(w − 2) moves every band 2 nm higher.
            DataSet shifted = Make(x, w => absorbance(w - 2.0));

            // with the spectrum processor's tolerances, going on with the last iteration step
            var optim_params = new OptimParams(50, 1e-8, 1e-8, 1e-8) { WarnOnIterationExceeded = true };
            var correction = new WavelengthCorrection(reference, shifted, true, optim_params);

            // Every correction, to one decimal, equals the 2 nm shift.
            Assert.All(correction.Corrections, c => Assert.Equal(2.0, c, 1));

            // the corrected spectrum has its peaks back in place
            DataSet corrected = correction.CorrectedSpectrum(shifted).Interpolate(SpectrumFileTests.Wavelengths(1150, 1, 600));
            double peak = corrected.X[corrected.Y.IndexOf(corrected.GetRange(1500.0, 1570.0).YMax())];
            Assert.Equal(1535, peak, 0);
        }


        [Fact]
        public void WavelengthDeviation_OfANistLikeSpectrum()
        {
            // polystyrene-like absorbance with its bands 1 nm above the NIST references
            double[] nist = { 1132.9, 1261.8, 1320.2, 1534.6, 1681.4, 1757.6, 1847.3 };
            var x = SpectrumFileTests.Wavelengths(1000, 1, 1000);
            // Bands at n + 1 with σ = 4 on a 0.3 baseline.
            DataSet abs = Make(x, w => 0.3 + nist.Sum(n => 0.5 * Gauss(w, n + 1.0, 4)));
            // Intensity 1/10^A against a white of 1 and an almost-zero dark value, so the
            // absorbance computed from them is A itself.
            var spectrum = new Spectrum(new DataSet(x, 1.0) / DataSet.Pow(10, abs), null)
            {
                DarkIntensity = new DarkIntensity(double.Epsilon, 1e-9),
                Reference = new Spectrum(new DataSet(x, 1.0), null),
            };

            DataSet deviation = WavelengthDeviation.CalculateNistDeviation(spectrum);

            // The deviation is reported at the seven reference positions, each about +1.
            Assert.Equal(nist, deviation.X);
            Assert.All(deviation.Y, d => Assert.Equal(1.0, d, 0));
            // Without reference or dark intensity there is no absorbance, and the result is null.
            Assert.Null(WavelengthDeviation.CalculateNistDeviation(new Spectrum(new DataSet(x, 1.0), null)));
        }


        /// <summary>
        /// Equality within epsilon, for comparing double arrays element by element with
        /// Assert.Equal.
        /// </summary>
        private class Tolerance : IEqualityComparer<double>
        {
            private readonly double epsilon;
            public Tolerance(double epsilon) { this.epsilon = epsilon; }
            public bool Equals(double a, double b) => System.Math.Abs(a - b) <= epsilon;
            /// <summary>
            /// A constant hash keeps values within tolerance from hashing apart. The comparer is
            /// not transitive, so it suits only pairwise comparison.
            /// </summary>
            public int GetHashCode(double value) => 0;
        }
    }

}
