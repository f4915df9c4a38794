using System;
using MathNet.Numerics.LinearAlgebra.Double;
using Obrinex.Unix;

namespace Obrinex.Spectroscopy.Math
{
    using Math = System.Math;

    public class LevenbergMarquardt
    {
        /// <summary>
        /// Model being fitted; its ObjectiveFunc gives the residual vector whose L2 norm is
        /// minimized, and it also owns the data normalization.
        /// </summary>
        private BaseFit lm_fit;
        /// <summary>
        /// Tolerances and iteration limit read by ConvergenceCriterion, GetTerminationCriterion and
        /// the gradient test in the outer loop.
        /// </summary>
        private OptimParams optim_params;
        /// <summary>
        /// Result handed back to the caller; its TerminationType also serves as loop state, where
        /// Empty means the minimization keeps going.
        /// </summary>
        private OptimResults optim_results;

        /// <summary>
        /// Per-coefficient weights D; step lengths are measured as the norm of D times the step.
        /// They are seeded from Jacobian column norms and only ever raised by the outer loop.
        /// </summary>
        private Vector variable_scaling;
        /// <summary>
        /// Factorization of the Jacobian at the current coefficients; rebuilt every outer pass, and
        /// its QR matrix is overwritten in place by the damped solve.
        /// </summary>
        private QRFactorization qr_factorization;

        /// <summary>
        /// Accepted coefficients in normalized data space; replaced as a whole array when a step is
        /// accepted.
        /// </summary>
        private double[] coeff;

        /// <summary>
        /// Trust-region radius for the scaled step length; shrunk or grown after every trial step
        /// by UpdateStepBoundLMParameter.
        /// </summary>
        private double step_bound;
        /// <summary>
        /// Damping parameter: zero gives the undamped Gauss–Newton step, larger values shorten the
        /// step and turn it toward the scaled gradient.
        /// </summary>
        private double lm_param;
        /// <summary>
        /// Number of accepted steps plus one; the value 1 marks the first pass, where the step
        /// bound is clipped to the first step length.
        /// </summary>
        private int iter_counter;
        /// <summary>
        /// Norm of the residual at the accepted coefficients; every reduction and gradient measure
        /// is taken relative to it.
        /// </summary>
        private double function_norm;
        /// <summary>
        /// Set by NormOfScaledGradient to the largest residual–column cosine, but
        /// UpperBoundOfLMParameter replaces it with the norm of the scaled gradient, so its content
        /// depends on which of the two ran last.
        /// </summary>
        private double gradient_norm;
        /// <summary>
        /// Scaled length of the most recent candidate step produced in LevenbergMarquardtParameter.
        /// </summary>
        private double argument_norm;
        /// <summary>
        /// Scaled norm of the accepted coefficients; the argument-tolerance tests compare the step
        /// bound against it.
        /// </summary>
        private double scaled_coeff_norm;

        /// <summary>
        /// A damping parameter is accepted once the scaled step length lies within 10% of the step
        /// bound.
        /// </summary>
        private const double desired_relative_err_argument_norm = 1e-1;
        /// <summary>
        /// Acceptance threshold: a trial step is kept only if actual/predicted reduction is at
        /// least this value; the other P constants are the thresholds and shrink/grow factors of
        /// the bound update.
        /// </summary>
        private const double P0001                              = 1e-4;
        private const double P1                                 = 1e-1;
        private const double P25                                = 2.5e-1;
        private const double P5                                 = 5e-1;
        private const double P75                                = 75e-2;
        /// <summary>
        /// Magnitudes below this are treated as exactly zero in divisions and rank tests.
        /// </summary>
        private const double EPSILON                            = 1e-50;
        /// <summary>
        /// Relative precision floor for the machine-precision termination tests and for deciding
        /// when a downdated column norm must be recomputed.
        /// </summary>
        private const double MACHINE_EPSILON                    = 5e-16;


        /// <summary>
        /// Private so that every instance is created through Fit, which validates the inputs before
        /// Initialize runs.
        /// </summary>
        private LevenbergMarquardt(BaseFit lm_fit, OptimParams optim_params)
        {
            this.lm_fit        = lm_fit;
            this.optim_params  = optim_params;

            Initialize();
        }

        /// <summary>
        /// Must run before LevenbergMarquardtMinimize: it normalizes the data once and sets every
        /// field the loop reads.
        /// </summary>
        private void Initialize()
        {
            // normalize measurement data -> might be necessary for certain fitting functions
            lm_fit.NormalizeFitData();

            // Starting with Empty is required, because the minimization loop treats any other
            // termination type as a finished fit.
            optim_results     = new OptimResults(lm_fit.InitCoefficients, TerminationType.Empty);

            // Working copy, so the loop never writes into the InitCoefficients array that
            // optim_results still references.
            coeff             = (double[]) lm_fit.InitCoefficients.Clone();

            // Jacobian at the starting point, used only to seed the scaling weights here.
            var J             = new JacobianMatrix(lm_fit.FitData, lm_fit.InitCoefficients, lm_fit.ObjectiveFunc);

            variable_scaling  = new DenseVector(coeff.GetLength(0));

            for (int i = 0; i < variable_scaling.Count; i++)
            {
                // Weight is the Euclidean norm of Jacobian column i; a column (3, 4) gives weight
                // 5.
                variable_scaling[i] = NormL2(J.Column(i).ToArray());

                // A coefficient that does not affect the residual gets weight 1, so its scaled
                // length stays meaningful.
                if (Math.Abs(variable_scaling[i]) < EPSILON)
                    variable_scaling[i] = 1;
            }

            function_norm   = NormL2(lm_fit.ObjectiveFunc(coeff).ToArray());
            gradient_norm   = 0;
            argument_norm   = 0;
            scaled_coeff_norm   = NormOfScaledCoefficient(variable_scaling.ToArray(), coeff);

            // Initial bound is 100 times the scaled coefficient norm; weights (5, 1) and
            // coefficients (0.2, 0) give norm 1 and bound 100.
            step_bound      = 100 * scaled_coeff_norm;


            // Fits such as QuadraticFit start from all-zero coefficients, where the scaled norm is
            // 0, so the bound falls back to 100.
            if (Math.Abs(step_bound) < EPSILON) // possible if initial coefficients are quite small
                step_bound = 100;


            // Zero damping makes the first trial an undamped Gauss–Newton step if it fits inside
            // the bound.
            lm_param        = 0.0;
            iter_counter    = 1;
        }

        /// <summary>
        /// Uses the default parameters: 400 iterations, tolerances 1e-10, and an exception when the
        /// limit is reached.
        /// </summary>
        public static OptimResults Fit(BaseFit lm_fit)
        {
            return Fit(lm_fit, new OptimParams());
        }
        /// <summary>
        /// Needs at least as many data points as coefficients. Negative tolerances or iteration
        /// counts are rejected, but zero passes here, and MaxIterations 0 switches the iteration
        /// limit off in GetTerminationCriterion.
        /// </summary>
        public static OptimResults Fit(BaseFit lm_fit, OptimParams optim_params)
        {
            if (lm_fit.InitCoefficients == null || lm_fit.InitCoefficients.GetLength(0) <= 0)
                throw new ArgumentException(Catalog.GetString("Initial coefficients are invalid."));
            if (lm_fit.FitData.Count < lm_fit.InitCoefficients.GetLength(0))
                throw new ArgumentException(Catalog.GetString("Length of fitting data has to be greater than or equal to the number of coefficients."));

            if (optim_params.ToleranceFunction < 0 || optim_params.ToleranceArgument < 0 || optim_params.ToleranceGradient < 0 || optim_params.MaxIterations < 0)
                throw new ArgumentException(Catalog.GetString("Optimization parameters have to be positive values."));
            
            return Fit(new LevenbergMarquardt(lm_fit, optim_params));
        }

        /// <summary>
        /// Runs the minimization, then reports an exhausted iteration budget either as a console
        /// warning or as MaxIterationNumberException; on the exception path the coefficients stay
        /// normalized and are never returned.
        /// </summary>
        private static OptimResults Fit(LevenbergMarquardt lm)
        {
            lm.optim_results = lm.LevenbergMarquardtMinimize();
            if (lm.optim_results.MaxIterationsExceeded)
            {
                string msg = String.Format(Catalog.GetString("The maximum number of iterations ({0}) has been reached."), lm.optim_params.MaxIterations);
                if(lm.optim_params.WarnOnIterationExceeded)
                {
                    Console.WriteLine("Warning: " + msg);
                }
                else
                {
                    throw new MaxIterationNumberException(msg);
                }
            }

            // Coefficients are in normalized space until this point; ParabolicFit and QuadraticFit
            // convert the array in place.
            lm.optim_results.Coefficients =  lm.lm_fit.UnNormalizeCoefficients(lm.optim_results.Coefficients);

            return lm.optim_results;
        }

        // MINPACK2 lmder implementation based on http://fortranwiki.org/fortran/show/MINPACK-2 (last viewed 29th of May 2013)
        private OptimResults LevenbergMarquardtMinimize()
        {
            // Each outer pass starts from newly accepted coefficients; it ends only through one of
            // the return statements.
            while (true)
            {
                Vector objective_function         = lm_fit.ObjectiveFunc(coeff);
                var J                             = new JacobianMatrix(lm_fit.FitData, coeff, lm_fit.ObjectiveFunc);

                // Constructing the factorization pivots and triangularizes a copy of J; QFvec must
                // follow immediately because it also moves R's diagonal into QR, which later
                // methods read.
                qr_factorization                  = new QRFactorization(J);
                Vector qtf_clone                  = qr_factorization.QFvec(objective_function);
                // Largest absolute cosine between the residual and any Jacobian column, relative
                // to the residual norm.
                gradient_norm                     = NormOfScaledGradient(qtf_clone);

                // Residual nearly orthogonal to every column: stationary point reached, so stop
                // with a copy of the current coefficients.
                if (gradient_norm <= optim_params.ToleranceGradient && gradient_norm <= optim_params.ToleranceGradient)
                {
                    optim_results.TerminationType = TerminationType.GradientTolerance;
                    optim_results.Coefficients = (double [])coeff.Clone();
                    return SetOptimResults(argument_norm, 0.0, 0.0, objective_function);
                }


                if (optim_results.TerminationType != TerminationType.Empty)
                    return optim_results;

                // set variable scaling to a at least sane value (necessary for certain choices of coefficients)
                for (int i = 0; i < qr_factorization.QR.ColumnCount; i++)
                    variable_scaling[i] = Math.Max(variable_scaling[i], NormL2(J.Column(i).ToArray()));


                // Inner loop retries with a shrinking bound and growing damping until a step gives
                // enough real reduction.
                int  loop_counter  = 0;
                double ratio_reduction = 0;
                double [] coeff_new = new double[coeff.Length];

                while (ratio_reduction < P0001)
                {
                    loop_counter = loop_counter + 1;

                    // get lm parameter by Newton Raphson iteration
                    double [] delta_coeff_qr = LevenbergMarquardtParameter(qtf_clone);

                    // calculate new coefficients
                    for (int i = 0; i < qr_factorization.QR.ColumnCount; i++)
                    {
                        // The solve returns x with R·x = Qᵀf; the descent step is p = −x, and it
                        // is applied to a fresh array so coeff stays untouched until acceptance.
                        delta_coeff_qr[i] = -delta_coeff_qr[i];
                        coeff_new[i] = coeff[i] + delta_coeff_qr[i];
                    }

                    // we need to know the norm at current guess for the delta coeffs
                    double distance_step_bound = NormOfScaledArgument(variable_scaling.ToArray(), delta_coeff_qr);

                    // choose initial step bound according  to sphere indicated by the scaled delta coefficients
                    if (iter_counter == 1)
                        step_bound = Math.Min(step_bound, distance_step_bound);

                    Vector objective_func_new         = lm_fit.ObjectiveFunc(coeff_new);
                    var function_norm_new             =  NormL2(objective_func_new.ToArray());
                    // Real relative drop in squared residual norm at the trial point.
                    double actual_reduction           = ActualReduction(function_norm_new);

                    // R times the permuted step, needed for the linear model's predicted
                    // reduction.
                    double[] delta_coeff_R    = qr_factorization.MultiplyUpperTriangularMatrixRToVector(delta_coeff_qr);
                    double predicted_reduction         = PredictedReduction(delta_coeff_R, distance_step_bound);
                    double directional_derivative      = DirectionalDerivative(delta_coeff_R, distance_step_bound);
                    ratio_reduction            = RatioOfReduction(actual_reduction, predicted_reduction);

                    // Runs before the acceptance test, so a rejected step re-enters the loop with
                    // a smaller bound and larger damping.
                    UpdateStepBoundLMParameter(ratio_reduction, actual_reduction, directional_derivative, function_norm_new, delta_coeff_R, distance_step_bound);

                    // Same threshold as the while condition, so an accepted step also ends the
                    // inner loop.
                    if (ratio_reduction >= P0001)
                    {
                        coeff       = coeff_new;

                        optim_results.Coefficients = (double [])coeff.Clone();

                        objective_function = (Vector) objective_func_new.Clone();

                        // Scaled coefficient norm uses the weights as they stand, since they
                        // change only at the start of an outer pass.
                        scaled_coeff_norm  = NormOfScaledCoefficient(variable_scaling.ToArray(), coeff);

                        function_norm      = function_norm_new;
                        iter_counter       = iter_counter + 1;
                    }

                    // Tolerance checks also run after rejected steps, so a bound that has shrunk
                    // below the argument tolerance ends the fit without a new acceptance.
                    optim_results.TerminationType = ConvergenceCriterion(actual_reduction, predicted_reduction, ratio_reduction, P5);

                    if (optim_results.TerminationType != TerminationType.Empty)
                        return SetOptimResults(distance_step_bound, actual_reduction, predicted_reduction, objective_function);

                    // Iteration limit and machine-precision checks come second; they run only when
                    // no tolerance test has fired.
                    optim_results.TerminationType = GetTerminationCriterion(actual_reduction, predicted_reduction, ratio_reduction, P5);

                    if (optim_results.TerminationType != TerminationType.Empty)
                        return SetOptimResults(distance_step_bound, actual_reduction, predicted_reduction, objective_function);
                }
            }
        }

        /// <summary>
        /// Returns x for the current bound, not negated, in original coefficient order. It tries
        /// the Gauss–Newton solution first; if that is too long, it brackets the damping parameter
        /// between lower and upper bounds and refines it by Newton steps, at most ten times, until
        /// the damped step length is within 10% of the bound.
        /// </summary>
        private double[] LevenbergMarquardtParameter(Vector qtf)
        {
            Vector qtf_clone = (Vector) qtf.Clone();
            double[] delta_coeff_qr = new double[qtf.Count];

            double lm_param_upper_bound;
            double lm_param_lower_bound;
            double [] diag_variable_scaling = new double[qr_factorization.QR.ColumnCount];

            // Rank is the position of the first near-zero diagonal of R; entries of Qᵀf from there
            // on are zeroed so the solve ignores directions the Jacobian cannot see.
            int rank = RankOfMatrix(qr_factorization.QR);

            for (int i = rank; i < qtf_clone.Count; i++) qtf_clone[i] = 0;

            // Undamped Gauss–Newton solution, mapped back from pivoted to original order.
            delta_coeff_qr = qr_factorization.UnravelPermutation(qr_factorization.SolveRxQtf(qtf_clone.ToArray(), rank));
            int iter_lm = 0;

            argument_norm = NormOfScaledArgument(variable_scaling.ToArray(), delta_coeff_qr);

            double argument_diff = argument_norm - step_bound;

            // Short enough steps need no damping: bound 2 and length 2.15 give difference 0.15 ≤
            // 0.2, so the parameter is set to 0 and the step returned.
            if (argument_diff <= desired_relative_err_argument_norm * step_bound)
            {
                if (iter_lm == 0) lm_param = 0;
                return delta_coeff_qr;
            }

            lm_param_lower_bound = LowerBoundOfLMParameter(rank, delta_coeff_qr);
            lm_param_upper_bound = UpperBoundOfLMParameter(qtf);

            // rule out very sharp peak
            lm_param = Math.Max(lm_param, lm_param_lower_bound);
            lm_param = Math.Min(lm_param, lm_param_upper_bound);

            // A zero start is replaced by gradient norm over step length; the gradient norm here
            // was just set by UpperBoundOfLMParameter.
            if (Math.Abs(lm_param) < EPSILON)
                lm_param = gradient_norm / argument_norm;

            while (true)
            {
                ++iter_lm;

                // Damping must be positive inside the iteration; it restarts at one thousandth of
                // the upper bound, or the smallest positive double if that is zero too.
                if (Math.Abs(lm_param) < EPSILON)
                    lm_param = Math.Max(double.Epsilon, 0.001 * lm_param_upper_bound);

                // Damped solve; it also writes the diagonal of the rotated triangular factor into
                // diag_variable_scaling, which the Newton correction reads.
                delta_coeff_qr = LevenbergMarquardtQRSolve(qtf, ref diag_variable_scaling);

                double [] scaled_delta_coeff = MultiplyVectorsElementwise(variable_scaling.ToArray(), delta_coeff_qr);

                argument_norm = NormOfScaledArgument(variable_scaling.ToArray(), delta_coeff_qr);

                double argument_diff_prev = argument_diff;

                argument_diff  = argument_norm - step_bound;
                
                // Stops when the length is within 10% of the bound, when the lower bound is zero
                // and the step is already shorter than the bound and still shrinking, or after ten
                // trials.
                if (Math.Abs(argument_diff) <= desired_relative_err_argument_norm * step_bound || 
                    (Math.Abs(lm_param_lower_bound) < EPSILON && argument_diff <= argument_diff_prev && argument_diff_prev < 0.0) || 
                    iter_lm == 10)
                    break;

                double parameter_step_by_newton_corr = LMParameterStepByNewtonCorrection(scaled_delta_coeff, diag_variable_scaling, argument_diff);

                // Step too long means the damping is too small, so it becomes the new lower bound;
                // too short makes it the new upper bound.
                if(argument_diff > 0)
                    lm_param_lower_bound = Math.Max(lm_param_lower_bound, lm_param);

                if(argument_diff < 0)
                    lm_param_upper_bound = Math.Min(lm_param_upper_bound, lm_param);

                // Newton update, never allowed to fall below the lower bound.
                lm_param = Math.Max(lm_param_lower_bound, lm_param + parameter_step_by_newton_corr);
            }

            if (iter_lm == 0)
                lm_param = 0.0;

            return delta_coeff_qr;
        }

        /// <summary>
        /// Newton correction for φ(λ) = ‖Dx‖ − Δ (the third argument is that difference). It builds
        /// q = D·(Dx)/‖Dx‖ in pivoted order, solves Sᵀy = q by forward substitution with S's
        /// diagonal in diag_variable_scaling and its off-diagonal in QR's strict lower triangle,
        /// and returns (φ/Δ)/‖y‖². Example: φ 0.5, Δ 2, ‖y‖ 0.5 gives 0.25/0.25 = 1.
        /// </summary>
        private double LMParameterStepByNewtonCorrection(double [] scaled_delta_coeff_qr, double [] diag_variable_scaling, double distance_step_bound)
        {
            double[]  delta_coeff_qr = new double[qr_factorization.QR.ColumnCount];
            double temp;

            for (int j = 0; j < qr_factorization.QR.ColumnCount; j++)
                delta_coeff_qr[j] = variable_scaling[qr_factorization.Permutation[j]]*(scaled_delta_coeff_qr[qr_factorization.Permutation[j]]/argument_norm);

            for (int j = 0; j < qr_factorization.QR.ColumnCount; j++)
            {
                delta_coeff_qr[j] = delta_coeff_qr[j]/diag_variable_scaling[j];
                temp = delta_coeff_qr[j];

                if (qr_factorization.QR.ColumnCount > j + 1)
                    for (int i = j + 1; i < qr_factorization.QR.ColumnCount; i++)
                        delta_coeff_qr[i] -= qr_factorization.QR[i,j] * temp;
            }

            temp = NormL2(delta_coeff_qr);

            double parameter_step_by_newton_corr  = (distance_step_bound / step_bound) / temp / temp;
            
            return parameter_step_by_newton_corr; 
        }

        /// <summary>
        /// Solves the damped least-squares system (JᵀJ + λDᵀD)x = Jᵀf from the existing
        /// factorization, without refactoring J. It copies R's upper triangle into the lower
        /// triangle as working storage, eliminates the rows √λ·D by Givens rotations, and
        /// back-substitutes. The upper triangle and diagonal of QR keep R, while its lower triangle
        /// is overwritten.
        /// </summary>
        private double[] LevenbergMarquardtQRSolve(Vector qtf, ref double[] diag_variable_scaling)
        {
            Vector qtf_clone = (Vector) qtf.Clone();
            double [] delta_coeff = new double[qr_factorization.QR.ColumnCount];
            double sqrt_lm_param = Math.Sqrt(lm_param);
            double[]  sqrt_lm_param_x_variable_scaling = MultiplyScalarToVector(sqrt_lm_param, variable_scaling.ToArray());

            // Mirrors R into the strict lower triangle; the rotations work on this copy, so R
            // above the diagonal stays available for later calls.
            for (int j = 0; j < qr_factorization.QR.ColumnCount; j++)
                for (int i = j; i < qr_factorization.QR.ColumnCount; i++)
                    qr_factorization.QR[i, j] = qr_factorization.QR[j, i];

            DiagonalElementEliminationByGivensRotations(qtf_clone, sqrt_lm_param_x_variable_scaling, ref diag_variable_scaling);

            delta_coeff  = qr_factorization.UnravelPermutation(SolveTriangularSystem(qtf_clone, diag_variable_scaling));

            return delta_coeff;
        }

        /// <summary>
        /// Back substitution for the rotated triangular factor: its diagonal comes from
        /// diag_variable_scaling and its element (j, i) from QR[i, j]. With two unknowns, z1 =
        /// b1/s11 and then z0 = (b0 − QR[1,0]·z1)/s00; components at or beyond the rank are set to
        /// zero first.
        /// </summary>
        private double[] SolveTriangularSystem(Vector qtf_clone, double[] diag_variable_scaling)
        {
            int rank = RankOfMatrix(qr_factorization.QR);

            for (int j = rank; j < qr_factorization.QR.ColumnCount; j++)
                qtf_clone[j] = 0;

            if (rank > 0)
            {
                for (int j = rank - 1; j >= 0; j--)
                {
                    double sum = 0.0;

                    if (rank > j)
                        for (int i = j + 1; i < rank; i++)
                            sum += qr_factorization.QR[i, j] * qtf_clone[i];

                    qtf_clone[j] = (qtf_clone[j] - sum) / diag_variable_scaling[j];
                }
            }

            return qtf_clone.ToArray();
        }

        /// <summary>
        /// For each column j with a nonzero damping entry, a new row holding √λ·D at position j is
        /// rotated into the triangular factor stored in QR's lower triangle, and the same rotations
        /// are applied to Qᵀf plus one extra component. The resulting diagonal goes to
        /// diag_variable_scaling, and R's own diagonal is put back.
        /// </summary>
        private void DiagonalElementEliminationByGivensRotations(Vector qtf_clone, double [] scaled_lm_param, ref double[] diag_variable_scaling)
        {
            // Snapshot of R's diagonal, restored at the end of each column because rank tests and
            // other methods expect R there.
            var R_temp              = (Matrix) qr_factorization.QR.Clone();

            for (int j = 0; j < qr_factorization.QR.ColumnCount; j++)
            {
                if (Math.Abs(scaled_lm_param[qr_factorization.Permutation[j]]) >= EPSILON)
                {
                    // Clears the working row from position j on, so each column starts a new
                    // damping row.
                    for (int i = j; i < qr_factorization.QR.ColumnCount; i++)
                        diag_variable_scaling[i] = 0.0;

                    diag_variable_scaling[j] = scaled_lm_param[qr_factorization.Permutation[j]];
                    double qtb = 0;

                    for (int k = j; k < qr_factorization.QR.ColumnCount; k++)
                    {
                        if (Math.Abs(diag_variable_scaling[k]) < EPSILON)
                            continue;

                        double cos = 0, sin=0;

                        // Rotation computed from a ratio no larger than 1 to avoid overflow. For
                        // diagonal 3 and row entry 4: t = 0.75, sin = 0.5/√(0.25+0.140625) = 0.8,
                        // cos = 0.6, new diagonal 0.6·3 + 0.8·4 = 5.
                        if (Math.Abs(qr_factorization.QR[k, k]) >= Math.Abs(diag_variable_scaling[k]))
                        {
                            double temp_var = diag_variable_scaling[k]/qr_factorization.QR[k, k];
                            cos = 0.5 / Math.Sqrt(0.25 + 0.25 * Math.Pow(temp_var, 2));
                            sin = cos * temp_var;
                        }
                        else
                        {
                            double temp_var = qr_factorization.QR[k, k]/diag_variable_scaling[k];
                            sin = 0.5 / Math.Sqrt(0.25 + 0.25 * Math.Pow(temp_var, 2));
                            cos = sin * temp_var;
                        }

                        qr_factorization.QR[k, k] = cos * qr_factorization.QR[k, k] + sin * diag_variable_scaling[k];

                        // Same rotation applied to the right-hand side component and the extra
                        // component that absorbs the damping row.
                        double temp_var_1 = cos * qtf_clone[k] + sin * qtb;

                        qtb = -(sin * qtf_clone[k]) + cos * qtb;

                        qtf_clone[k] = temp_var_1;

                        if (qr_factorization.QR.ColumnCount >= k + 1)
                        {
                            // Rotates the rest of column k, which holds row k of the factor
                            // transposed, against the working row.
                            for (int i = k + 1; i < qr_factorization.QR.ColumnCount; i++)
                            {
                                double temp = cos*qr_factorization.QR[i,k] + sin * diag_variable_scaling[i];
                                diag_variable_scaling[i] = -(sin*qr_factorization.QR[i,k]) + cos*diag_variable_scaling[i];
                                qr_factorization.QR[i,k]  = temp;
                            }
                        }
                    }
                }

                // New diagonal of the damped factor is kept aside while R's diagonal returns to
                // QR.
                diag_variable_scaling[j] = qr_factorization.QR[j, j];
                qr_factorization.QR[j, j]  = R_temp[j, j];
            }
        }

        /// <summary>
        /// Lower bound from the Newton step at zero damping, computed only when R has full rank,
        /// else 0. It forms q = D·(Dx)/‖Dx‖ in pivoted order, solves Rᵀy = q by forward
        /// substitution, and returns (‖Dx‖ − Δ)/Δ/‖y‖². Example: ‖Dx‖ 3, Δ 2, ‖y‖ 1 gives 0.5.
        /// </summary>
        private double LowerBoundOfLMParameter(int rank, double [] delta_coeff)
        {
            double lm_param_lower_bound = 0.0;
            double [] delta_coeff_temp = new double[qr_factorization.QR.ColumnCount];

            if (rank >= qr_factorization.QR.ColumnCount)
            {
                for (int j = 0; j < qr_factorization.QR.ColumnCount; j++)
                    delta_coeff_temp[j] = variable_scaling[qr_factorization.Permutation[j]]*(variable_scaling[qr_factorization.Permutation[j]]*delta_coeff[qr_factorization.Permutation[j]]/argument_norm);

                for (int j = 0; j < qr_factorization.QR.ColumnCount; j++)
                {
                    double sum_var = 0.0;

                    for (int i = 0; i < j; i++)
                        sum_var = sum_var + qr_factorization.QR[i,j]*delta_coeff_temp[i];

                    delta_coeff_temp[j] = (delta_coeff_temp[j] - sum_var)/qr_factorization.QR[j,j];
                }

                double arg_temp = NormL2(delta_coeff_temp);
                
                lm_param_lower_bound  = (argument_norm - step_bound) / step_bound / arg_temp / arg_temp;
            }

            return lm_param_lower_bound;
        }

        /// <summary>
        /// Upper bound ‖D⁻¹Rᵀ Qᵀf‖/Δ, the scaled gradient norm over the bound; as a side effect it
        /// stores that norm in gradient_norm.
        /// </summary>
        private double UpperBoundOfLMParameter(Vector qtf)
        {
            double lm_param_upper_bound;
            double [] delta_coeff_temp = new double[qr_factorization.QR.ColumnCount];
            double [] sum_temp = new double[qr_factorization.QR.ColumnCount];

            for (int j = 0; j < qr_factorization.QR.ColumnCount; j++)
            {
                sum_temp[j] = 0.0;

                for (int i = 0; i <= j; i++)
                    sum_temp[j]= sum_temp[j] + qr_factorization.QR[i, j]*qtf[i];

                delta_coeff_temp[j] = sum_temp[j] / variable_scaling[qr_factorization.Permutation[j]];
            }

            gradient_norm = NormL2(delta_coeff_temp);
            lm_param_upper_bound = gradient_norm / step_bound;

            if (Math.Abs(lm_param_upper_bound) < EPSILON)
                lm_param_upper_bound = double.Epsilon / Math.Min(step_bound, P1);

            return lm_param_upper_bound;
        }

        /// <summary>
        /// Copies the final diagnostics into the result object; ArgumentNorm receives the length of
        /// the last trial step rather than the coefficient norm.
        /// </summary>
        private OptimResults SetOptimResults(double scaled_delta_coeff_norm, double actual_reduction, double predicted_reduction, Vector objective_function)
        {
            optim_results.Iterations                 = iter_counter;
            optim_results.ArgumentNorm               = scaled_delta_coeff_norm;
            optim_results.FunctionNorm               = function_norm;
            optim_results.GradientNorm               = gradient_norm;
            optim_results.StepBoundToScaledArgumentNorm  = step_bound/scaled_coeff_norm;
            optim_results.LatestFunctionReduction    = actual_reduction;
            optim_results.LatestPredictedFunctionReduction = predicted_reduction;
            optim_results.ResidualVector             = objective_function.ToArray();

            return optim_results;
        }

        /// <summary>
        /// Function tolerance holds when both reductions are within tolerance and the ratio is at
        /// most 2 (0.5·ratio ≤ 1). Argument tolerance holds when the bound falls to tolerance times
        /// the scaled coefficient norm; both together give FunctionArgumentTolerance. If none fire,
        /// the existing value, Empty here, is returned.
        /// </summary>
        private TerminationType ConvergenceCriterion(double actual_reduction, double predicted_reduction, double ratio, double p5)
        {
            if (Math.Abs(actual_reduction) <= optim_params.ToleranceFunction && predicted_reduction <= optim_params.ToleranceFunction && (p5*ratio) <= 1)
                optim_results.TerminationType = TerminationType.FunctionTolerance;

            if (step_bound <= optim_params.ToleranceArgument * scaled_coeff_norm)
                optim_results.TerminationType = TerminationType.ArgumentTolerance;

            if (Math.Abs(actual_reduction) <= optim_params.ToleranceFunction && predicted_reduction <= optim_params.ToleranceFunction && (p5*ratio) <= 1 && optim_results.TerminationType == TerminationType.ArgumentTolerance)
                optim_results.TerminationType = TerminationType.FunctionArgumentTolerance;

            return optim_results.TerminationType;
        }

        /// <summary>
        /// Checks run in sequence and a later match overwrites an earlier one, so a
        /// machine-precision reason can replace MaxIterations; MaxIterationsExceeded stays true in
        /// that case, and Fit still reports it.
        /// </summary>
        private TerminationType GetTerminationCriterion(double actual_reduction, double predicted_reduction, double ratio, double p5)
        {
            // A MaxIterations of 0 never triggers this limit.
            if (iter_counter >= optim_params.MaxIterations && optim_params.MaxIterations > 0)
            {
                optim_results.Iterations = iter_counter;
                optim_results.MaxIterationsExceeded = true;
                optim_results.TerminationType = TerminationType.MaxIterations;
            }

            if (Math.Abs(actual_reduction) <= MACHINE_EPSILON && predicted_reduction <= MACHINE_EPSILON && (p5*ratio) <= 1)
                optim_results.TerminationType = TerminationType.ChangeInFunctionSmallerMachinePrecision;

            if (step_bound <= MACHINE_EPSILON * scaled_coeff_norm)
                optim_results.TerminationType = TerminationType.ChangeInArgumentSmallerMachinePrecision;

            if (gradient_norm <= MACHINE_EPSILON)
                optim_results.TerminationType = TerminationType.ChangeInGradientSmallerMachinePrecision;

            return optim_results.TerminationType;
        }

        private double NormOfScaledArgument(double [] variable_scaling, double [] delta_coeff)
        {
            double norm_scaled_coeff = NormL2(MultiplyVectorsElementwise(variable_scaling, delta_coeff));

            return norm_scaled_coeff;
        }

        private double NormOfScaledCoefficient(double [] variable_scaling, double [] coeff)
        {
            double norm_scaled_coeff = NormL2(MultiplyVectorsElementwise(variable_scaling, coeff));
            
            return norm_scaled_coeff;
        }

        /// <summary>
        /// For each pivoted column j it forms (RᵀQᵀf)_j/‖f‖ divided by the original column norm,
        /// the cosine between residual and column, and keeps the largest magnitude. Zero columns
        /// are skipped, and a residual of almost zero norm gives 0.
        /// </summary>
        private double NormOfScaledGradient(Vector qtf)
        {
            double gradient_norm = 0.0;

            if (Math.Abs(function_norm) >= EPSILON)
            {
                for (int j = 0; j < qr_factorization.QR.ColumnCount; j++)
                {
                    if (Math.Abs(qr_factorization.ColumnNorm[qr_factorization.Permutation[j]]) < EPSILON)
                        continue;

                    var sum_var = 0.0;

                    for (int i = 0; i <= j; i++)
                        sum_var = sum_var + qtf[i] / function_norm * qr_factorization.QR[i, j];

                    gradient_norm = Math.Max(gradient_norm, Math.Abs(sum_var / qr_factorization.ColumnNorm[qr_factorization.Permutation[j]]));
                }
            }

            return gradient_norm;
        }

        /// <summary>
        /// Ratio above 0.25: the bound becomes twice the step length and damping halves, but only
        /// if damping is zero or the ratio reaches 0.75. Otherwise a shrink factor μ is used: 0.5
        /// when the residual did not grow, else 0.5·d/(d + 0.5·actual) with directional derivative
        /// d, clamped to at least 0.1; the bound becomes μ·min(Δ, 10·step) and damping is divided
        /// by μ. Example: ratio 0.1, actual 0.05, Δ 2, step 1.5 gives bound 1 and doubled damping.
        /// </summary>
        private void UpdateStepBoundLMParameter(double ratio_reduction, double actual_reduction, double directional_derivative, 
                                                double function_norm_new, double [] delta_coeff_R, double delta_coeff_scaled_norm)
        {
            double factor = NormL2(delta_coeff_R) / function_norm;
            
            if (ratio_reduction > P25)
            {
                if (Math.Abs(lm_param) < EPSILON || ratio_reduction >= P75)
                {
                    step_bound = delta_coeff_scaled_norm / P5;
                    lm_param = P5*lm_param;
                }
            }
            else
            {
                if (actual_reduction >= 0.0)
                    factor = P5;

                if (actual_reduction < 0.0)
                    factor = P5 * directional_derivative / (directional_derivative + P5 * actual_reduction);

                // A residual that grew tenfold, or a tiny μ, forces the strongest shrink of 0.1.
                if ((P1 * function_norm_new >= function_norm) || (factor < P1))
                    factor = P1;

                step_bound = factor * Math.Min(step_bound, (delta_coeff_scaled_norm / P1));
                lm_param = lm_param / factor;
            }
        }

        /// <summary>
        /// Returns 0 when the predicted reduction is effectively zero, which counts as a rejection
        /// in the inner loop.
        /// </summary>
        private double RatioOfReduction(double actual_reduction, double predicted_reduction)
        {
            double ratio = 0;

            if (Math.Abs(predicted_reduction) >= EPSILON)
                ratio = actual_reduction/predicted_reduction;

            return ratio;
        }

        /// <summary>
        /// Slope of the model along the step, −((‖Rp‖/‖f‖)² + (√λ·‖Dp‖/‖f‖)²); used to pick the
        /// shrink factor when the residual grew.
        /// </summary>
        private double DirectionalDerivative(double [] delta_coeff_R, double delta_coeff_scaled_norm)
        {
            double directional_derivative = -(Math.Pow(NormL2(delta_coeff_R) / function_norm, 2) + Math.Pow(Math.Sqrt(lm_param)*delta_coeff_scaled_norm/function_norm, 2));
            
            return directional_derivative;
        }

        /// <summary>
        /// Predicted reduction (‖Rp‖/‖f‖)² + 2·(√λ·‖Dp‖/‖f‖)², since dividing by P5 doubles the
        /// damping term.
        /// </summary>
        private double PredictedReduction(double [] delta_coeff_R, double delta_coeff_scaled_norm)
        {
            double predicted_reduction = Math.Pow(NormL2(delta_coeff_R) / function_norm, 2) + Math.Pow(Math.Sqrt(lm_param)*delta_coeff_scaled_norm/function_norm, 2) / P5;

            return predicted_reduction;
        }

        /// <summary>
        /// Returns 1 − (new/old)² only if the new norm is below ten times the old; norms 2 → 1 give
        /// 0.75, while 2 → 25 gives −1.
        /// </summary>
        private double ActualReduction(double function_norm_new)
        {
            double reduction = -1;

            if ((P1 * function_norm_new) < function_norm)
                reduction = 1 - Math.Pow(function_norm_new / function_norm, 2);

            return reduction;
        }

        /// <summary>
        /// Index of the first diagonal element below EPSILON, or the column count when none is;
        /// diagonal (3, 1e-60, 2) gives rank 1. Needs at least as many rows as columns, which Fit's
        /// length check guarantees for Jacobians.
        /// </summary>
        private int RankOfMatrix(Matrix A)
        {
            int k = A.ColumnCount;

            for(int j=0; j<A.ColumnCount; j++)
                if (Math.Abs(A[j, j]) < EPSILON && k == A.ColumnCount)
                    k = j;

            return k;
        }


        // basis helper function

        private double NormL2(double[] vec)
        {
            // Sum of squares then square root; an empty vector gives 0.
            var norm = 0.0;

            for (int i = 0; i < vec.GetLength(0); i++)
                norm += Math.Pow(vec[i], 2);

            return Math.Sqrt(norm);
        }

        /// <summary>
        /// Throws on length mismatch instead of truncating to the shorter vector.
        /// </summary>
        private double[] MultiplyVectorsElementwise(double[] vec1, double[] vec2)
        {
            if (vec1.GetLength(0) != vec2.GetLength(0))
                throw new ArgumentException(Catalog.GetString("Element wise multiplication requires vectors of same length."));

            double[] result = new double[vec1.GetLength(0)];

            for (int i = 0; i < vec1.GetLength(0); i++)
                result[i] = vec1[i] * vec2[i];

            return result;
        }

        private double[] MultiplyScalarToVector(double scalar, double[] vec)
        {
            double[] result = new double[vec.GetLength(0)];

            for (int i = 0; i < vec.GetLength(0); i++)
                result[i] = scalar * vec[i];

            return result;
        }




        // inner classes
        public class JacobianMatrix : DenseMatrix
        {
            /// <summary>
            /// Central-difference step h: each derivative is (f(x + h/2) − f(x − h/2))/h, so for
            /// coefficient 1.0 the model is evaluated at 1 − 5e-9 and 1 + 5e-9.
            /// </summary>
            public double Step {get; set;} = 1e-8;

            private readonly DataSet ds;
            private readonly double [] x;
            private readonly FunctionVectorDelegateHandler function_vector_delegate;

            public delegate Vector FunctionVectorDelegateHandler(double[] coeff);


            /// <summary>
            /// Matrix has one row per data point and one column per coefficient, and is filled
            /// completely inside the constructor.
            /// </summary>
            public JacobianMatrix(DataSet ds, double [] x, FunctionVectorDelegateHandler function_vector_delegate) : base(ds.Count, x.Length)
            {
                this.ds = ds;
                this.x = x;
                this.function_vector_delegate = function_vector_delegate;

                ComputeMatrix();
            }

            private void ComputeMatrix()
            {
                for (int ix = 0; ix < x.Length; ix++)
                {
                    // Column ix costs two full evaluations of the residual function.
                    var partial_derivatives = PartialDerivatives(ix);

                    for (int iy = 0; iy < ds.Count; iy++)
                        this[iy, ix] = partial_derivatives[iy];
                }
            }

            private double [] PartialDerivatives(int ix)
            {
                var x_m = new double[x.Length];
                var x_p = new double[x.Length];

                // Both perturbed copies start equal to x; only entry ix is shifted, so the
                // caller's array is left unchanged.
                for (int i = 0; i < x.Length; i++)
                    x_p[i] = x_m[i] = x[i];

                x_m[ix] -= Step / 2.0;
                x_p[ix] += Step / 2.0;

                var f_m = function_vector_delegate(x_m).ToArray();
                var f_p = function_vector_delegate(x_p).ToArray();

                var partial_derivatives = new double[ds.Count];

                // The function must return at least ds.Count values, since only those rows are
                // read.
                for (int isc = 0; isc < ds.Count; isc++)
                    partial_derivatives[isc] = (f_p[isc] - f_m[isc]) / Step;

                return partial_derivatives;
            }
        }

        /// <summary>
        /// Subclasses must set InitCoefficients in their constructor, because Fit rejects null or
        /// empty coefficients. FitData holds the data being fitted; RefData, when set, replaces
        /// FitData's Y as the target of the residual.
        /// </summary>
        public abstract class BaseFit
        {
            // coefficients used for initial guess
            public double [] InitCoefficients {get; set;}

            // scaling vectors necessary for fitting algorithms based on interpolation of the measured data
            public DataSet FitData {get; set;}
            public DataSet RefData {get; set;}
            public double Direction {get; set;}

            // scaling vectors
            public double XShift {get; set;}
            public double YShift {get; set;}
            public double XScale {get; set;}
            public double YScale {get; set;}

            // abstract methods
            abstract public void NormalizeFitData();
            /// <summary>
            /// Maps fitted coefficients from normalized space back to the units of the original
            /// data; Fit calls it once at the end.
            /// </summary>
            abstract public double [] UnNormalizeCoefficients(double[] coeff);
            /// <summary>
            /// Model values for the given coefficients; one value per row of the target data is
            /// expected.
            /// </summary>
            abstract public Vector FunctionVector(double [] coeff);

            // objective function
            public virtual Vector ObjectiveFunc(double [] coeff)
            {
                // Residual is model minus target; its squared norm is what the optimizer
                // minimizes.
                Vector function_val = FunctionVector(coeff);
                Vector ref_val;

                if(RefData != null)
                    ref_val = new DenseVector(RefData.Y.ToArray());
                else
                    ref_val = new DenseVector(FitData.Y.ToArray());

                return (Vector) (function_val - ref_val);
            }

            /* constructors */
            protected BaseFit(DataSet fit_data, double direction)
            {
                this.FitData    = fit_data;
                this.RefData    = null;
                this.Direction  = direction;
            }
            protected BaseFit(DataSet fit_data, DataSet ref_data, double direction)
            {
                this.FitData    = fit_data;
                this.RefData    = ref_data;
                this.Direction  = direction;
            }
        }

        public class Match2DQuadraticLinearFit : BaseFit
        {
            /// <summary>
            /// Counts must match because the residual subtracts target values element by element
            /// from a vector of FitData's length.
            /// </summary>
            public Match2DQuadraticLinearFit(DataSet fit_data, DataSet ref_data, double direction) : base(fit_data, ref_data, direction)
            {
                if (fit_data.Count != ref_data.Count)
                    throw new ArgumentException(Catalog.GetString("Dimension of fit data and reference data must not be different."));

                // Offset 0 and scale 1 start the fit with the model equal to the unscaled
                // corrected data.
                InitCoefficients = new [] {  0.0, 0.0, 0.0, 0.0, 1.0};
            }

            /// <summary>
            /// The first three coefficients drive WavelengthCorrection on FitData; the result is
            /// interpolated at RefData's X and modelled as coeff[3] + coeff[4]·y.
            /// </summary>
            public override Vector FunctionVector(double [] coeff)
            {
                // the first three parameters are used to correct the fitting data
                var correction_coeff = new double[3];
                Array.Copy(coeff, 0, correction_coeff, 0, 3);

                var wls_corr        = new WavelengthCorrection(correction_coeff);
                DataSet corrected_data     = wls_corr.CorrectedSpectrum(FitData).Interpolate(RefData.X);

                // rest parameters are used for baseline and amplitude scaling
                var function_vector = new DenseVector(FitData.X.Count);

                for (int i = 0; i < FitData.X.Count; i++)
                    function_vector[i] = coeff[3] + coeff[4] * corrected_data.Y[i];

                return function_vector;
            }

            public override void NormalizeFitData() 
            {
                FitData *= Direction;
            }
            public override double [] UnNormalizeCoefficients(double [] coeff)
            {
                return coeff;
            }
        }
        
        public class Match2DQuadraticLinearSlopeFit : BaseFit
        {
            /// <summary>
            /// Same correction as Match2DQuadraticLinearFit, with an extra term linear in the
            /// interpolated X.
            /// </summary>
            public Match2DQuadraticLinearSlopeFit(DataSet fit_data, DataSet ref_data, double direction) : base(fit_data, ref_data, direction)
            {
                if (fit_data.Count != ref_data.Count)
                    throw new ArgumentException(Catalog.GetString("Dimension of fit data and reference data must not be different."));

                InitCoefficients = new [] {  0.0, 0.0, 0.0, 0.0, 1.0, 0.0};
            }

            /// <summary>
            /// Model coeff[3] + coeff[4]·y + coeff[5]·x on the corrected and interpolated data.
            /// </summary>
            public override Vector FunctionVector(double [] coeff)
            {
                // the first three parameters are used to correct the fitting data
                var correction_coeff = new double[3];
                Array.Copy(coeff, 0, correction_coeff, 0, 3);

                var wls_corr        = new WavelengthCorrection(correction_coeff);
                DataSet corrected_data     = wls_corr.CorrectedSpectrum(FitData).Interpolate(RefData.X);

                // rest parameters are used for baseline and amplitude scaling
                var function_vector = new DenseVector(FitData.X.Count);

                for (int i = 0; i < corrected_data.Count; i++)
                    function_vector[i] = coeff[3] + coeff[4] * corrected_data.Y[i] + coeff[5] * corrected_data.X[i];

                return function_vector;
            }

            public override void NormalizeFitData() 
            {
                FitData *= Direction;
            }
            public override double [] UnNormalizeCoefficients(double [] coeff)
            {
                return coeff;
            }
        }
        
        public class Match2DQuadraticQuadraticSlopeFit : BaseFit
        {
            public Match2DQuadraticQuadraticSlopeFit(DataSet fit_data, DataSet ref_data, double direction) : base(fit_data, ref_data, direction)
            {
                if (fit_data.Count != ref_data.Count)
                    throw new ArgumentException(Catalog.GetString("Dimension of fit data and reference data must not be different."));

                InitCoefficients = new [] {  0.0, 0.0, 0.0, 0.0, 1.0, 0.0, 0.0};
            }

            /// <summary>
            /// Model adds a y² term to the linear-slope variant: coeff[3] + coeff[4]·y +
            /// coeff[5]·y² + coeff[6]·x.
            /// </summary>
            public override Vector FunctionVector(double [] coeff)
            {
                // the first three parameters are used to correct the fitting data
                var correction_coeff = new double[3];
                Array.Copy(coeff, 0, correction_coeff, 0, 3);

                var wls_corr        = new WavelengthCorrection(correction_coeff);
                DataSet corrected_data     = wls_corr.CorrectedSpectrum(FitData).Interpolate(RefData.X);


                // rest parameters are used for baseline and amplitude scaling
                var function_vector = new DenseVector(FitData.X.Count);

                for (int i = 0; i < corrected_data.Count; i++)
                    function_vector[i] = coeff[3] + coeff[4] * corrected_data.Y[i] + coeff[5] * corrected_data.Y[i] * corrected_data.Y[i] + coeff[6] * corrected_data.X[i];

                return function_vector;
            }

            public override void NormalizeFitData() 
            {
                FitData *= Direction;
            }
            public override double [] UnNormalizeCoefficients(double [] coeff)
            {
                return coeff;
            }
        }

        public class MatchLinearFit : BaseFit
        {
            /// <summary>
            /// Plain offset-and-gain match with no interpolation, so both data sets must have the
            /// same length.
            /// </summary>
            public MatchLinearFit(DataSet fit_data, DataSet ref_data, double direction) : base(fit_data, ref_data, direction)
            {
                if (fit_data.Count != ref_data.Count)
                    throw new ArgumentException(Catalog.GetString("Dimension of fit data and reference data must not be different."));

                InitCoefficients = new [] {  0.0, 1.0};
            }

            /// <summary>
            /// Model coeff[0] + coeff[1]·y, compared point by point with RefData's Y.
            /// </summary>
            public override Vector FunctionVector(double [] coeff)
            {
                Vector function_vector = new DenseVector(FitData.X.Count);

                for (int i = 0; i < FitData.X.Count; i++)
                    function_vector[i] = coeff[0] + coeff[1] * FitData.Y[i];

                return function_vector;
            }

            public override void NormalizeFitData() 
            {
                FitData *= Direction;
            }
            public override double [] UnNormalizeCoefficients(double [] coeff)
            {
                return coeff;
            }
        }

        public class MscFit : BaseFit
        {
            /// <summary>
            /// Roles are swapped: the reference interpolated at the fit data's X becomes FitData,
            /// and the fit data becomes the target, so the fitted offset and gain map the reference
            /// onto the measured spectrum.
            /// </summary>
            public MscFit(DataSet fit_data, DataSet ref_data, double direction) : base(fit_data, ref_data, direction)
            {
                InitCoefficients = new [] {  0.0, 1.0};

                // interpolate the fit_data (ref data in class) to the wavelength values of the ref_data (fit data in class)
                // similar structure like MatchLinear, but we will interpolate the data in terms of labels. 
                FitData = ref_data.Interpolate(fit_data.X);
                RefData = fit_data;
                
            }

            public override Vector FunctionVector(double [] coeff)
            {
                Vector function_vector = new DenseVector(FitData.X.Count);

                for (int i = 0; i < FitData.X.Count; i++)
                    function_vector[i] = coeff[0] + coeff[1] * FitData.Y[i];

                return function_vector;
            }

            public override void NormalizeFitData() 
            {
                // Direction here applies to the interpolated reference, since that is what FitData
                // holds.
                FitData *= Direction;
            }
            public override double [] UnNormalizeCoefficients(double [] coeff)
            {
                return coeff;
            }
        }

        public class ParabolicFit : BaseFit
        {
            /// <summary>
            /// Model coeff[0] + coeff[1]·(x − coeff[2])², starting from vertex value 0, curvature 1
            /// and vertex at 0 in normalized units.
            /// </summary>
            public ParabolicFit(DataSet fit_data, double direction) : base(fit_data, direction)
            {
                InitCoefficients = new [] {  0.0, 1.0, 0.0};
            }

            public override Vector FunctionVector(double [] coeff)
            {
                Vector function_vector = new DenseVector(FitData.X.Count);

                for (int i = 0; i < FitData.X.Count; i++)
                    function_vector[i] = coeff[0] + coeff[1] * Math.Pow(FitData.X[i] - coeff[2], 2.0);

                return function_vector;
            }

            /// <summary>
            /// Applies Direction, shifts X by XMedian and Y by YMin, then scales Y by the
            /// reciprocal of YMax of the shifted data. All five values are stored because
            /// UnNormalizeCoefficients needs them.
            /// </summary>
            public override void NormalizeFitData() 
            {
                FitData *= Direction;

                XShift = FitData.XMedian();
                YShift = FitData.YMin();

                FitData    -= new DataSet.Operand(XShift, YShift);

                XScale = 1.0;
                YScale = 1.0/FitData.YMax();

                FitData    *= new DataSet.Operand(XScale, YScale);
            }
            /// <summary>
            /// Reverses the normalization in place: with YShift 2, YScale 0.25 and Direction 1, a
            /// fitted vertex value 0 maps back to 2 and curvature b maps to 4b; the vertex position
            /// gets XShift added back.
            /// </summary>
            public override double [] UnNormalizeCoefficients(double [] coeff)
            {
                coeff[0] = (coeff[0] / YScale + YShift) / Direction;
                coeff[1] = coeff[1] / YScale / Direction;
                coeff[2] = coeff[2] / XScale + XShift;

                return coeff;
            }
        }

        public class ProbeErrorCharacteristicFit : BaseFit
        {
            /// <summary>
            /// RefData is interpolated at FitData's X so both have matching rows; all-zero initial
            /// coefficients make Initialize fall back to a step bound of 100.
            /// </summary>
            public ProbeErrorCharacteristicFit(DataSet fit_data, DataSet ref_data, double direction) : base(fit_data, ref_data, direction)
            {
                InitCoefficients = new double[3];

                FitData = FitData;
                RefData = RefData.Interpolate(FitData.X);
            }

            /// <summary>
            /// Model coeff[0]·refY + coeff[1]·x + coeff[2] on the interpolated reference.
            /// </summary>
            public override Vector FunctionVector(double [] coeff)
            {
                Vector v1 = new DenseVector(RefData.Y.ToArray());
                var v2 = new DenseVector(RefData.Count);

                for (int i = 0; i < RefData.Count; i++)
                    v2[i] = RefData.X[i] * coeff[1] + coeff[2];

                var function_val = (Vector)(v1 * coeff[0]).Add(v2);

                return function_val;
            }

            /// <summary>
            /// Residual is data minus model, the reverse sign of the base class; the squared norm,
            /// and therefore the minimizer, is the same.
            /// </summary>
            public override Vector ObjectiveFunc(double [] coeff)
            {
                var function_vector = FunctionVector(coeff);

                return (Vector)(new DenseVector(FitData.Y.ToArray()) - function_vector);
            }

            public override void NormalizeFitData() 
            {
                FitData *= Direction;
            }
            public override double [] UnNormalizeCoefficients(double [] coeff)
            {
                return coeff;
            }
        }

        public class QuadraticFit : BaseFit
        {
            /// <summary>
            /// Quadratic in X, coeff[0] + coeff[1]·x + coeff[2]·x², starting from all zeros.
            /// </summary>
            public QuadraticFit(DataSet fit_data, double direction) : base(fit_data, direction)
            {
                InitCoefficients = new double[3];
            }

            public override Vector FunctionVector(double [] coeff)
            {
                var function_vector = new DenseVector(FitData.X.Count);

                for (int i = 0; i < FitData.X.Count; i++)
                    function_vector[i] = coeff[0] + coeff[1] * FitData.X[i] + coeff[2] * Math.Pow(FitData.X[i], 2.0);

                return function_vector;
            }

            public override void NormalizeFitData() 
            {
                FitData *= Direction;
            }
            /// <summary>
            /// Only Direction is undone, by dividing every coefficient by it in place.
            /// </summary>
            public override double [] UnNormalizeCoefficients(double [] coeff)
            {
                coeff[0] = coeff[0] / Direction;
                coeff[1] = coeff[1] / Direction;
                coeff[2] = coeff[2] / Direction;

                return coeff;
            }
        }

        /// <summary>
        /// Raised by Fit when the iteration limit is reached and WarnOnIterationExceeded is false.
        /// </summary>
        public class MaxIterationNumberException : Exception
        {
            public MaxIterationNumberException() { }
            public MaxIterationNumberException(String msg) : base(msg) { }  
            public MaxIterationNumberException(String msg, Exception inner) : base(msg, inner) { }
        }

        public class OptimParams
        {
            public int MaxIterations {get; set;}
            public bool WarnOnIterationExceeded {get; set;}
            public double ToleranceGradient {get; set;}
            public double ToleranceFunction {get; set;}
            public double ToleranceArgument {get; set;}

            /// <summary>
            /// With WarnOnIterationExceeded false, reaching 400 iterations throws rather than
            /// warning.
            /// </summary>
            public OptimParams()
            {
                this.MaxIterations = 400;
                this.WarnOnIterationExceeded = false;
                this.ToleranceGradient = 1e-10;
                this.ToleranceFunction = 1e-10;
                this.ToleranceArgument = 1e-10;
            }

            /// <summary>
            /// Stricter than Fit: zero values are rejected here, and WarnOnIterationExceeded keeps
            /// its default of false.
            /// </summary>
            public OptimParams(int max_iterations, double tol_gradient, double tol_function, double tol_argument)
            {
                this.MaxIterations = max_iterations;
                this.ToleranceGradient = tol_gradient;
                this.ToleranceFunction = tol_function;
                this.ToleranceArgument = tol_argument;

                if (MaxIterations <= 0 || ToleranceArgument <= 0.0 || ToleranceFunction <= 0.0 || ToleranceGradient <= 0.0)
                    throw new ArgumentException(Catalog.GetString("Optimization parameters have to be greater than zero."));
            }
        }

        public class OptimResults
        {
            public TerminationType TerminationType {get; internal set;}         // convergence flag

            public double [] Coefficients { get; internal set; }                // optimization result

            public int Iterations {get; internal set;}                          // number of iterations

            public bool MaxIterationsExceeded {get; internal set;}              // true, if maximum number of iterations has been reached before 
                                                                                // convergence of the optimization

            public double GradientNorm              {get; internal set;}        // gradient norm used to judge the quality of minimum of function to be optimized. Should be
                                                                                // close to zero.

            public double FunctionNorm              {get; internal set;}        // norm of the function to be optimized.

            public double ArgumentNorm              {get; internal set;}        // norm of the argument

            public double StepBoundToScaledArgumentNorm {get; internal set;}    // step bound relative to the scaled coefficient norm

            public double LatestFunctionReduction   {get; internal set;}        // latest reduction 

            public double LatestPredictedFunctionReduction {get; internal set;} // latest predicted reduction

            public double [] ResidualVector {get; internal set;}                // residual vector = function value - reference values

            public OptimResults(double[] initCoeff, TerminationType termination_type)
            {
                this.Coefficients  = initCoeff;
                this.TerminationType = termination_type;
            }
        }

        /// <summary>
        /// Empty (0) means the fit is still running; each of the other eight members names the test
        /// that ended it.
        /// </summary>
        public enum TerminationType
        {
            Empty = 0,
            GradientTolerance,
            FunctionTolerance,
            ArgumentTolerance,
            FunctionArgumentTolerance,
            MaxIterations,
            ChangeInFunctionSmallerMachinePrecision,
            ChangeInArgumentSmallerMachinePrecision,
            ChangeInGradientSmallerMachinePrecision
        }

        /// <summary>
        /// Householder QR with column pivoting in compact form: above the diagonal QR holds R, on
        /// and below it the Householder vectors, with R's diagonal kept in RDiagonal until QFvec
        /// swaps it in. Permutation[j] is the original column now at position j.
        /// </summary>
        public class QRFactorization
        {
            public Matrix QR {get; internal set;}

            public int [] Permutation   {get; private set;}

            public double[] ColumnNorm  {get;} // 2-norm of i-th column of jacobian matrix

            public double[] RDiagonal   {get; set;}   // diagonal of the matrix encoding the QR Factorization

            public QRFactorization(Matrix a)
            {
                // Works on a copy, so the Jacobian passed in is not changed by the factorization.
                this.QR = (Matrix) a.Clone();

                this.ColumnNorm    = new double[QR.ColumnCount];
                this.RDiagonal     = new double[QR.ColumnCount];
                this.Permutation   = new int[QR.ColumnCount];

                for (int j = 0; j < QR.ColumnCount; j++)
                {
                    this.Permutation[j]  = j;

                    this.ColumnNorm[j]     = this.NormL2((Vector) QR.Column(j));
                }

                // RDiagonal starts as the full column norms and is used as partial column norms
                // for pivoting until each column's R diagonal is stored.
                this.RDiagonal = (double[]) this.ColumnNorm.Clone();

                QRFactorizationColumnPivoting();
            }

            private void QRFactorizationColumnPivoting()
            {
                // Each step moves the remaining column with the largest partial norm into position
                // i, then reflects it to zero below the diagonal.
                for (int i = 0; i < Math.Min(QR.RowCount, QR.ColumnCount); i++)
                {
                    int idx_largest_col_norm = FindIndexOfMaxElement(RDiagonal, i);

                    if (idx_largest_col_norm != i)
                    {
                        this.QR = ExchangeColumnVectors(QR, idx_largest_col_norm, i);
                        this.Permutation = ExchangeArrayElements(Permutation, idx_largest_col_norm, i);
                        // The swapped-out column keeps its partial norm at its new index.
                        this.RDiagonal[idx_largest_col_norm] = this.RDiagonal[i];
                    }

                    double column_norm_subdiag = 0.0;

                    for (int j = i; j < QR.RowCount; j++)
                        column_norm_subdiag += QR[j, i] * QR[j, i];

                    column_norm_subdiag = Math.Sqrt(column_norm_subdiag);

                    HouseholderTransformation(i, ref column_norm_subdiag);

                    UpdateNorm(i, column_norm_subdiag);

                    // R's diagonal entry is the negated signed subcolumn norm left by
                    // HouseholderTransformation.
                    this.RDiagonal[i] = -column_norm_subdiag;
                }
            }

            /// <summary>
            /// Downdates partial norms of the columns right of i after the reflection: norm 5 with
            /// a new row-i entry of 3 becomes 4. When the ratio of new to old norm has shrunk so
            /// far that 0.05·ratio² ≤ 5e-16, the norm is recomputed from rows below i to avoid
            /// cancellation.
            /// </summary>
            private void UpdateNorm(int no, double column_norm_subdiag)
            {
                int i = no;

                if (QR.RowCount >= i + 1)
                {
                    if (Math.Abs(column_norm_subdiag) >= EPSILON)
                    {
                        for (int j = i + 1; j < QR.ColumnCount; j++)
                        {
                            if (Math.Abs(RDiagonal[j]) >= EPSILON)
                            {
                                double temp = this.RDiagonal[j];
                                double temp2 = QR[i, j] / this.RDiagonal[j];

                                RDiagonal[j] = RDiagonal[j] * Math.Sqrt(Math.Max(0.0, 1.0 - temp2 * temp2));

                                if (0.05 * Math.Pow((RDiagonal[j] / temp), 2) <= MACHINE_EPSILON)
                                {
                                    temp2 = 0.0;

                                    for (int jj = i + 1; jj < QR.RowCount; jj++)
                                        temp2 = temp2 + QR[jj, j] * QR[jj, j];

                                    this.RDiagonal[j] = Math.Sqrt(temp2);
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Reflects column i so it becomes zero below the diagonal. The subcolumn is divided by
            /// a norm carrying QR[i,i]'s sign, then 1 is added to the leading entry, which avoids
            /// cancellation. Columns to the right are updated with I − v·vᵀ/v_i; a zero subcolumn
            /// is left unchanged.
            /// </summary>
            private void HouseholderTransformation(int householder_count, ref double column_norm_subdiag)
            {
                if (Math.Abs(column_norm_subdiag) >= EPSILON)
                {
                    if (QR[householder_count, householder_count] < 0)
                        column_norm_subdiag = -column_norm_subdiag;

                    for (int i = householder_count; i < QR.RowCount; i++)
                        QR[i, householder_count] = (1.0 / column_norm_subdiag) * QR[i, householder_count];

                    QR[householder_count, householder_count] += 1;

                    for (int j = householder_count + 1; j < QR.ColumnCount; j++)
                    {
                        double scaled_vec_elem_permut_matrix = 0.0;

                        for (int i = householder_count; i < QR.RowCount; i++)
                            scaled_vec_elem_permut_matrix = scaled_vec_elem_permut_matrix + QR[i, householder_count] * QR[i, j];

                        scaled_vec_elem_permut_matrix = scaled_vec_elem_permut_matrix / QR[householder_count, householder_count];

                        for (int i = householder_count; i < QR.RowCount; i++)
                            QR[i, j] = QR[i, j] - scaled_vec_elem_permut_matrix * QR[i, householder_count];
                    }
                }
            }

            /// <summary>
            /// Applies the stored reflections to f and returns the first n entries of Qᵀf. It also
            /// writes RDiagonal into QR's diagonal after using each leading Householder entry, so
            /// it can run only once per factorization and must run before methods that read R.
            /// </summary>
            public Vector QFvec(Vector fvec)
            {
                var qtf = DenseVector.Create(QR.ColumnCount, 0.0);
                var qtf_clone = (Vector) fvec.Clone();

                for (int j = 0; j < QR.ColumnCount; j++)
                {
                    if (Math.Abs(QR[j, j]) >= EPSILON)
                    {
                        var sum = 0.0;

                        for (int i = j; i < QR.RowCount; i++)
                            sum = sum + QR[i, j] * qtf_clone[i];

                        sum = -sum / QR[j, j];

                        for (int i = j; i < QR.RowCount; i++)
                            qtf_clone[i] = qtf_clone[i] + QR[i, j] * sum;

                        QR[j, j] = RDiagonal[j];
                    }

                    qtf[j] = qtf_clone[j];
                }

                return qtf;
            }

            /// <summary>
            /// Column-oriented back substitution R·x = b over the first rank rows, overwriting the
            /// passed array. For 2×2: x1 = b1/R11, then x0 = (b0 − R01·x1)/R00.
            /// </summary>
            public double[] SolveRxQtf(double[] qtf, int rank)
            {
                if (rank > 0)
                {
                    for (int j = rank - 1; j >= 0; j--)
                    {
                        qtf[j] = qtf[j] / this.QR[j, j];
                        double temp = qtf[j];

                        if (j - 1 >= 0)
                            for (int i = 0; i <= (j - 1); i++)
                                qtf[i] = qtf[i] - QR[i, j] * temp;
                    }
                }

                return qtf;
            }

            /// <summary>
            /// Computes R·Pᵀv: entry i sums R[i,j]·v[Permutation[j]] for j ≥ i, so the input is in
            /// original order and the output in pivoted order.
            /// </summary>
            public double [] MultiplyUpperTriangularMatrixRToVector(double [] vec)
            {
                double [] result = new double[vec.GetLength(0)];

                for (int j = 0; j < QR.ColumnCount; j++)
                {
                    result[j] = 0;

                    for (int i = 0; i <= j; i++)
                        result[i] += QR[i, j] * vec[Permutation[j]];
                }

                return result;
            }

            public double NormL2(Vector vec)
            {
                double norm = 0;

                for (int i = 0; i < vec.Count; i++)
                    norm += (vec[i] * vec[i]);

                return Math.Sqrt(norm);
            }

            /// <summary>
            /// Maps a pivoted vector back to original order: Permutation (2, 0, 1) and input (a, b,
            /// c) give (b, c, a).
            /// </summary>
            public double [] UnravelPermutation(double [] vec)
            {
                var ret_vec = new double[vec.Length];

                for (int i = 0; i < vec.Length; i++)
                    ret_vec[Permutation[i]] = vec[i];

                return ret_vec;
            }

            // helper methods
            private int FindIndexOfMaxElement(double [] a, int idx_start)
            {
                // Ties keep the earliest index, so no swap happens when column i already has the
                // largest norm.
                int max_idx = idx_start;

                if (idx_start <= a.GetLength(0))
                    for (int i = idx_start; i < a.GetLength(0); i++)
                        if (a[i] > a[max_idx])
                            max_idx = i;

                return max_idx;
            }

            /// <summary>
            /// Swaps the columns in place and returns the same matrix.
            /// </summary>
            private Matrix ExchangeColumnVectors(Matrix jacobian, int coli, int colj)
            {
                var col = (Vector) jacobian.Column(coli);
                jacobian.SetColumn(coli, jacobian.Column(colj));
                jacobian.SetColumn(colj, col);

                return jacobian;
            }

            private int[] ExchangeArrayElements(int[] a, int elemi, int elemj)
            {
                int h       = a[elemi];
                a[elemi]    = a[elemj];
                a[elemj]    = h;

                return a;
            }
        }
    }
}
