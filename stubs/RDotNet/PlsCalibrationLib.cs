// Stand-in for the R package PlsCalibrationLib (R can't be had here): its calibration function, in C# with MathNet.
// PlsCalibration(temp_dir, template_file, out_dir, optimise_complexity, calc_pdf_pred_interval, thread_count,
//                custom_outlier_threshold, quiet, debug, seed)
// reads the preprocessed spectra (<id>.csv) and properties.csv that PlsModel.DataPreparation wrote to temp_dir,
// fits a PLS model (NIPALS, mean centred, one fit for all properties of the template) with MAX_PLS_COMPONENTS
// components, and writes the template header followed by the model blocks to out_dir/<template name>.plsn.
// Returns "0", or the error message (also written to out_dir/plscalibrationlib.rlog).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MathNet.Numerics.LinearAlgebra;

namespace RDotNet
{
    static class PlsCalibrationLib
    {
        public const string PackageName = "PlsCalibrationLib";
        const string HEADER_DELIMITER = "<<HEADER_DELIMITER>>";

        public static readonly Dictionary<string, Func<List<object>, string>> Functions = new()
        {
            { "PlsCalibration", PlsCalibration },
        };

        /// <summary>
        /// Only the first five arguments are read here, so thread_count, custom_outlier_threshold,
        /// quiet, debug and seed have no effect in this stub. A flag counts as true only as the
        /// string TRUE, in any letter case.
        /// </summary>
        static string PlsCalibration(List<object> args)
        {
            if (args.Count < 5)
                throw new EvaluationException("Error in PlsCalibration() : argument missing, with no default");

            var temp_dir = (string)args[0];
            var template_file = (string)args[1];
            var out_dir = (string)args[2];
            var optimise = string.Equals(args[3] as string, "TRUE", StringComparison.OrdinalIgnoreCase);
            var calc_pdf = string.Equals(args[4] as string, "TRUE", StringComparison.OrdinalIgnoreCase);

            try
            {
                Calibrate(temp_dir, template_file, out_dir, optimise, calc_pdf);
                return "0";
            }
            catch (Exception exception)
            {
                try
                {
                    Directory.CreateDirectory(out_dir);
                    File.AppendAllText(Path.Combine(out_dir, "plscalibrationlib.rlog"), $"{DateTime.Now:s} ERROR {exception}\n");
                }
                catch (Exception)
                {
                }
                return exception.Message;
            }
        }

        static void Calibrate(string temp_dir, string template_file, string out_dir, bool optimise, bool calc_pdf)
        {
            // template header
            var header = new List<string>();
            var keys = new Dictionary<string, string>();
            foreach (var line in File.ReadAllLines(template_file))
            {
                if (line.Trim() == HEADER_DELIMITER)
                    break;
                header.Add(line);
                var entry = line.Trim().TrimStart('#').Trim();
                int eq = entry.IndexOf('=');
                if (eq > 0)
                    keys[entry.Substring(0, eq).Trim()] = entry.Substring(eq + 1).Trim();
            }

            var culture = new CultureInfo(Get(keys, "CULTURE"));
            var sep = culture.TextInfo.ListSeparator;
            var property_names = Get(keys, "PROPERTY_NAME").Split(sep.ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToList();
            int max_dim = int.Parse(Get(keys, "MAX_PLS_COMPONENTS"), CultureInfo.InvariantCulture);
            int dim = int.Parse(Get(keys, "PLS_COMPONENTS"), CultureInfo.InvariantCulture);

            // properties.csv (invariant culture, quoted names): ,"name",...  /  ,"unit",...  /  "id",value,...
            var property_lines = File.ReadAllLines(Path.Combine(temp_dir, "properties.csv")).Where(l => l.Trim().Length > 0).ToList();
            var columns = property_lines[0].Split(',').Select(c => c.Trim().Trim('"')).ToList();
            var ids = new List<string>();
            var y_rows = new List<double[]>();
            foreach (var line in property_lines.Skip(2))
            {
                var fields = line.Split(',').Select(c => c.Trim().Trim('"')).ToArray();
                var row = new double[property_names.Count];
                for (int p = 0; p < property_names.Count; p++)
                {
                    int col = columns.IndexOf(property_names[p]);
                    if (col < 1)
                        throw new Exception($"Property '{property_names[p]}' not found in properties.csv");
                    row[p] = double.Parse(fields[col], NumberStyles.Float, CultureInfo.InvariantCulture);
                }
                ids.Add(fields[0]);
                y_rows.Add(row);
            }

            var x_rows = ids.Select(id => ReadValues(Path.Combine(temp_dir, id + ".csv"))).ToList();
            int n = ids.Count, w = x_rows[0].Length, np = property_names.Count;
            if (x_rows.Any(r => r.Length != w))
                throw new Exception("Spectra of different length in calibration set");
            if (n <= max_dim)
                throw new Exception($"Too few observations ({n}) for {max_dim} PLS components");

            var X = Matrix<double>.Build.DenseOfRowArrays(x_rows);
            var Y = Matrix<double>.Build.DenseOfRowArrays(y_rows);

            // The model is fitted by the C# NIPALS code below, so its numbers need not match those
            // of the R package to the last digit.
            var fit = Fit(X, Y, max_dim);

            // residual sums of squares of the calibration set and, for the pdf based interval or the optimisation, leave-one-out
            var sse_cal = new List<Vector<double>>();
            for (int k = 1; k <= max_dim; k++)
                sse_cal.Add((Y - fit.Predict(X, k)).PointwisePower(2).ColumnSums());

            List<Vector<double>> press_loo = null;
            if (calc_pdf || optimise)
            {
                press_loo = Enumerable.Range(0, max_dim).Select(_ => Vector<double>.Build.Dense(np)).ToList();
                for (int i = 0; i < n; i++)
                {
                    var others = Enumerable.Range(0, n).Where(j => j != i).ToArray();
                    var loo = Fit(SelectRows(X, others), SelectRows(Y, others), max_dim);
                    for (int k = 1; k <= max_dim; k++)
                        press_loo[k - 1] += (Y.SubMatrix(i, 1, 0, np) - loo.Predict(X.SubMatrix(i, 1, 0, w), k)).PointwisePower(2).Row(0);
                }
            }

            if (optimise)
            {
                dim = Enumerable.Range(1, max_dim).OrderBy(k => press_loo[k - 1].Sum()).First();
                header = header.Select(l => l.TrimStart('#').Trim().StartsWith("PLS_COMPONENTS=") ? "# PLS_COMPONENTS=" + dim : l).ToList();
            }

            // leverage and squared residual estimate of the calibration spectra with the model's dimension
            var leverage = new double[n];
            var sre = new double[n];
            var tt_inv = (fit.T.TransposeThisAndMultiply(fit.T)).Inverse();
            for (int i = 0; i < n; i++)
            {
                var t = fit.T.SubMatrix(i, 1, 0, dim);
                leverage[i] = (t * tt_inv.SubMatrix(0, dim, 0, dim) * t.Transpose())[0, 0];
                var x_hat = t * fit.R.SubMatrix(0, w, 0, dim).Transpose() + fit.XMeans;
                sre[i] = (X.SubMatrix(i, 1, 0, w) - x_hat).PointwisePower(2).RowSums()[0] / w;
            }

            string F(double v) => v.ToString("R", culture);
            string Row(IEnumerable<double> values) => string.Join(sep, values.Select(F));

            var sb = new StringBuilder();
            foreach (var line in header)
                sb.AppendLine(line);
            sb.AppendLine(HEADER_DELIMITER);
            sb.AppendLine("<<COEFF_MATRIX_CUMULATED(B)>>");
            for (int k = 0; k <= max_dim; k++)
                for (int p = 0; p < np; p++)
                    sb.AppendLine(Row(fit.B[k].Column(p)));
            sb.AppendLine("<<OFFSET_CUMULATED(B0)>>");
            for (int k = 0; k <= max_dim; k++)
                sb.AppendLine(Row(fit.B0[k]));
            sb.AppendLine("<<PROJECTION_MATRIX>>");
            for (int a = 0; a < max_dim; a++)
                sb.AppendLine(Row(fit.R.Column(a)));
            sb.AppendLine("<<NSPEC>>");
            sb.AppendLine(n.ToString(culture));
            sb.AppendLine("<<SCORE_VALUES>>");
            for (int i = 0; i < n; i++)
                sb.AppendLine(Row(fit.T.Row(i)));
            sb.AppendLine("<<XMEANS>>");
            sb.AppendLine(Row(fit.XMeans.Row(0)));
            sb.AppendLine("<<SSE_CAL>>");
            foreach (var v in sse_cal)
                sb.AppendLine(Row(v));
            sb.AppendLine("<<TTinv>>");
            for (int a = 0; a < max_dim; a++)
                sb.AppendLine(Row(tt_inv.Row(a)));
            sb.AppendLine("<<MIN_PROPERTY>>");
            sb.AppendLine(Row(Y.EnumerateColumns().Select(c => c.Minimum())));
            sb.AppendLine("<<MAX_PROPERTY>>");
            sb.AppendLine(Row(Y.EnumerateColumns().Select(c => c.Maximum())));
            sb.AppendLine("<<MEAN_LEVERAGE>>");
            sb.AppendLine(F(leverage.Average()));
            sb.AppendLine("<<MAX_LEVERAGE>>");
            sb.AppendLine(F(leverage.Max()));
            sb.AppendLine("<<MEAN_SRE>>");
            sb.AppendLine(F(sre.Average()));
            if (calc_pdf)
            {
                sb.AppendLine("<<PRESS_LOO>>");
                foreach (var v in press_loo)
                    sb.AppendLine(Row(v));
            }

            Directory.CreateDirectory(out_dir);
            File.WriteAllText(Path.Combine(out_dir, Path.GetFileNameWithoutExtension(template_file) + ".plsn"), sb.ToString());
        }

        static string Get(Dictionary<string, string> keys, string key)
        {
            if (!keys.TryGetValue(key, out var value) || value.Length == 0)
                throw new Exception($"Template: {key} missing");
            return value;
        }

        // a data set file (en-US): header lines, then "[Data]" with one "wavelength,value" line a point
        static double[] ReadValues(string path)
        {
            var values = new List<double>();
            var lines = File.ReadAllLines(path).Select(l => l.Trim()).ToList();
            foreach (var line in lines.Skip(lines.IndexOf("[Data]") + 1).TakeWhile(l => !l.StartsWith("[")))
            {
                var fields = line.Split(',');
                if (fields.Length == 2 && double.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    values.Add(value);
            }
            if (values.Count == 0)
                throw new Exception($"No data in '{path}'");
            return values.ToArray();
        }

        static Matrix<double> SelectRows(Matrix<double> m, int[] rows)
        {
            return Matrix<double>.Build.DenseOfRowVectors(rows.Select(m.Row));
        }

        class PlsFit
        {
            public Matrix<double> XMeans;          // 1 x W
            public Matrix<double> R;               // W x A, scores T = (X - XMeans) R
            public Matrix<double> T;               // N x A
            public List<Matrix<double>> B;         // k = 0..A: W x P
            public List<Vector<double>> B0;        // k = 0..A: P

            public Matrix<double> Predict(Matrix<double> x, int k)
            {
                var y = x * B[k];
                for (int i = 0; i < y.RowCount; i++)
                    y.SetRow(i, y.Row(i) + B0[k]);
                return y;
            }
        }

        // NIPALS PLS (PLS1 for one property, PLS2 otherwise), weights from the dominant singular vector of E'F
        static PlsFit Fit(Matrix<double> X, Matrix<double> Y, int a_max)
        {
            int n = X.RowCount, w = X.ColumnCount, np = Y.ColumnCount;
            var x_means = X.ColumnSums() / n;
            var y_means = Y.ColumnSums() / n;
            var E = X - Matrix<double>.Build.Dense(n, w, (i, j) => x_means[j]);
            var Fm = Y - Matrix<double>.Build.Dense(n, np, (i, j) => y_means[j]);

            var W = Matrix<double>.Build.Dense(w, a_max);
            var P = Matrix<double>.Build.Dense(w, a_max);
            var Q = Matrix<double>.Build.Dense(np, a_max);

            for (int a = 0; a < a_max; a++)
            {
                var cross = E.TransposeThisAndMultiply(Fm);
                var weight = np == 1 ? cross.Column(0) : cross.Svd(true).U.Column(0);
                if (weight.L2Norm() < 1e-300)
                    throw new Exception($"Rank of the calibration set is smaller than {a_max} PLS components");
                weight = weight / weight.L2Norm();

                var t = E * weight;
                var tt = t.DotProduct(t);
                var p = E.TransposeThisAndMultiply(t) / tt;
                var q = Fm.TransposeThisAndMultiply(t) / tt;

                E = E - t.OuterProduct(p);
                Fm = Fm - t.OuterProduct(q);

                W.SetColumn(a, weight);
                P.SetColumn(a, p);
                Q.SetColumn(a, q);
            }

            var R = W * (P.TransposeThisAndMultiply(W)).Inverse();
            var x_means_row = x_means.ToRowMatrix();
            var fit = new PlsFit
            {
                XMeans = x_means_row,
                R = R,
                T = (X - Matrix<double>.Build.Dense(n, w, (i, j) => x_means[j])) * R,
                B = new List<Matrix<double>>(),
                B0 = new List<Vector<double>>(),
            };

            for (int k = 0; k <= a_max; k++)
            {
                var b = k == 0 ? Matrix<double>.Build.Dense(w, np) : R.SubMatrix(0, w, 0, k) * Q.SubMatrix(0, np, 0, k).Transpose();
                fit.B.Add(b);
                fit.B0.Add(y_means - (x_means_row * b).Row(0));
            }

            return fit;
        }
    }
}
