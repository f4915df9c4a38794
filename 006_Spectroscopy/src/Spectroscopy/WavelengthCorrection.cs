/*
 * Models a wavelength axis correction as a quadratic c0 + c1·x + c2·x² together with the
 * deviations it stands for at reference wavelengths. A correction can be built from given
 * deviations, from explicit coefficients, by fitting one curve's shape onto a reference, or by
 * finding absorbance maxima near reference peaks and measuring their offsets. Constructors that
 * build from data check the deviations against DEVIATION_LIMIT unless told not to. They then reset
 * to zero coefficients when an environment flag disables correction. CorrectedSpectrum applies the
 * result by shifting X values.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

using Obrinex.Spectroscopy.Math;
using static Obrinex.Spectroscopy.Math.LevenbergMarquardt;

namespace Obrinex.Spectroscopy
{
    [Serializable]
    [DataContract (Name = "WavelengthCorrection",
                   Namespace = "http://www.obrinex.com/spectroscopy")]
    public class WavelengthCorrection : IExtensibleDataObject
    {
        /// <summary>
        /// Read once when the type initializes. The limit is 15.0 normally, or positive infinity
        /// when the environment variable holds exactly "1", in which case CheckDeviations cannot
        /// throw.
        /// </summary>
        public static readonly double DEVIATION_LIMIT =
            ("1".Equals (Environment.GetEnvironmentVariable ("HCL_NO_WAVELENGTH_DEVIATION_LIMIT")) ?
             double.PositiveInfinity : 15.0);

        /// <summary>
        /// Selects which table GetWavelengthReferences returns and how CreateFromExtremumDeviation
        /// sets bandwidth limiting.
        /// </summary>
        public enum ReferenceType
        {
            NIST10nm,
            NIST15nm,
            NIST15nmSubset,
            NIST10nmSubset
        };

        /// <summary>
        /// Holds seven entries. GetSgWindowSize10nmResolution reads indices 0 to 6, and Reset and
        /// the coefficient-based constructors place deviations at these wavelengths.
        /// </summary>
        private static readonly double[] WAVELENGTH_REFERENCES_NIST10NM =
        {
            1132.9,
            1261.8,
            1320.2,
            1534.6,
            1681.4,
            1757.6,
            1847.3
        };

        private static readonly double[] WAVELENGTH_REFERENCES_NIST15NM =
        {
            1262.7,
            1320.7,
            1535.5,
            1681.3,
            1758.0,
            1847.4
        };

        private static readonly double[] WAVELENGTH_REFERENCES_NIST15NM_SUBSET =
        {
            1262.7,
            1535.5,
            1681.3,
            1847.4
        };

        private static readonly double[] WAVELENGTH_REFERENCES_NIST10NM_SUBSET =
        {
            1261.8,
            1534.6,
            1681.4,
            1757.6
        };

        /// <summary>
        /// Each read copies the stored deviation data into a new array, so editing the result
        /// leaves this object unchanged.
        /// </summary>
        public double[] Wavelengths => deviations.X.ToArray ();
        public double[] Corrections => deviations.Y.ToArray ();

        /// <summary>
        /// True when every stored correction is exactly 0, as after Reset or an all-zero input.
        /// </summary>
        public bool IsEmpty {
            get {
                foreach (var dev in deviations.Y) {
                    if (! dev.Equals (0)) {
                        return false;
                    }
                }

                return true;
            }
        }

        internal string _CachedTimestamp;

        [DataMember (Order = 1)]
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// CorrectedSpectrum and FitFunction read these as c0, c1, c2 of the quadratic, and ==
        /// compares them element by element.
        /// </summary>
        [DataMember (Order = 2)]
        public double[] FitParameters { get; private set; }

        /// <summary>
        /// Holds the wavelength and deviation pairs for this correction, serialized under the name
        /// Deviations and exposed through Wavelengths and Corrections.
        /// </summary>
        [DataMember (Order = 3, Name = "Deviations")]
        private DataSet deviations;

        [NonSerialized, IgnoreDataMember]
        private ExtensionDataObject extension_data;

        /// <summary>
        /// Read per instance. When it is "1", the building constructors finish with Reset after the
        /// limit check, so an out-of-range input still throws.
        /// </summary>
        private readonly bool disabled = "1".Equals (Environment.GetEnvironmentVariable ("HCL_DISABLE_WAVELENGTH_CORRECTION"));

        public WavelengthCorrection ()
        {
            // Starts from the zero state: seven zero deviations at the NIST10nm wavelengths and
            // three zero coefficients.
            Reset ();
        }

        public WavelengthCorrection (double[] wavelengths, double[] deviations, bool ignore_deviation_limit, OptimParams lm_optim_params) : this ()
        {
            bool all_zero = true;

            foreach (var v in deviations) {
                if (! v.Equals (0.0)) {
                    all_zero = false;
                }
            }

            // An all-zero input skips the fit and keeps the zero state from this(), so the passed
            // wavelengths are not stored.
            if (! all_zero) {
                this.deviations = new DataSet (wavelengths, deviations);
                // Only the coefficients come from the Levenberg–Marquardt fit. The stored points
                // stay as given rather than being replaced by fitted values.
                FitParameters = LevenbergMarquardt.Fit (new QuadraticFit (this.deviations, 1.0), lm_optim_params).Coefficients;
            }

            // This checks the stored points, not the fitted curve. With the default limit,
            // deviations {0.2, 16.0} throw here unless ignore_deviation_limit is true.
            if (! ignore_deviation_limit) {
                CheckDeviations ();
            }

            if (disabled) {
                Reset ();
            }
        }

        public WavelengthCorrection (double[] wavelengths, double[] deviations, OptimParams lm_optim_params) : this (wavelengths, deviations, false, lm_optim_params)
        {
        }

        public WavelengthCorrection (double[] wavelengths, double[] deviations) : this (wavelengths, deviations, false, new OptimParams ())
        {
        }

        public WavelengthCorrection (List<double> wavelengths, List<double> deviations, OptimParams lm_optim_params) : this (wavelengths.ToArray (), deviations.ToArray (), lm_optim_params)
        {
        }

        public WavelengthCorrection (List<double> wavelengths, List<double> deviations) : this (wavelengths.ToArray (), deviations.ToArray (), new OptimParams ())
        {
        }

        /// <summary>
        /// Copies the deviations into a new DataSet and clones the coefficient array. It skips
        /// Reset, the limit check and the disable flag, and needs non-null FitParameters in the
        /// source.
        /// </summary>
        public WavelengthCorrection (WavelengthCorrection wlc)
        {
            this.deviations = new DataSet (wlc.deviations);
            Timestamp = wlc.Timestamp;
            FitParameters = (double[]) wlc.FitParameters.Clone ();
        }

        /// <summary>
        /// Keeps p itself, without copying, and derives deviations by evaluating it at the seven
        /// NIST10nm wavelengths. For example, p = {1, 0, 0} gives deviation 1 at each, and p needs
        /// at least three elements.
        /// </summary>
        public WavelengthCorrection (double[] p)
        {
            FitParameters = p;
            Timestamp = DateTime.Now;
            deviations = QuadraticDeviation (p, WAVELENGTH_REFERENCES_NIST10NM);
            CheckDeviations ();

            if (disabled) {
                Reset ();
            }
        }

        public WavelengthCorrection (Spectrum ref_spectrum, Spectrum spectrum, List<double> wavelengths, bool linear_y_fit) : this (ref_spectrum, spectrum, wavelengths, linear_y_fit, new OptimParams ())
        {
        }

        /// <summary>
        /// The working copy takes the reference's bandwidth setting and has no wavelength
        /// correction, so the match runs on the uncorrected axis.
        /// </summary>
        public WavelengthCorrection (Spectrum ref_spectrum, Spectrum spectrum, List<double> wavelengths, bool linear_y_fit, OptimParams optim_params)
        {
            var fit_spectrum = new Spectrum (spectrum) {
                LimitBandwidth = ref_spectrum.LimitBandwidth,
                WavelengthCorrection = null
            };

            // With a wavelength list, the reference absorbance is first interpolated onto it, so
            // the helper fits only over those X values. Otherwise it uses the reference's own X
            // values.
            if (wavelengths != null) {
                __WavelengthCorrectionHelper (ref_spectrum.Absorbance.Interpolate (wavelengths), fit_spectrum.Absorbance, linear_y_fit, optim_params);
            } else {
                __WavelengthCorrectionHelper (ref_spectrum.Absorbance, fit_spectrum.Absorbance, linear_y_fit, optim_params);
            }

            CheckDeviations ();

            if (disabled) {
                Reset ();
            }
        }

        public WavelengthCorrection (DataSet ref_spectrum, DataSet fit_spectrum, bool linear_y_fit, OptimParams optim_params)
        {
            __WavelengthCorrectionHelper (ref_spectrum, fit_spectrum, linear_y_fit, optim_params);

            CheckDeviations ();

            if (disabled) {
                Reset ();
            }
        }

        /// <summary>
        /// Resamples the fit curve onto the reference's X grid and normalizes both curves with SNV.
        /// It then subtracts each curve's linear regression line and fits a match model. Only the
        /// first three coefficients become the wavelength quadratic, so the chosen model must
        /// return at least three.
        /// </summary>
        private void __WavelengthCorrectionHelper (DataSet ref_spectrum, DataSet fit_spectrum, bool linear_y_fit, OptimParams optim_params)
        {
            var ref_spec = ref_spectrum.SNV ();
            var fit_spec = fit_spectrum.Interpolate (ref_spec.X).SNV ();

            fit_spec -= fit_spec.LinearRegressionCurve (fit_spec.LinearRegression ());
            ref_spec -= ref_spec.LinearRegressionCurve (ref_spec.LinearRegression ());

            double[] coefs;

            if (linear_y_fit) {
                coefs = LevenbergMarquardt.Fit (new Match2DQuadraticLinearSlopeFit (fit_spec, ref_spec, 1.0), optim_params).Coefficients;
            } else {
                coefs = LevenbergMarquardt.Fit (new Match2DQuadraticQuadraticSlopeFit (fit_spec, ref_spec, 1.0), optim_params).Coefficients;
            }

            FitParameters = new double[3];
            Array.Copy (coefs, 0, FitParameters, 0, 3);
            Timestamp = DateTime.Now;
            // QuadradicFit reads only indices 0 to 2, so evaluating the full coefs gives the same
            // deviations as FitParameters would.
            deviations = QuadraticDeviation (coefs, WAVELENGTH_REFERENCES_NIST10NM);
        }

        /// <summary>
        /// Restores the zero state. The default constructor calls it, and so does every building
        /// constructor when correction is disabled.
        /// </summary>
        private void Reset ()
        {
            deviations = new DataSet (WAVELENGTH_REFERENCES_NIST10NM, new double[WAVELENGTH_REFERENCES_NIST10NM.Length]);
            Timestamp = DateTime.Now;
            FitParameters = new double[3];
        }

        /// <summary>
        /// Each call builds a new DataSet from the chosen table. A value outside the enum throws
        /// ArgumentException.
        /// </summary>
        public static DataSet GetWavelengthReferences (ReferenceType ref_type)
        {
            switch (ref_type) {
            case ReferenceType.NIST10nm:
                return new DataSet (WAVELENGTH_REFERENCES_NIST10NM, 0);

            case ReferenceType.NIST15nm:
                return new DataSet (WAVELENGTH_REFERENCES_NIST15NM, 0);

            case ReferenceType.NIST15nmSubset:
                return new DataSet (WAVELENGTH_REFERENCES_NIST15NM_SUBSET, 0);

            case ReferenceType.NIST10nmSubset:
                return new DataSet (WAVELENGTH_REFERENCES_NIST10NM_SUBSET, 0);

            default:
                throw new ArgumentException ("Unknown reference type.");
            }
        }

        /// <summary>
        /// Measures each reference wavelength's offset to the nearest absorbance maximum. The
        /// correction is then built through the limit-checked constructor, so offsets beyond
        /// DEVIATION_LIMIT throw.
        /// </summary>
        public static WavelengthCorrection CreateFromExtremumDeviation (Spectrum oxid_spectrum, ReferenceType ref_type, bool nist_10nm_optimized = false)
        {
            DataSet ref_spectrum;
            var oxidPolystyrene = oxid_spectrum.Clone ();
            oxidPolystyrene.WavelengthCorrection = null;   // raw signal

            ref_spectrum = GetWavelengthReferences (ref_type);

            // The 10 nm types turn bandwidth limiting off. The 15 nm types turn it on unless the
            // resolution is exactly 15.0, in which case the cloned setting stays.
            switch (ref_type) {
            case ReferenceType.NIST10nm:
            case ReferenceType.NIST10nmSubset:
                oxidPolystyrene.LimitBandwidth = false;
                break;

            case ReferenceType.NIST15nm:
            case ReferenceType.NIST15nmSubset:
                if (! oxidPolystyrene.SpectralResolution.Equals (15.0)) {
                    oxidPolystyrene.LimitBandwidth = true;
                }

                break;

            default:
                throw new NotSupportedException ("Unknown reference type.");
            }

            DataSet.Extrema peaks;

            // The optimized path filters and searches a window around each reference. Otherwise
            // one SG extremum search covers the whole absorbance.
            if (nist_10nm_optimized) {
                peaks = FindNISTExtrema10nmResolution (oxidPolystyrene, ref_spectrum);
            } else {
                peaks = oxidPolystyrene.Absorbance.FindExtremaSG (5, 15, 0, -2);
            }

            var xsAbs = new List<double> ();
            var ysAbs = new List<double> ();

            // Each reference takes its nearest maximum, so a single maximum can serve two
            // references that both lie closest to it.
            for (int i = 0; i < ref_spectrum.Count; i++) {
                double[] peakAbs = peaks.Maxima.FindNearest (ref_spectrum.X[i]);
                xsAbs.Add (peakAbs[0]);
                ysAbs.Add (peakAbs[1]);
            }

            List<double> rdxs = new List<double> ();
            List<double> rdys = new List<double> ();

            // Deviation is found peak minus reference: a maximum at 1263.0 for reference 1261.8
            // gives +1.2. xsAbs has one entry per reference, so the second bound never stops the
            // loop early.
            for (int k = 0; k < ref_spectrum.Count && k < xsAbs.Count; k++) {
                rdxs.Add (ref_spectrum.X[k]);
                rdys.Add (xsAbs[k] - ref_spectrum.X[k]);
            }

            return new WavelengthCorrection (rdxs, rdys, new OptimParams ());
        }

        /// <summary>
        /// Returns a new data set with X shifted by the quadratic and Y copied. For example,
        /// coefficients {0.5, 0, 0} turn x = 1200 into 1199.5.
        /// </summary>
        public DataSet CorrectedSpectrum (DataSet ds)
        {
            var ysTmp = new double[ds.Count];
            double[] wCorrs = FitParameters;

            for (int i = 0; i < ds.Count; i++) {
                double y = wCorrs[0] + wCorrs[1] * ds.X[i] + wCorrs[2] * System.Math.Pow (ds.X[i], 2);
                ysTmp[i] = ds.X[i] - y;
            }

            return new DataSet (ysTmp, ds.Y.ToArray ());
        }

        /// <summary>
        /// Samples the quadratic from start to end inclusive by repeated addition. The increment
        /// must be positive, or the loop never ends.
        /// </summary>
        public DataSet FitFunction (double start, double end, double increment)
        {
            List<double> x = new List<double> ();
            List<double> y = new List<double> ();
            double[] fits = FitParameters;

            for (double i = start; i <= end; i += increment) {
                x.Add (i);
                y.Add (QuadradicFit (fits, i));
            }

            DataSet d = new DataSet (x, y);
            return d;
        }

        private static double QuadradicFit (double[] p, double x)
        {
            return p[0] + p[1] * x + p[2] * System.Math.Pow (x, 2);
        }

        private static DataSet QuadraticDeviation (double[] p, double[] x)
        {
            double[] yTmp = new double[x.Length];

            for (int i = 0; i < x.Length; i++) {
                yTmp[i] = QuadradicFit (p, x[i]);
            }

            return new DataSet (x, yTmp);
        }

        public static WavelengthCorrection Calculate (DataSet reference_extrema, DataSet current)
        {
            return Calculate (reference_extrema, current, new OptimParams ());
        }

        /// <summary>
        /// Uses the same matching as the default path of CreateFromExtremumDeviation, but searches
        /// current as given, with no bandwidth or correction handling. Deviations are found maximum
        /// minus reference wavelength.
        /// </summary>
        public static WavelengthCorrection Calculate (DataSet reference_extrema, DataSet current, OptimParams optim_params)
        {
            int sgDegree = 5;
            int windowSizeRegions = 15;
            double slopeThreshRegions = 0.0;
            double covarianceThreshRegions = -2.0;

            var allExtremum = current.FindExtremaSG (sgDegree, windowSizeRegions, slopeThreshRegions, covarianceThreshRegions);

            var xs = new List<double> ();
            var ys = new List<double> ();

            for (int i = 0; i < reference_extrema.Count; i++) {
                double[] peak = allExtremum.Maxima.FindNearest (reference_extrema.X[i]);
                xs.Add (peak[0]);
                ys.Add (peak[1]);
            }

            DataSet refpeak = new DataSet (xs, ys);
            List<double> dxs = new List<double> ();
            List<double> dys = new List<double> ();

            for (int k = 0; k < reference_extrema.Count && k < refpeak.Count; k++) {
                dxs.Add (reference_extrema.X[k]);
                dys.Add (refpeak.X[k] - reference_extrema.X[k]);
            }

            return new WavelengthCorrection (dxs, dys, optim_params);
        }

        public override string ToString ()
        {
            return ToString (System.Globalization.CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Writes wavelength and correction pairs as one flat list joined by the culture's list
        /// separator. With a comma separator, the zero state gives "1132.9,0,1261.8,0" and so on.
        /// </summary>
        public string ToString (System.Globalization.CultureInfo culture)
        {
            var sb = new StringBuilder ();

            for (int i = 0; i < Wavelengths.Length; i++) {
                sb.Append (Wavelengths[i].ToString (culture));
                sb.Append (culture.TextInfo.ListSeparator);
                sb.Append (Corrections[i].ToString (culture));

                if (i < Wavelengths.Length - 1) {
                    sb.Append (culture.TextInfo.ListSeparator);
                }
            }

            return sb.ToString ();
        }

        /// <summary>
        /// XORs the coefficient hashes, so corrections equal under == hash alike. With no
        /// coefficients it falls back to the reference hash.
        /// </summary>
        public override int GetHashCode ()
        {
            if (FitParameters == null || FitParameters.Length == 0) {
                return base.GetHashCode ();
            } else {
                int hash = 0;

                foreach (var v in FitParameters) {
                    hash ^= v.GetHashCode ();
                }

                return hash;
            }
        }

        public override bool Equals (Object o)
        {
            if (o == null) {
                return false;
            }

            WavelengthCorrection wlc = o as WavelengthCorrection;

            if (wlc == null) {
                return false;
            }

            return this == wlc;
        }

        /// <summary>
        /// When either side is null, references are compared, so two nulls are equal and one null
        /// is not. Otherwise only the coefficient arrays are compared element by element;
        /// deviations and Timestamp are ignored.
        /// </summary>
        public static bool operator == (WavelengthCorrection lhs, WavelengthCorrection rhs)
        {
            if (Object.Equals (lhs, null) || Object.Equals (rhs, null)) {
                return ((object) lhs == (object) rhs);
            }

            if (lhs.FitParameters.Length != rhs.FitParameters.Length) {
                return false;
            }

            if (!lhs.FitParameters.SequenceEqual (rhs.FitParameters)) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Low-pass filters the absorbance once, then searches a ±50 window around each reference
        /// wavelength. The window size comes from GetSgWindowSize10nmResolution, and all minima and
        /// maxima found are pooled.
        /// </summary>
        private static DataSet.Extrema FindNISTExtrema10nmResolution (Spectrum spectrum, DataSet ref_extrema)
        {
            var minima = new DataSet ();
            var maxima = new DataSet ();
            var ds_filtered = spectrum.Absorbance.FirLowpassFilter (DataSet.Get6nmFirLowpassCoefficients ());

            foreach (double ref_wl in ref_extrema.X) {
                var ds_sub_range = ds_filtered.GetRange (ref_wl - 50, ref_wl + 50);
                int sg_window_size = GetSgWindowSize10nmResolution (ref_wl);
                var extrema = ds_sub_range.FindExtremaSG (5, sg_window_size, 0, -2);

                minima.AddRange (extrema.Minima);
                maxima.AddRange (extrema.Maxima);
            }

            return new DataSet.Extrema (minima, maxima);
        }

        /// <summary>
        /// Returns the size for the first NIST10nm entry within 5 of ref_wavelength, otherwise 15.
        /// For example, 1320.0 lies 0.2 from 1320.2 and gets 11, and 1262.7 lies 0.9 from 1261.8
        /// and gets 15.
        /// </summary>
        public static int GetSgWindowSize10nmResolution (double ref_wavelength)
        {
            var maxDelta = 5.0;

            if (System.Math.Abs (ref_wavelength - WAVELENGTH_REFERENCES_NIST10NM[0]) < maxDelta) {
                return 21;
            } else if (System.Math.Abs (ref_wavelength - WAVELENGTH_REFERENCES_NIST10NM[1]) < maxDelta) {
                return 15;
            } else if (System.Math.Abs (ref_wavelength - WAVELENGTH_REFERENCES_NIST10NM[2]) < maxDelta) {
                return 11;
            } else if (System.Math.Abs (ref_wavelength - WAVELENGTH_REFERENCES_NIST10NM[3]) < maxDelta) {
                return 13;
            } else if (System.Math.Abs (ref_wavelength - WAVELENGTH_REFERENCES_NIST10NM[4]) < maxDelta) {
                return 15;
            } else if (System.Math.Abs (ref_wavelength - WAVELENGTH_REFERENCES_NIST10NM[5]) < maxDelta) {
                return 13;
            } else if (System.Math.Abs (ref_wavelength - WAVELENGTH_REFERENCES_NIST10NM[6]) < maxDelta) {
                return 19;
            }

            return 15;
        }

        public static bool operator != (WavelengthCorrection lhs, WavelengthCorrection rhs)
        {
            return !(lhs == rhs);
        }

        /// <summary>
        /// Throws when any stored deviation's magnitude exceeds DEVIATION_LIMIT; a deviation of
        /// exactly 15.0 passes.
        /// </summary>
        private void CheckDeviations ()
        {
            if (deviations.Y.Any (d => System.Math.Abs (d) > DEVIATION_LIMIT)) {
                throw new Exception (Unix.Catalog.GetString ("Invalid wavelength correction (limit exceeded)."));
            }
        }

        public ExtensionDataObject ExtensionData {
            get {
                return extension_data;
            }

            set {
                extension_data = value;
            }
        }
    }
}
