/*
 * Removes a probe error baseline from a spectrum. An embedded CSV error characteristic is loaded
 * on the first call and cached in a static field. Levenberg-Marquardt fits three coefficients to
 * the spectrum, FitFunc turns them into a correction curve on the spectrum's X values, and
 * CorrectDataSet subtracts that curve and applies SNV.
 */
using System.Reflection;
using Obrinex.Spectroscopy;
using Obrinex.Spectroscopy.IO;
using Obrinex.Spectroscopy.Math;

namespace Obrinex.SGS.Benchtop.FinderSetup
{
    public static class ProbeErrorCharacteristic
    {
        static DataSet error_characteristic;

        /// <summary>
        /// Builds p1 * characteristic(x) + p2 * x + p3 on the grid X. For example, with p1 = 2, p2
        /// = 0.1, p3 = 1, an interpolated value of 0.5 at x = 10 gives 2*0.5 + 0.1*10 + 1 = 3.
        /// </summary>
        public static DataSet FitFunc(DataSet error_characteristic, List<double> X, double p1, double p2, double p3)
        {
            var interp = error_characteristic.Interpolate(X);

            var tmp = new List<double>();
            for (var i = 0; i < interp.Count; i++)
            {
                tmp.Add(interp.X[i] * p2 + p3);
            }
            var add = new DataSet(interp.X, tmp);
            return interp * p1 + add;
        }

        public static DataSet GetCorrection(DataSet ds)
        {
            if (error_characteristic == null)
            {
                error_characteristic = CSV.ReadDataSet(Assembly.GetExecutingAssembly().GetManifestResourceStream("SGS.Benchtop.Characteristics.filtered_probe_error_characteristic.csv"));
            }
            var p = LevenbergMarquardt.Fit(new LevenbergMarquardt.ProbeErrorCharacteristicFit(ds, error_characteristic, 1)).Coefficients;

            return FitFunc(error_characteristic, ds.X, p[0], p[1], p[2]);
        }

        public static DataSet CorrectDataSet(DataSet ds)
        {
            // Subtracts the fitted curve point by point and then applies SNV to the residual.
            return (ds - GetCorrection(ds)).SNV();
        }
    }
}
