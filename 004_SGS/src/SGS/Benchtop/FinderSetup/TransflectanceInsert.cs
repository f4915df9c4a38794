/*
 * Checks whether a transflectance reference measurement is plausible against an external white
 * reference. Check subtracts the given dark intensity from both raw spectra and takes their ratio
 * as reflectance. It then runs three tests in order: mean level, flatness against a straight line,
 * and scatter around a fourth-order fit. The first failing test stores a localized reason in the
 * static ExceptionMessage and makes Check return false; each call clears ExceptionMessage first.
 */
using Obrinex.SGS.Common;
using Obrinex.Spectroscopy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MathNet.Numerics;

namespace Obrinex.SGS.Benchtop.FinderSetup
{
    public static class TransflectanceInsert
    {
        #region visible members

        public static string ExceptionMessage { get; private set; }

        #endregion

        #region public members

        public const double REFLECTANCE_MIN = 0.4;
        public const double REFLECTANCE_MAX = 1.0;

        public const double RMS_1_MAX = 0.005;
        public const double RMS_4_MAX = 0.00653;
        public const double SLOPE_MAX = 3.33E-5;

        public static bool Check(Spectrum transflectance_reference_spectrum, Spectrum ext_white_spectrum, DarkIntensity dark_intensity)
        {
            ExceptionMessage = string.Empty;
            ext_white_spectrum = ext_white_spectrum.Clone();
            transflectance_reference_spectrum = transflectance_reference_spectrum.Clone();

            ext_white_spectrum.DarkIntensity = dark_intensity;
            transflectance_reference_spectrum.DarkIntensity = dark_intensity;

            var transflectance_intensity = new DataSet(transflectance_reference_spectrum.RawIntensity);
            for (int i = 0; i < transflectance_intensity.Count; i++)
            {
                // The same scalar dark value is subtracted from every point.
                transflectance_intensity.Y[i] -= transflectance_reference_spectrum.DarkIntensity.Intensity;
            }

            var white_intensity = new DataSet(ext_white_spectrum.RawIntensity);
            for (int i = 0; i < white_intensity.Count; i++)
            {
                white_intensity.Y[i] -= ext_white_spectrum.DarkIntensity.Intensity;
            }

            // Reflectance is dark-corrected transflectance over dark-corrected white.
            var transflectance_reflectance = transflectance_intensity / white_intensity;

            if (!CheckReflectance(transflectance_reflectance))
                return false;

            if (!CheckSqrtAndSlope(transflectance_reflectance))
                return false;

            if (!CheckRMS_4(transflectance_reflectance))
                return false;

            return true;
        }

        #endregion

        #region private members

        private static bool CheckReflectance(DataSet transflectance_reflectance)
        {
            // The mean over 1050 to 1850 must lie strictly between 0.4 and 1.0. A mean of exactly
            // 0.4 fails as a possible black mix-up, and 1.0 or more fails as a white mix-up.
            var transflectanceRefRange = GetReflectanceRange(transflectance_reflectance, 1050, 1850);
            double refCheckValue1 = transflectanceRefRange.YMean();
            Console.WriteLine("Check transflectance criterion 1 -> mean reflectance: {0}", refCheckValue1);
            if (refCheckValue1 <= REFLECTANCE_MIN)
            {
                ExceptionMessage = Obrinex.Unix.Catalog.GetString("The Black Reference and Transflectance Reference may have been mixed up.");
                return false;
            }

            if (refCheckValue1 >= REFLECTANCE_MAX)
            {
                ExceptionMessage = Obrinex.Unix.Catalog.GetString("The White Reference and Transflectance Reference may have been mixed up.");
                return false;
            }

            return true;
        }

        private static bool CheckSqrtAndSlope(DataSet transflection_reflection)
        {
            DataSet filteredData;

            // Joins 1100 to 1150 with 1251 to 1800, leaving out the points in between.
            var filterCrit2_1 = GetReflectanceRange(transflection_reflection, 1100, 1150);
            var filterCrit2_2 = GetReflectanceRange(transflection_reflection, 1251, 1800);
            filterCrit2_1.AddRange(filterCrit2_2);
            filteredData = filterCrit2_1;

            var linearReg = filteredData.LinearRegression();
            var linearRegCurve = filteredData.LinearRegressionCurve(linearReg);
            var slope = Math.Abs(linearReg.Slope);
            var rms = GetRMS(filteredData, linearRegCurve);

            Console.WriteLine("Check transflectance criterion 2a -> rms: {0}", rms);
            Console.WriteLine("Check transflectance criterion 2b -> slope: {0}", slope);

            // Fails only when the data are both close to the line (rms below 0.005) and nearly
            // flat (|slope| at most 3.33E-5). For example, rms 0.004 with slope 2E-5 fails, while
            // the same rms with slope 5E-5 passes.
            if (rms < RMS_1_MAX && slope <= SLOPE_MAX)
            {
                ExceptionMessage = Obrinex.Unix.Catalog.GetString("The White Reference may have been incorrectly applied during measurement.");
                return false;
            }

            return true;
        }

        private static bool CheckRMS_4(DataSet transflection_reflection)
        {
            DataSet filteredData;

            var filterCrit2_1 = GetReflectanceRange(transflection_reflection, 1100, 1150);
            var filterCrit2_2 = GetReflectanceRange(transflection_reflection, 1251, 1800);
            filterCrit2_1.AddRange(filterCrit2_2);
            filteredData = filterCrit2_1;

            var dataRange = filteredData;

            // Uses the same two windows as criterion 2. Fit.Polynomial returns coefficients from
            // the constant term upward, so the loop below evaluates coefficient[i] * x^i summed
            // over i at each X.
            var fourthOrder = MathNet.Numerics.Fit.Polynomial(dataRange.X.ToArray(), dataRange.Y.ToArray(), 4, MathNet.Numerics.LinearRegression.DirectRegressionMethod.QR);
            var fourthOrderFunc = new DataSet(dataRange.X, 0.0);
            for (int i = 0; i < fourthOrder.Length; i++)
            {
                for (int j = 0; j < fourthOrderFunc.Count; j++)
                {
                    fourthOrderFunc.Y[j] += Math.Pow(fourthOrderFunc.X[j], i) * fourthOrder[i];
                }
            }

            var rms = GetRMS(dataRange, fourthOrderFunc);
            Console.WriteLine("Check transflectance criterion 3 -> rms: {0}", rms);
            // Fails when the scatter around the quartic reaches 0.00653 or more.
            if (rms >= RMS_4_MAX)
            {
                ExceptionMessage = Obrinex.Unix.Catalog.GetString("A Sample may have been incorrectly applied during measurement.");
                return false;
            }

            return true;
        }

        public static DataSet GetReflectanceRange(DataSet tranflection, double start_nm, double end_nm)
        {
            // Both scans assume ascending X. startIdx is the index of the first X above start_nm -
            // 1E-5, endIdx that of the first X above end_nm - 1E-5, and the range includes the
            // point at endIdx. With X = 1000, 1050, 1100, 1150, 1200 and 1050..1150, the indices
            // are 1 and 3, giving 3 items from index 1. An end of 1160 gives endIdx 4 and also
            // takes 1200.
            int startIdx = 0;
            int endIdx = 0;
            double e = 1E-5;

            //get start index
            foreach (var px in tranflection.X)
            {
                if (px > start_nm - e)
                    break;
                startIdx++;
            }

            //get end index
            foreach (var px in tranflection.X)
            {
                if (px > end_nm - e)
                    break;
                endIdx++;
            }

            var numItems = endIdx - startIdx + 1;
            return tranflection.GetRange(startIdx, numItems);
        }

        public static double GetRMS(DataSet data1, DataSet data2)
        {
            // Root mean square of the Y values of data1 - data2; an empty difference set gives
            // 0/0, so the result is NaN.
            var diffSet = data1 - data2;
            double value = 0.0;
            foreach (var item in diffSet.Y)
            {
                value += item * item;
            }

            var result = Math.Sqrt(value / diffSet.Count);
            return result;
        }
        #endregion
    }
}
