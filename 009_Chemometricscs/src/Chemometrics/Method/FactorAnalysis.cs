/*
 * Builds a data matrix from preprocessed spectra and extracts principal-component loadings from
 * it, with static helpers for Mahalanobis distance and wavelength-range strings. Spectra are added
 * first, then optionally averaged per sample id into MeanSpectra. ComputeXMatrix, or its parallel
 * twin, fills XMatrix with one row per sample mean, per identity group or per raw spectrum, and
 * stores the column means in XCenter. CenterXMatrix subtracts XCenter and sets XIsCentered, which
 * NIPALS reads to choose how variance is measured. NIPALS works on a copy of XMatrix and peels off
 * one component at a time by deflation.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

using MathNet.Numerics.LinearAlgebra.Double;

using Obrinex.Common;
using Obrinex.Common.LogWriter;

using Obrinex.Chemometrics.IO.ModelStructure;

using Obrinex.Spectroscopy;

namespace Obrinex.Chemometrics.Method
{
    /// <summary>
    /// Holds the spectra, per-sample means and data matrix for one analysis; the instance is filled
    /// in stages, and each stage reads what an earlier one left.
    /// </summary>
    public class FactorAnalysis
    {
        /// <summary>
        /// Supplies Preprocess, which is applied to every spectrum before it is interpolated onto
        /// the target wavelengths.
        /// </summary>
        private readonly IModel model;

        /// <summary>
        /// Bounds the NIPALS inner loop, which throws after MAX_ITERATIONS + 1 passes without
        /// convergence; it is also the spinner maximum there.
        /// </summary>
        public const int MAX_ITERATIONS = 10000;

        /// <summary>
        /// NIPALS stops refining a component once the squared norm of its score vector changes by
        /// less than this between passes.
        /// </summary>
        private const double CRITERION_LIMIT = 1e-6;

        /// <summary>
        /// The cache flag only goes to the SpectrumList; MeanSpectra starts empty, and XMatrix and
        /// XCenter stay null until ComputeXMatrix runs.
        /// </summary>
        public FactorAnalysis(IModel model, bool use_cache)
        {
            Spectra       = new SpectrumList(use_cache);
            MeanSpectra   = [ ];
            this.model    = model;
        }

        /// <summary>
        /// Averages the preprocessed spectra per sample id; sample_ids[i] must label Spectra[i], so
        /// it needs at least Spectra.Count entries. Each spectrum is preprocessed, interpolated
        /// onto wavelengths, summed into MeanSpectra under its id and counted, and each sum is then
        /// divided by its count. Example: ids A, A, B give MeanSpectra[A] = (s0 + s1) / 2 and
        /// MeanSpectra[B] = s2.
        /// </summary>
        public void ComputeMeanSpectra(List<string> sample_ids, List<double> wavelengths)
        {
            Dictionary<string, int> mean_counter = [ ];

            for (int i = 0; i < Spectra.Count; i++)
            {
                string      id       = sample_ids[i];
                Spectrum    spectrum = Spectra[i];
                // Puts every dataset on the same wavelength grid before the datasets are summed.
                DataSet     dataset  = model.Preprocess(spectrum).Interpolate(wavelengths);

                // The first occurrence of an id stores its dataset as the running sum and starts
                // its count at 1.
                if (!MeanSpectra.ContainsKey(id))
                {
                    MeanSpectra.TryAdd(id, dataset);
                    mean_counter.Add(id, 1);
                }
                else
                {
                    MeanSpectra[id] += dataset;
                    mean_counter[id]++;
                }

                ConsoleSpinner.Turn(i, Spectra.Count - 1);
            }

            // Only the local parameter is reassigned, to a copy of the keys; the caller's list is
            // unchanged.
            sample_ids = [ .. MeanSpectra.Keys ];
            foreach (string id in sample_ids)
            {
                // Turns each sum into a mean by dividing by the number of spectra that carried
                // that id.
                MeanSpectra[id] /= (double)mean_counter[id];
            }
        }

        /// <summary>
        /// Gives the same result as ComputeMeanSpectra, but runs the preprocessing and
        /// interpolation in parallel. The results land in an array at each spectrum's index, and
        /// the summing then runs sequentially in index order, so the accumulation needs no locking
        /// and adds datasets in the same order as the sequential version. The spinner runs through
        /// two passes, one for each phase.
        /// </summary>
        public void ComputeMeanSpectraParallel
        (
            List<string>     sample_ids,
            List<double>     wavelengths,
            ParallelOptions  parallel_options
        )
        {
            Dictionary<string, int> mean_counter = [ ];

            // The array has one slot per spectrum; each parallel iteration writes only its own
            // index.
            Array preprocessed = Array.CreateInstance(typeof(DataSet), Spectra.Count);
            Mutex mutex        = new();

            int loop_count = 0;

            // Parallel.For returns only after every iteration has finished, so the array is
            // complete before the sequential pass begins.
            Parallel.For
            (
                0, Spectra.Count, parallel_options,
                ix =>
                {
                    preprocessed.SetValue(model.Preprocess(Spectra[ix]).Interpolate(wavelengths), ix);

                    // loop_count is shared by all iterations; the lock keeps its increment and the
                    // spinner call from interleaving.
                    lock (mutex)
                    {
                        ConsoleSpinner.Turn(loop_count++, Spectra.Count - 1);
                    }
                }
            );

            // sample_ids[i] still labels preprocessed[i] here, because the array kept the spectrum
            // order.
            for (int i = 0; i < preprocessed.Length; i++)
            {
                string  id      = sample_ids[i];
                DataSet dataset = (DataSet)preprocessed.GetValue(i);

                if (!MeanSpectra.ContainsKey(id))
                {
                    MeanSpectra.TryAdd(id, dataset);
                    mean_counter.Add(id, 1);
                }
                else
                {
                    MeanSpectra[id] += dataset;
                    mean_counter[id]++;
                }

                ConsoleSpinner.Turn(i, Spectra.Count - 1);
            }

            sample_ids = [ .. MeanSpectra.Keys ];
            foreach (string id in sample_ids)
            {
                MeanSpectra[id] /= (double)mean_counter[id];
            }
        }

        /// <summary>
        /// Selects what one XMatrix row stands for: None is one preprocessed spectrum, Sample is
        /// one MeanSpectra entry, and Identity is the mean over all samples that share an identity.
        /// </summary>
        public enum AveragingType { None, Sample, Identity };
        /// <summary>
        /// Sample and Identity read MeanSpectra, so ComputeMeanSpectra must run first; None
        /// preprocesses Spectra again. Every row is interpolated onto wavelengths, so there are
        /// wavelengths.Count columns, and XCenter receives the column mean over the rows. Example:
        /// rows [1, 4] and [3, 8] give XCenter [2, 6]. XIsCentered is reset because the new matrix
        /// is uncentered.
        /// </summary>
        public void ComputeXMatrix(List<double> wavelengths, IdentityList identity_list, AveragingType averaging_type)
        {
            // Only Identity needs the list; the other modes accept null.
            if (averaging_type == AveragingType.Identity && identity_list == null)
            {
                throw new ArgumentNullException(nameof(identity_list));
            }

            // Starts as a zero vector that holds the running column sums; the sums become means
            // after the loop.
            XCenter     = new DenseVector(wavelengths.Count);
            XIsCentered = false;

            switch (averaging_type)
            {
                // Sample gives one row per MeanSpectra key, in key enumeration order.
                case AveragingType.Sample:
                    {
                        List<string> sample_ids = [ .. MeanSpectra.Keys ];

                        XMatrix = new DenseMatrix(sample_ids.Count, wavelengths.Count);

                        for (int s = 0; s < sample_ids.Count; s++)
                        {
                            // Interpolates again, so a mean built on the grid passed to
                            // ComputeMeanSpectra still fits these columns.
                            DataSet dataset = MeanSpectra[sample_ids[s]].Interpolate(wavelengths);

                            for (int w = 0; w < wavelengths.Count; w++)
                            {
                                XMatrix[s, w]  = dataset.Y[w];
                                XCenter[w]    += dataset.Y[w];
                            }

                            ConsoleSpinner.Turn(s, MeanSpectra.Count - 1);
                        }

                        XCenter = (Vector)(XCenter / (double)MeanSpectra.Count);

                        break;
                    }

                // Identity gives one row per distinct identity, each the mean of its samples' mean
                // spectra.
                case AveragingType.Identity:
                    {
                        // The row order follows the order in which Distinct first meets each
                        // identity among the dictionary's values.
                        Dictionary<string, string>  identities          = GetIdentities(identity_list);
                        int                         distinct_identities = identities.Values.Distinct().Count();

                        XMatrix = new DenseMatrix(distinct_identities, wavelengths.Count);

                        int idx = 0;
                        foreach (string identity_id in identities.Values.Distinct())
                        {
                            // Each sample counts once here, however many spectra formed its mean.
                            DataSet mean_dataset = GetIdentityMean(identities, wavelengths, identity_id);

                            for (int w = 0; w < wavelengths.Count; w++)
                            {
                                XMatrix[idx, w] = mean_dataset.Y[w];
                                XCenter[w]     += mean_dataset.Y[w];
                            }

                            ConsoleSpinner.Turn(idx++, distinct_identities - 1);
                        }

                        XCenter = (Vector)(XCenter / (double)distinct_identities);

                        break;
                    }

                case AveragingType.None:
                    {
                        XMatrix = new DenseMatrix(Spectra.Count, wavelengths.Count);

                        for (int s = 0; s < Spectra.Count; s++)
                        {
                            DataSet prepro = model.Preprocess(Spectra[s]).Interpolate(wavelengths);

                            for (int w = 0; w < wavelengths.Count; w++)
                            {
                                XMatrix[s, w]  = prepro.Y[w];
                                XCenter[w]    += prepro.Y[w];
                            }

                            ConsoleSpinner.Turn(s, Spectra.Count - 1);
                        }

                        XCenter = (Vector)(XCenter / (double)Spectra.Count);

                        break;
                    }

                default: throw new Exception($"Unknown {nameof(AveragingType)}: {averaging_type}");
            }
        }

        /// <summary>
        /// Parallel twin of ComputeXMatrix that produces the same rows and XCenter. Each iteration
        /// writes only its own XMatrix row, while the XCenter sums are shared and updated under a
        /// lock. Because the additions arrive in varying order, XCenter can differ from the
        /// sequential result in the last bits.
        /// </summary>
        public void ComputeXMatrixParallel
        (
            List<double>     wavelengths,
            IdentityList     identity_list,
            AveragingType    averaging_type,
            ParallelOptions  parallel_options
        )
        {
            XCenter     = new DenseVector(wavelengths.Count);
            XIsCentered = false;

            // Enumerable.Repeat yields the same Mutex object for every column, so all XCenter
            // updates share one lock; lock uses the object's monitor, not the Mutex wait handle.
            List<Mutex> x_center_mutexes = Enumerable.Repeat(new Mutex(), XCenter.Count).ToList();
            Mutex       loop_count_mutex = new();

            int loop_count = 0;

            switch (averaging_type)
            {
                case AveragingType.Sample:
                    {
                        List<string> sample_ids = [ .. MeanSpectra.Keys ];

                        XMatrix = new DenseMatrix(sample_ids.Count, wavelengths.Count);

                        Parallel.For
                        (
                            0, sample_ids.Count, parallel_options,
                            ix =>
                            {
                                DataSet dataset = MeanSpectra[sample_ids[ix]].Interpolate(wavelengths);

                                for (int iw = 0; iw < wavelengths.Count; iw++)
                                {
                                    // Rows are disjoint across iterations, so this write is made
                                    // outside the lock.
                                    XMatrix[ix, iw] = dataset.Y[iw];

                                    lock (x_center_mutexes[iw])
                                    {
                                        XCenter[iw] += dataset.Y[iw];
                                    }
                                }
                                lock (loop_count_mutex)
                                {
                                    ConsoleSpinner.Turn(loop_count++, MeanSpectra.Count - 1);
                                }
                            }
                        );

                        // This runs after Parallel.For returns, when all the column sums are
                        // complete.
                        XCenter = (Vector)(XCenter / (double)MeanSpectra.Count);

                        break;
                    }

                case AveragingType.Identity:
                    {
                        Dictionary<string, string>  identities          = GetIdentities(identity_list);
                        // Materialized once, so that index ix in the parallel loop maps to a fixed
                        // identity.
                        List<string>                distinct_identities = [ .. identities.Values.Distinct() ];

                        XMatrix = new DenseMatrix(distinct_identities.Count, wavelengths.Count);

                        Parallel.For
                        (
                            0, distinct_identities.Count, parallel_options,
                            ix =>
                            {
                                DataSet mean_dataset = GetIdentityMean(identities, wavelengths, distinct_identities[ix]);

                                for (int iw = 0; iw < wavelengths.Count; iw++)
                                {
                                    XMatrix[ix, iw] = mean_dataset.Y[iw];

                                    lock (x_center_mutexes[iw])
                                    {
                                        XCenter[iw] += mean_dataset.Y[iw];
                                    }
                                }
                                lock (loop_count_mutex)
                                {
                                    ConsoleSpinner.Turn(loop_count++, distinct_identities.Count - 1);
                                }
                            }
                        );

                        XCenter = (Vector)(XCenter / (double)distinct_identities.Count);

                        break;
                    }

                case AveragingType.None:
                    {
                        XMatrix = new DenseMatrix(Spectra.Count, wavelengths.Count);

                        Parallel.For
                        (
                            0, Spectra.Count, parallel_options,
                            ix =>
                            {
                                DataSet prepro = model.Preprocess(Spectra[ix]).Interpolate(wavelengths);

                                for (int iw = 0; iw < wavelengths.Count; iw++)
                                {
                                    XMatrix[ix, iw] = prepro.Y[iw];

                                    lock (x_center_mutexes[iw])
                                    {
                                        XCenter[iw] += prepro.Y[iw];
                                    }
                                }

                                lock (loop_count_mutex)
                                {
                                    ConsoleSpinner.Turn(loop_count++, Spectra.Count - 1);
                                }
                            }
                        );

                        XCenter = (Vector)(XCenter / (double)Spectra.Count);

                        break;
                    }

                default: throw new Exception($"Unknown AveragingType: {averaging_type}");
            }
        }

        /// <summary>
        /// Returns the unweighted mean of the MeanSpectra entries whose sample id maps to
        /// identity_id, each interpolated onto wavelengths; the first match seeds the sum. Callers
        /// pass identities taken from the dictionary's own values, so at least one sample matches
        /// and denominator is never zero. Example: samples S1 and S2 mapped to X give (S1 + S2) /
        /// 2.
        /// </summary>
        private DataSet GetIdentityMean
        (
            Dictionary<string, string>  identities,
            List<double>                wavelengths,
            string                      identity_id
        )
        {
            DataSet mean_dataset  = null;
            int denominator     = 0;
            // Scans every pair for each identity, so the work grows with the number of samples
            // times the number of identities.
            foreach
            (
                string sample_id
                in
                from KeyValuePair<string, string> kv
                in
                    identities
                where
                    kv.Value == identity_id
                select
                    kv.Key
            )
            {
                if (mean_dataset is null)
                {
                    mean_dataset = MeanSpectra[sample_id].Interpolate(wavelengths);
                }
                else
                {
                    mean_dataset += MeanSpectra[sample_id].Interpolate(wavelengths);
                }
                
                denominator++;
            }

            mean_dataset /= (double)denominator;

            return mean_dataset;
        }

        /// <summary>
        /// Maps every MeanSpectra key to an identity. A key missing from identity_list maps to
        /// itself and forms a one-member group. Entries of identity_list that have no mean spectrum
        /// are ignored.
        /// </summary>
        private Dictionary<string, string> GetIdentities(IdentityList identity_list)
        {
            Dictionary<string, string> identities = [ ];
            
            foreach (string id in MeanSpectra.Keys)
            {
                if (identity_list.Identities.ContainsKey(id))
                {
                    identities.Add(id, identity_list.Identities[id]);
                }
                else
                {
                    identities.Add(id, id);
                }
            }

            return identities;
        }

        /// <summary>
        /// Subtracts XCenter from every row so each column has mean zero, then sets XIsCentered,
        /// which makes Variance measure values about zero. It must follow ComputeXMatrix, which
        /// sets XCenter. The flag isn't read here, so a second call subtracts the center again.
        /// </summary>
        public void CenterXMatrix()
        {
            Mutex mutex      = new();
            int   loop_count = 0;

            for (int ix = 0; ix < XMatrix.RowCount; ix++)
            {
                for (int iw = 0; iw < XMatrix.ColumnCount; iw++)
                {
                    XMatrix[ix, iw] -= XCenter[iw];
                }

                lock (mutex)
                {
                    ConsoleSpinner.Turn(loop_count++, XMatrix.RowCount - 1);
                }
            }

            XIsCentered = true;
        }

        /// <summary>
        /// Parallel form of CenterXMatrix; each iteration changes only its own row, and only the
        /// shared spinner counter is locked.
        /// </summary>
        public void CenterXMatrixParallel(ParallelOptions parallel_options)
        {
            Mutex mutex      = new();
            int   loop_count = 0;

            Parallel.For
            (
                0, XMatrix.RowCount, parallel_options,
                ix =>
                {
                    for (int jx = 0; jx < XMatrix.ColumnCount; jx++)
                    {
                        XMatrix[ix, jx] -= XCenter[jx];
                    }

                    lock (mutex)
                    {
                        ConsoleSpinner.Turn(loop_count++, XMatrix.RowCount - 1);
                    }
                }
            );

            XIsCentered = true;
        }

        /// <summary>
        /// Thrown by MahalanobisDistance when the centered data lack full rank.
        /// </summary>
        public class LowRankException : Exception
        {
            public LowRankException(string message) : base(message) { }
        }

        /// <summary>
        /// Extracts pc_count principal components with NIPALS and returns a pc_count × column
        /// matrix with one unit-length loading per row. It works on a copy of XMatrix, so XMatrix
        /// is not modified. For each component, a score vector T is refined until its squared norm
        /// settles. T times the loading is then subtracted from the residual, and the next
        /// component is found in what remains. Explained and residual variances are written to the
        /// debug log.
        /// </summary>
        public Matrix NIPALS(int pc_count)
        {
            if (XMatrix.RowCount < 1)
            {
                throw new Exception(Unix.Catalog.GetString("Data matrix must not have a dimension of zero."));
            }

            List<Vector>   evectors_list = [ ];

            // x_before is the residual matrix, and it is deflated after each component.
            Matrix      x_before = (Matrix)XMatrix.Clone();
            // Total variance is the reference for the logged percentages. With XIsCentered it is
            // the mean square of all entries; otherwise it is the variance about the grand mean.
            double      error    = Variance(x_before, XIsCentered);
            double      ssq      = 0.0;
            int         column_count;
            Matrix      evectors;

            for (int pc = 0; pc < pc_count; pc++)
            {
                // get column with greatest variance

                double  largest_variance        = 0.0;
                // The strict < keeps the first column on ties, and column 0 is used if every
                // variance is zero. The starting scores come from that column of XMatrix, not of
                // the residual.
                int     largest_variance_index  = 0;

                for (int ix = 0; ix < x_before.ColumnCount; ix++)
                {
                    double variance = Variance((Vector)x_before.Column(ix), XIsCentered);

                    if (largest_variance < variance)
                    {
                        largest_variance        = variance;
                        largest_variance_index  = ix;
                    }
                }

                // initialize T
                Matrix T  = (Matrix)XMatrix.Column(largest_variance_index).ToColumnMatrix();

                // ssq_before starts at 0, so the first pass converges only when T'T is already
                // below CRITERION_LIMIT.
                double ssq_before = 0.0;
                Matrix p_v;

                int iter = 0;
                while (true)
                {
                    // iter grows only on passes that don't converge, so this check fires after
                    // MAX_ITERATIONS + 1 failed passes.
                    if (iter > MAX_ITERATIONS)
                    {
                        throw new Exception($"The maximum number of iterations ({MAX_ITERATIONS}) has been reached.");
                    }

                    // P = Xt * T / (T' * T)
                    Matrix p_tr = (Matrix)T.Transpose();

                    // Computes the loadings by regressing each residual column on T: p = X'T /
                    // (T'T); T'T is never negative, so Math.Abs leaves it unchanged.
                    Matrix p = (Matrix)(((Matrix)x_before.Transpose()).Multiply(T) * Math.Abs(1.0 / p_tr.Multiply(T)[0, 0]));

                    p_tr = null;

                    // P_v = P / sqrt(P' * P)
                    Matrix p_tr_tr = (Matrix)p.Transpose();

                    // Scales p to unit length, so the division by p_v'p_v below is by 1 up to
                    // rounding.
                    p_v = (Matrix)(p * Math.Sqrt(1.0 / p_tr_tr.Multiply(p)[0, 0]));

                    p     = null;
                    p_tr_tr = null;

                    // T = X * P_v / (P_v' * P_v)
                    Matrix p_v_tr  = (Matrix)p_v.Transpose();

                    // The new scores are the residual projected onto the unit loading.
                    T = (Matrix)(x_before.Multiply(p_v) * (1.0 / p_v_tr.Multiply(p_v)[0, 0]));

                    p_v_tr = null;

                    // criterion: T' * T - S_before
                    p_tr            = (Matrix)T.Transpose();
                    // The squared norm of the scores; at convergence this equals the sum of
                    // squares that deflation removes.
                    double ssq_next = p_tr.Multiply(T)[0, 0];
                    p_tr            = null;

                    // abort criterion
                    double diff = Math.Abs(ssq_next - ssq_before);

                    // A zero residual or a zero start column leads to 1/0 above and then 0 · ∞;
                    // the resulting NaN or infinity throws here instead of looping to
                    // MAX_ITERATIONS.
                    if (double.IsInfinity(diff))
                    {
                        throw new Exception("Criterion is infinite.");
                    }
                    if (double.IsNaN(diff))
                    {
                        throw new Exception("Criterion is invalid.");
                    }
                    if (diff < CRITERION_LIMIT)
                    {
                        break;
                    }

                    ssq_before = ssq_next;

                    ConsoleSpinner.Turn(iter++, MAX_ITERATIONS);
                }

                // print
                if (!ConsoleSpinner.Disabled)
                {
                    // Moves the cursor back to the start of the line the spinner wrote on.
                    Console.SetCursorPosition(0, Console.CursorTop);
                }

                // E = X - T * P_v'
                Matrix p_v_transposed = (Matrix)p_v.Transpose();
                // Removes this component's rank-one part, T p_v', from the residual.
                x_before              = (Matrix)(x_before - T.Multiply(p_v_transposed));
                p_v_transposed        = null;
                T                     = null;

                double error_next = Variance(x_before, XIsCentered);

                // The variance explained by this component is the total, minus what earlier
                // components explained, minus what is left. Example: total 10 with residual 4
                // after PC 1 gives 6 (60 %); residual 1 after PC 2 gives 10 − 6 − 1 = 3 (30 %).
                double ssq_diff = error - ssq - error_next;

                LogWriter.AddEntry
                (
                    LogType.Debug,
                    string.Format
                    (
                        "PC {0,2}: Explained: {1:e2} ({2,5:f2}%), Residual: {3:e2} ({4,5:f2}%), Iter: {5}",
                        pc + 1,
                        ssq_diff,
                        ssq_diff / error * 100.0,
                        error_next,
                        error_next / error * 100.0,
                        iter + 1
                    ),
                    true
                );

                ssq += ssq_diff;

                // Keeps the unit-length loading of this component.
                evectors_list.Add((Vector)p_v.Column(0));

                p_v = null;
            }

            column_count = x_before.ColumnCount;
            x_before     = null;

            // convert eigenvector array to matrix
            evectors = new DenseMatrix(evectors_list.Count, column_count);

            // Row i holds the loading of component i + 1, in extraction order.
            for (int i = 0; i < evectors_list.Count; i++)
            {
                evectors.SetRow(i, evectors_list[i]);
            }

            return evectors;
        }

        /// <summary>
        /// BVectors[k] and B0s[k] are the coefficients and intercept of the model with k + 1
        /// components, and PlsCount is the number of models built.
        /// </summary>
        [Obsolete]
        public class Pls1Result
        {
            public Pls1Result(int pls_count)
            {
                BVectors = [ ];
                B0s      = [ ];

                PlsCount = pls_count;
            }

            public List<Vector>         BVectors { get; }
            public List<double>         B0s { get; }

            public int PlsCount { get; set; }
        }

        /// <summary>
        /// Runs a PLS1 regression of y on XMatrix in which X is deflated after each component and y
        /// never is. It collects weights w, loadings p and y-weights q, then for each nc from 1 to
        /// pls_count forms b = P (W'P)⁻¹ q and an intercept. When q is zero the loop stops early
        /// and the component count drops. y_vector needs one entry per XMatrix row.
        /// </summary>
        [Obsolete]
        public Pls1Result PLS1NoYDeflateRegression(Vector y_vector, int pls_count)
        {
            Matrix x = (Matrix)XMatrix.Clone();

            // u starts as a column of ones, so after the scaling below the first w is the column
            // mean of X and the first q is the mean of y.
            Matrix          u_vector    = new DenseMatrix(y_vector.Count, 1);
            Matrix          y_col       = (Matrix)y_vector.ToColumnMatrix();
            Matrix          y_row       = (Matrix)y_vector.ToRowMatrix();

            List<Matrix>    w         = [ ];
            List<Matrix>    p         = [ ];
            List<double>    q         = [ ];

            for (int ix = 0; ix < y_vector.Count; ix++)
            {
                u_vector[ix, 0] = 1.0;
            }

            // The mean of y, computed as y' times ones divided by n.
            double y_mean = y_row.Multiply(u_vector)[0, 0] / y_vector.Count;

            // A row vector of XMatrix column means, used for the intercept.
            Matrix b0 = (Matrix)(((Matrix)x.Transpose()).Multiply(u_vector).Transpose() / (double)y_vector.Count);

            // compute decomposition
            for (int i = 0; i < pls_count; i++)
            {
                // Divides u by u'u rather than by its norm; Multiply writes the result into u in
                // place.
                double divisor = ((Matrix)u_vector.Transpose()).Multiply(u_vector)[0, 0];
                u_vector.Multiply(1.0 / divisor, u_vector);

                Matrix mtemp = (Matrix)((Matrix)x.Transpose()).Multiply(u_vector);
                w.Add(mtemp);

                double num = y_row.Multiply(u_vector)[0, 0];
                q.Add(num);

                // double.Epsilon is the smallest positive double, so this catches a q that is zero
                // or subnormal; the cut count still includes this component.
                if (Math.Abs(num) < double.Epsilon)
                {
                    pls_count = i + 1;
                    break;
                }

                // The first loading column is X'y computed on the undeflated X.
                if (i == 0)
                {
                    Matrix temp_p = (Matrix)((Matrix)x.Transpose()).Multiply(y_col);
                    p.Add(temp_p);
                }

                // Prepares the next pass. u is scaled back by divisor, X loses its projection onto
                // u, and the next u is X times X'y from the deflated X.
                if (i+1 < pls_count)
                {
                    Matrix temp_t = (Matrix)mtemp.Transpose();
                    u_vector.Multiply(divisor, u_vector);

                    x = (Matrix)(x - u_vector.Multiply(temp_t));

                    Matrix temp_q = (Matrix)((Matrix)x.Transpose()).Multiply(y_col);
                    p.Add(temp_q);

                    u_vector = (Matrix)x.Multiply(temp_q);
                }

                ConsoleSpinner.Turn(i, pls_count - 1);
            }

            // construct b vector
            Pls1Result pls1_result = new(pls_count);

            // Builds one model per component count; model nc uses the first nc entries of w, p and
            // q.
            for (int nc = 1; nc <= pls_count; nc++)
            {
                Matrix tmp_matrix = new DenseMatrix(x.ColumnCount, nc);

                for (int i = 0; i < nc; i++)
                {
                    Vector temp_vec = (Vector)w[i].Column(0);
                    tmp_matrix.SetColumn(i, temp_vec);
                }

                Matrix PArray = new DenseMatrix(x.ColumnCount, nc);

                for (int i = 0; i < nc; i++)
                {
                    Vector temp_vec = (Vector)p[i].Column(0);
                    PArray.SetColumn(i, temp_vec);
                }

                Matrix q_vector = new DenseMatrix(nc, 1);

                for (int i = 0; i < nc; i++)
                {
                    q_vector[i, 0] = q[i];
                }

                Matrix      PW          = (Matrix)((Matrix)tmp_matrix.Transpose()).Multiply(PArray);
                Matrix      b           = (Matrix)PArray.Multiply(PW.Inverse()).Multiply(q_vector);
                // The intercept makes the model pass through the means: the mean of y minus the
                // mean X row times b.
                double      b0_double   = y_mean - b0.Multiply(b)[0, 0];

                pls1_result.BVectors.Add((Vector)b.Column(0));
                pls1_result.B0s.Add(b0_double);
            }

            return pls1_result;
        }

        /// <summary>
        /// Input spectra in the order they were added; ComputeMeanSpectra pairs them with sample
        /// ids by that order.
        /// </summary>
        public SpectrumList Spectra { get; }

        /// <summary>
        /// True only after CenterXMatrix, and reset by ComputeXMatrix; NIPALS passes it to
        /// Variance.
        /// </summary>
        public bool XIsCentered { get; private set; }

        /// <summary>
        /// Column means of XMatrix set by ComputeXMatrix; its length equals the wavelength count.
        /// </summary>
        public Vector XCenter { get; private set; }

        /// <summary>
        /// Rows are observations and columns are the wavelengths given to ComputeXMatrix; it is
        /// null until that runs.
        /// </summary>
        public Matrix XMatrix { get; private set; }

        /// <summary>
        /// Maps each sample id to its mean preprocessed dataset; the parallel loops read it
        /// concurrently.
        /// </summary>
        public ConcurrentDictionary<string, DataSet> MeanSpectra { get; }

        public void AddSpectrum(FileInfo fi)
        {
            Spectra.Add(fi);
        }

        public void AddSpectrum(Spectrum spectrum)
        {
            Spectra.Add(spectrum);
        }

        public void ClearCache()
        {
            Spectra.ClearCache();
        }

        /*
         * return mean of x
         */
        private static double Mean(Vector x)
        {
            // The sum divided by the count; an empty vector gives 0/0, which is NaN.
            double sum    = 0.0;
            foreach(double val in x)
            {
                sum += val;
            }
            return sum / x.Count;
        }

        /*
         * return mean of x
         */
        private static double Mean(Matrix x)
        {
            double sum = 0.0;
            for (int r = 0; r < x.RowCount; r++)
            {
                for (int c = 0; c < x.ColumnCount; c++)
                {
                    sum += x[r, c];
                }
            }
            return sum / (x.RowCount * x.ColumnCount);
        }

        /*
         * return variance of x
         */
        private static double Variance(Vector x, bool is_centered)
        {
            // Population variance, divided by N. With is_centered the mean is taken as zero, which
            // gives the mean square. Example: [1, 3] gives 1 uncentered ((1 + 1) / 2) and 5
            // centered ((1 + 9) / 2).
            double sum = 0.0;
            if (is_centered)
            {
                foreach (double val in x)
                {
                    sum += val * val;
                }
            }
            else
            {
                double mean = Mean(x);
                foreach (double val in x)
                {
                    sum += Math.Pow(val-mean, 2);
                }
            }
            return sum / x.Count;
        }

        /*
         * return variance of x
         */
        private static double Variance(Matrix x, bool is_centered)
        {
            // Applies the same rule to all entries of the matrix, measured about the grand mean
            // rather than per column.
            double sum = 0.0;
            if (is_centered)
            {
                for (int r = 0; r < x.RowCount; r++)
                {
                    for (int c = 0; c < x.ColumnCount; c++)
                    {
                        sum += x[r, c] * x[r, c];
                    }
                }
            }
            else
            {
                double mean = Mean(x);
                for (int r = 0; r < x.RowCount; r++)
                {
                    for (int c = 0; c < x.ColumnCount; c++)
                    {
                        sum += Math.Pow(x[r, c] - mean, 2);
                    }
                }
            }
            return sum / (x.RowCount * x.ColumnCount);
        }

        /// <summary>
        /// Computes the mean of each row over its columns. Example: row [2, 4, 6] gives 4. The
        /// final scaling writes into meanVector in place.
        /// </summary>
        public static Vector MeanVector(Matrix M)
        {
            Vector meanVector = new DenseVector(M.RowCount);

            for (int i = 0; i < M.RowCount; i++)
            {
                for (int j = 0; j < M.ColumnCount; j++)
                {
                    meanVector[i] += M[i, j];
                }
            }

            ((Vector)meanVector).Multiply(1.0/M.ColumnCount, meanVector);

            return meanVector;
        }

        /// <summary>
        /// Computes one DataSet.Sigma value per row, over a copy of that row's values.
        /// </summary>
        public static Vector SigmaVector(Matrix M)
        {
            Vector sigmaVector = new DenseVector(M.RowCount);

            for (int i = 0; i < M.RowCount; i++)
            {
                Vector row = (Vector)M.Row(i);
                sigmaVector[i] = DataSet.Sigma(new List<double>(row.ToArray()));
            }

            return sigmaVector;
        }

        /// <summary>
        /// Measures the distance between the column means of Y and of X using X's covariance. Rows
        /// are variables and columns are observations, so the row counts must match. With Xdiff =
        /// QR, the covariance (divisor n) is R'R / n, so d² = n · ‖(R')⁻¹ Δ‖² and the covariance is
        /// never formed. Xdiff needs full column rank, which requires at least as many observations
        /// as variables.
        /// </summary>
        public static double MahalanobisDistance(Matrix X, Matrix Y)
        {
            if (X.RowCount != Y.RowCount) throw new ArgumentException("Row count of X and Y matrices must be equal.");

            Vector mean_vec_x = MeanVector(X);
            Matrix mean_diff  = (Matrix)(MeanVector(Y) - mean_vec_x).ToColumnMatrix();

            // Transposed and centered: each row is an observation, and each column is a variable
            // minus its mean over X.
            Matrix Xdiff = new DenseMatrix(X.ColumnCount, X.RowCount);
            for (int r = 0; r < X.RowCount; r++)
            {
                for (int c = 0; c < X.ColumnCount; c++)
                {
                    Xdiff[c, r] = X[r, c] - mean_vec_x[r];
                }
            }

            MathNet.Numerics.LinearAlgebra.Factorization.QR<double> qr          = Xdiff.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin);

            if (!qr.IsFullRank)
            {
                throw new LowRankException("Covariance matrix must have full rank.");
            }

            // Multiplying by the inverse of R' solves R'z = Δ, and z is then squared element-wise
            // in place.
            Matrix res                     = (Matrix)((Matrix)qr.R.Transpose()).Inverse().Multiply(mean_diff);
            res.PointwisePower(2.0, res);

            // res has a single column, so its L1 norm (the largest absolute column sum) is the sum
            // of squares; times n this gives d².
            double mahal = Math.Sqrt(res.L1Norm() * X.ColumnCount);

            return mahal;
        }

        /// <summary>
        /// Always throws, and nothing is written.
        /// </summary>
        public void SaveObjectDataSets(string file_path)
        {
            throw new NotImplementedException("No BinaryFormatter for .NET");
        }

        /// <summary>
        /// Compresses a sorted wavelength list into ranges, starting a new range wherever
        /// consecutive values differ by more than 1.0. Example: 400, 401, 402, 500, 501 with "-"
        /// and the invariant culture (list separator ",") give "400-402,500-501". A single value
        /// gives "400-400", and an empty list throws on wavelengths[0].
        /// </summary>
        public static string WavelengthsToString(List<double> wavelengths, string range_separator, CultureInfo culture)
        {
            StringBuilder sb = new();

            double prev = wavelengths[0];
            sb.Append(prev.ToString(culture));

            for (int i = 1; i < wavelengths.Count; i++)
            {
                // A gap closes the current range at prev and opens the next one at wavelengths[i];
                // the format puts range_separator first.
                if (wavelengths[i] - prev > 1.0)
                {
                    sb.AppendFormat("{3}{0}{1}{2}", prev.ToString(culture), culture.TextInfo.ListSeparator, wavelengths[i].ToString(culture), range_separator);
                }

                prev = wavelengths[i];
            }

            // Closes the last range with the final wavelength.
            sb.AppendFormat("{1}{0}", wavelengths[^1].ToString(culture), range_separator);

            return sb.ToString();
        }

        /// <summary>
        /// Each "lower-upper" range expands to lower, lower + 1, … while below upper, then upper
        /// itself. Example: "400-402,500-501" gives 400, 401, 402, 500, 501, and "400.5-402" gives
        /// 400.5, 401.5, 402. Both separators act as regular-expression patterns. A FormatException
        /// is thrown for a range without exactly two parts, for lower ≥ upper (so "400-400" fails),
        /// or when no wavelength is read.
        /// </summary>
        public static List<double> WavelengthsFromString(string s, string range_separator, CultureInfo culture)
        {
            Regex regex_comma = new(culture.TextInfo.ListSeparator);
            string[]    ranges      = regex_comma.Split(s);

            List<double> wavelengths = [ ];

            foreach (string range in ranges)
            {
                // break stops parsing at the first empty segment, so a trailing separator is
                // accepted and anything after an empty segment is ignored.
                if (string.IsNullOrEmpty(range)) break;

                Regex regex_minus = new(range_separator);
                string[]    range_list  = regex_minus.Split(range);

                if (range_list.Length != 2)
                {
                    throw new FormatException("Cannot parse wavelength range");
                }

                double lower = double.Parse(range_list[0], culture);
                double upper = double.Parse(range_list[1], culture);

                if (lower >= upper) throw new FormatException("Cannot read wavelengths: Invalid range");

                // Steps by 1.0; upper is added separately, so it appears even when upper − lower
                // isn't a whole number.
                for (double lambda = lower; lambda < upper; lambda++)
                {
                    wavelengths.Add(lambda);
                }
                wavelengths.Add(upper);
            }

            if (wavelengths.Count == 0)
            {
                throw new FormatException("Cannot read wavelengths");
            }

            return wavelengths;
        }
    }
}
