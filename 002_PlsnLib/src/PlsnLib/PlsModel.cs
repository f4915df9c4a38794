/*
 * Wraps a partial least squares model read from a template. It can run calibration through an R
 * package via R.NET, predict properties for spectra with the stored linear coefficients, derive
 * per-sample diagnostics and uncertainty intervals, and validate against a loaded sample set.
 * AddSampleSet must run first: DataPreparation writes the preprocessed data to TempDirPath, and
 * Calibrate passes that directory to R and then deletes it. Each prediction preprocesses the
 * spectrum, applies Bs/B0s and the correction slope and bias, optionally clamps to the prediction
 * limits, then adds uncertainty, bounds, leverage, neighbourhood distance and residual
 * diagnostics. Validate reuses the same prediction path without clamping and reduces the residuals
 * to performance statistics.
 */
using MathNet.Numerics.LinearRegression;
using Obrinex.Common;
using Obrinex.Common.LogWriter;
using Obrinex.Unix;
using Obrinex.Spectroscopy;
using Obrinex.Spectroscopy.Method;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using RDotNet;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using DoubleMatrix = MathNet.Numerics.LinearAlgebra.Double.Matrix;
using DoubleVector = MathNet.Numerics.LinearAlgebra.Double.Vector;

namespace Obrinex.PlsnLib;

public abstract class PlsModel: IPlsModel, IChemometryCalc
{
    protected const double TOLERANCE = 5e-16;

    /// <summary>
    /// Called at the end of AddSampleSet, after the sample set has been built and found to contain
    /// properties, so a derived model can check those properties against itself.
    /// </summary>
    public abstract void CheckProperties();


	/// <summary>
	/// Get-only, so the reflective copy in IChemometryCalc.SetModelData skips it (CanWrite is
	/// false); it keeps the value set in the constructor.
	/// </summary>
	public string RCalibrationCall { get; }
    public string Version { get; set; }
	public int PlsDimension { get; set; }
	public int MaxPlsDimension { get; set; }
	public PlsAlgorithmType Algorithm { get; set;}
	/// <summary>
	/// Its count fixes the width of the 1 x N row built for every projection, so each preprocessed
	/// DataSet.Y must have exactly this many values.
	/// </summary>
	public System.Collections.Generic.List<double> Wavelengths { get; set; }
	public PlsPreprocessingType Preprocessing { get; set; }
	public bool UseCustomOutlierThreshold { get; set; }
	public bool OptimiseComplexity { get; set; }
	public bool CalcPdfBasedPredictionInterval { get; set; }
	public bool KeepTempFiles { get; set; }

    public string Identifier { get; private set; }
	public DateTime CreationTime { get; private set; }
	public SubstanceType SubstanceType { get; private set; }
	public string PlsVersion { get; private set; }
	public List<string> PropertyNames { get; private set; }
	public List<string> PropertyUnits { get; private set; }
	public SgFilterInfo SgFilter { get; private set; }
	public SampleRepresentativeType SampleRepresentative { get; protected set; }

	/// <summary>
	/// One pair per property in PropertyNames order: [0] is the lower limit and [1] the upper
	/// limit, used by GetResponse for clamping.
	/// </summary>
	public List<double[]> PredictionLimit { get; private set; }
	public PlsModelType ModelType { get; private set; }
	public PlsCrossValidationType CrossValidation { get; private set; }
	public int[] NSegments{ get; private set; }
	public int NRepetitions { get; private set; }
	/// <summary>
	/// Applied after the regression as response * slope + bias, one entry per property; these lists
	/// are turned into 1 x property-count matrices, so their length must match PropertyNames.Count.
	/// </summary>
	public List<double> CorrSlope { get; private set; }
	public List<double> CorrBias { get; private set; }
	public double TOutlierThreshold { get; private set; }
	public double DOutlierThreshold { get; private set; }
	public double HOutlierThreshold { get; private set; }
	public double SOutlierThreshold { get; private set; }
	public string RPackage { get; private set; }
	public string TemplateFilePath { get; protected set; }
	public string TempDirPath { get; protected set; }

	public bool IsOutlierThresholdComplete { get; private set; }
	public bool HasPredictionLimit { get; private set; }
	public bool AllowOptimizeComplexity { get; protected set; }
	public bool HasPdfPredIntervalPrerequisites { get; private set; }
	public bool IsCalibrated { get; private set; }


	public PlsSampleSet PlsSampleSet { get; protected set; }

    protected CultureInfo Culture { get; set; }
	protected CultureInfo TemplateCulture { get; private set; }
	protected PlsResponses PlsResponses { get; set; }
	/// <summary>
	/// Indexed by PLS dimension, with index 0 used when PlsDimension is 0. Each matrix has one row
	/// per property and one column per wavelength, because x (1 x W) times its transpose gives one
	/// value per property. B0s holds the matching intercepts.
	/// </summary>
	protected List <DoubleMatrix> Bs { get; set; }
    protected List<DoubleVector> B0s { get; set; }
    /// <summary>
    /// Rows align with wavelengths; only the first PlsDimension columns are used, both to compute
    /// scores and to rebuild a spectrum from them.
    /// </summary>
    protected DoubleMatrix ProjectionMatrix { get; set; }
	/// <summary>
	/// Calibration scores, one row per observation; NeighborhoodH reads the first NObs rows and
	/// first PlsDimension columns.
	/// </summary>
	protected DoubleMatrix ScoreValues { get; set; }
	protected DoubleMatrix XMeans { get; set; }
    protected DoubleMatrix YMeans { get; set; }
	/// <summary>
	/// Indexed by PLS dimension minus one, each vector holding one calibration sum of squared
	/// errors per property; SseLoo pairs with it in the pdf-based uncertainty.
	/// </summary>
	protected List<DoubleVector> SseCal { get; set; }
	/// <summary>
	/// Only the top-left PlsDimension x PlsDimension block is used, as the metric in the leverage
	/// and neighbourhood distances.
	/// </summary>
	protected DoubleMatrix TTinv { get; set; }
	protected DoubleVector MinProperty { get; set; }
	protected DoubleVector MaxProperty { get; set; }
	/// <summary>
	/// MeanLeverage and MeanSre divide the per-sample leverage and SRE to give the normalised
	/// values compared with the H and S thresholds.
	/// </summary>
	protected double MeanLeverage { get; set; }
	protected double MaxLeverage { get; set; }
	protected double MeanSre { get; set; }
	protected List<DoubleVector> SseLoo { get; set; }
	protected int NObs { get; set; }

	/// <summary>
	/// Model from a read template: the template's members under the model's names
	/// </summary>
	protected PlsModel(Template template, CultureInfo culture)
	{
		// Reference-type members (lists, matrices, vectors) are assigned rather than cloned, so
		// the model and the template share them.
		this.Culture = culture;
		this.TemplateCulture = template.TemplateCulture;
		this.TemplateFilePath = template.FileName;
		this.RCalibrationCall = "PlsCalibration";

		this.Version = template.PlsVersion;
		this.PlsVersion = template.PlsVersion;
		this.CreationTime = template.CreationTime;
		this.Identifier = template.Identifier;
		this.SubstanceType = template.SubstanceType;
		this.Wavelengths = template.Wavelengths;
		this.Preprocessing = template.Preprocessor;
		this.SgFilter = template.SgFilter;
		this.SampleRepresentative = template.SampleRepresentative;
		this.CorrSlope = template.CorrectionSlopes;
		this.CorrBias = template.CorrectionBiases;
		this.PropertyNames = template.PropertyNames;
		this.PropertyUnits = template.PropertyUnits;
		this.PredictionLimit = template.PredictionLimits;
		this.Algorithm = template.Algorithm;
		// Chosen from the enum name's prefix, checked in order: a name starting "PLSDA" gives
		// PlsDa, one starting "PLS2" gives Pls2, and any other name falls back to Pls1.
		this.ModelType = this.Algorithm.ToString().StartsWith("PLSDA") ? PlsModelType.PlsDa : this.Algorithm.ToString().StartsWith("PLS2") ? PlsModelType.Pls2 : PlsModelType.Pls1;
		this.CrossValidation = template.CrossValidation;
		this.NSegments = template.SegmentCounts;
		this.NRepetitions = template.RepetitionCounts;
		this.TOutlierThreshold = template.TOutlierThreshold;
		this.DOutlierThreshold = template.DOutlierThreshold;
		this.HOutlierThreshold = template.HOutlierThreshold;
		this.SOutlierThreshold = template.SOutlierThreshold;
		this.RPackage = template.RPackage;
		this.PlsDimension = template.PlsDimension;
		this.MaxPlsDimension = template.MaxPlsDimension;
		this.IsOutlierThresholdComplete = template.IsOutlierThresholdComplete;
		this.IsCalibrated = template.IsCalibrated;
		this.HasPredictionLimit = template.HasPredictionLimit;
		this.HasPdfPredIntervalPrerequisites = template.HasPdfPredictionIntervalPrerequisites;

		this.Bs = template.Bs;
		this.B0s = template.B0s;
		this.ProjectionMatrix = template.PMatrix;
		this.ScoreValues = template.ScoreMatrix;
		this.XMeans = template.XMeansMatrix;
		this.YMeans = template.YMeansMatrix;
		this.SseCal = template.SseCalibrationValues;
		this.TTinv = template.TtInv;
		this.MinProperty = template.MinProperty;
		this.MaxProperty = template.MaxProperty;
		this.MeanLeverage = template.MeanLeverage;
		this.MaxLeverage = template.MaxLeverage;
		this.MeanSre = template.MeanSre;
		this.SseLoo = template.SseLooValues;
		this.NObs = template.NoObservationsCount;
	}

	#region public functions

	/// <summary>
	/// settext model data
	/// </summary>

	public static PlsModel SetModelData(string model_data)
	{
		// Splits on '\n' only, so text with CRLF endings reaches the template reader with a
		// trailing '\r' on each line.
		return new Template().ReadFromLines(model_data.Split('\n').ToList());
	}

	/// <summary>
	/// Parses into a new model, then copies every writable instance property declared on PlsModel,
	/// public or not (private setters count as writable), onto this instance. Get-only properties
	/// are not copied, and neither are properties that only derived classes declare.
	/// </summary>
	void IChemometryCalc.SetModelData(string model_data)
	{
		var model = PlsModel.SetModelData(model_data);

		foreach (var property in typeof(PlsModel).GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(p => p.CanWrite))
		{
			property.SetValue(this, property.GetValue(model));
		}
	}

	/// <summary>
    /// read Sample Data
    /// </summary>
	public void AddSampleSet(List<FileInfo> files, PropertyList property_list, string file_name_regex)
	{

		// Builds the sample set with this model's sample representative; a set without properties
		// is rejected before CheckProperties runs.
		this.PlsSampleSet = new PlsSampleSet(files, property_list, this.SampleRepresentative, file_name_regex);

		if ( ! this.PlsSampleSet.ContainsProperties)
			throw (new Exception (Catalog.GetString ("Incomplete data set. Properties missing.")));

		this.CheckProperties();
	}
	/// <summary>
	/// Needs PlsSampleSet from AddSampleSet. The CSV writer returns the directory it wrote to; that
	/// becomes TempDirPath, the properties are written beside it, and Calibrate later hands that
	/// path to R. Both writers use the invariant culture so R reads numbers with a '.' decimal
	/// point.
	/// </summary>
	public void DataPreparation()
	{
		this.TempDirPath = this.PlsSampleSet.WritePlainCsv(CultureInfo.InvariantCulture, this.Preprocessing, this.Wavelengths, this.SgFilter);
		this.PlsSampleSet.WriteProperties(this.TempDirPath, CultureInfo.InvariantCulture);
	}

	public void SaveMeanSpectra(string output_dir, CultureInfo culture)
	{
		// Uses the model identifier and the same preprocessing, wavelength grid and filter as
		// prediction, so the saved means match what the model sees.
		this.PlsSampleSet.SaveMeanSpectra(output_dir, this.Identifier, this.Preprocessing, this.Wavelengths, this.SgFilter);
	}

	/// <summary>
	/// Start Calibration in R
	/// </summary>
	public virtual string Calibrate(string out_dir, REngine engine, int thread_count, bool quiet, bool debug, int seed)
	{
		// Argument order must match the R function's parameters. Booleans are rendered as quoted
		// strings, so true becomes 'TRUE'; the thread count is quoted too, while the seed is
		// passed as a bare number. Paths are escaped, and out_dir is made absolute first.
		var call = $"{this.RCalibrationCall}('{EscapeRString(this.TempDirPath)}', '{EscapeRString(this.TemplateFilePath)}', '{EscapeRString(Path.GetFullPath(out_dir))}', '{this.OptimiseComplexity.ToString().ToUpper()}', '{this.CalcPdfBasedPredictionInterval.ToString().ToUpper()}', '{thread_count}', '{this.UseCustomOutlierThreshold.ToString().ToUpper()}', '{quiet.ToString().ToUpper()}', '{debug.ToString().ToUpper()}', {seed})";

		// The package has to be loaded before the calibration function it provides can be
		// evaluated.
		engine.Evaluate($"library('{EscapeRString(this.RPackage)}')");
		var r = engine.Evaluate(call).AsCharacter();
		// The R function returns a character vector whose first element is "0" on success. Any
		// other value removes the temp directory (unless KeepTempFiles) and is reported in the
		// exception.
		if (r[0] != "0")
        {
			this.DeleteTempDir();
			throw new EvaluationException(string.Format(Catalog.GetString("REngine aborted. '{0}'. See plscalibrationlib.rlog for more information."), r[0]));
        }

		// After success, R memory is reclaimed and the temp directory removed; the returned call
		// string shows exactly what was run.
		engine.ForceGarbageCollection();
		this.DeleteTempDir();
		return call;
	}

	/// <summary>
	/// Backslashes are doubled before quotes are escaped; the reverse order would double the
	/// backslash added for each quote. For example C:\a'b becomes C:\\a\'b, and null becomes an
	/// empty R string.
	/// </summary>
	private static string EscapeRString(string value)
	{
		if (value == null)
			return string.Empty;

		return value.Replace("\\", "\\\\").Replace("'", "\\'");
	}

	private void DeleteTempDir()
	{
		// Only removes the directory when it exists and KeepTempFiles is false, so it can be
		// called on both the failure and success paths of Calibrate.
		if (Directory.Exists (this.TempDirPath) && !KeepTempFiles) {
			Directory.Delete (this.TempDirPath, recursive: true);
		}
	}

	/// <summary>
	/// Null input gives null. The single spectrum is keyed by its Id, and each response is paired
	/// with PropertyUnits by a running index, so units follow the order in which properties were
	/// added to the response.
	/// </summary>
	public PlsResult GetPlsPredictionResult(Spectrum spectrum)
	{
		if (spectrum == null)
			return null;

		PlsResponses response = this.Predict (new Dictionary<string, Spectrum> { { spectrum.Id, spectrum } });

		PlsResult pls_result = new PlsResult(spectrum);

		int p = 0;
		foreach (var kvp in response.SampleResponses)
		{
			foreach (var r in kvp.Value.PropertyResponses)
			{
				pls_result.Add(new PlsConcentration(r.Key, this.PropertyUnits[p], r.Value));
				p++;
			}
		} 

		return pls_result;
	}
	public PlsResponses Predict(string id, Spectrum spectrum)
	{
		return this.Predict(new Dictionary<string, Spectrum> { { id, spectrum } });
	}


	/// <summary>
	/// Predict a value based on the selected plsModel
	/// </summary>
	public virtual PlsResponses Predict (Dictionary<string, Spectrum> spectra)
	{
		
		// A new response set replaces the stored one on every call, so PlsResponses only holds the
		// latest batch.
		this.PlsResponses = new PlsResponses { PropertyNames = this.PropertyNames, Units = this.PropertyUnits, ModelType=this.ModelType };
		int cnt = 0;
		foreach (var spec in spectra)
		{
			// The progress spinner is shown only for batches of more than one spectrum.
			if (spectra.Count > 1)
				ConsoleSpinner.Turn(cnt++, spectra.Count - 1);

			var resp = this.Predict(spec.Value, do_preprocessing : true, set_permissible_interval : true);

			// Keys are stripped of directory and extension; two keys that reduce to the same name
			// make Dictionary.Add throw.
			this.PlsResponses.SampleResponses.Add(Path.GetFileNameWithoutExtension(spec.Key), resp);
		}
		// Set whenever the template has the prerequisites, even if CalcPdfBasedPredictionInterval
		// is off and the naive interval was used.
		if(this.HasPdfPredIntervalPrerequisites) {
			this.PlsResponses.HasPdfBasedPredictionInterval = true;
		}
		return this.PlsResponses;
	}

	/// <summary>
	/// calculate Response Values
	/// </summary>
	public virtual PlsResponses.Response Predict (Spectrum spectrum, bool do_preprocessing, bool set_permissible_interval)
	{
		DataSet ds;

		// Without preprocessing, the absorbance is used as-is and must already lie on the model's
		// wavelength grid.
		if (do_preprocessing)
			ds = PlsSampleSet.Preprocess (spectrum, this.Preprocessing, this.Wavelengths, this.SgFilter);
		else
			ds = spectrum.Absorbance;

		// GetResponse clamps this array in place when limits apply, so the lower and upper bounds
		// below are centred on the clamped values.
		var property_response = this.Predict (ds);
		var response = this.GetResponse (property_response, set_permissible_interval);
		
		// skip calculation of higher order properties for empty models
		if (this.PlsDimension == 0)
			return response;
		
		// The pdf-based interval needs both the template's prerequisites and the caller's flag;
		// otherwise the naive degrees of freedom are used.
		if(this.HasPdfPredIntervalPrerequisites && this.CalcPdfBasedPredictionInterval) {
			response.PredictionUncertainty = this.GetPredictionUncertaintyWithPdfAsDof(ds);
		}
		else {
			response.PredictionUncertainty = this.PredictionUncertaintyWithNaiveDof(ds);
		}
		response.LowerBoundPrediction = this.GetLowerBoundPrediction(response, property_response);
		response.UpperBoundPrediction = this.GetUpperBoundPrediction(response, property_response);
		response.NeighborhoodH = this.NeighborhoodH(ds);
		response.Leverage = this.GetLeverage (ds);
		// Example: leverage 0.3 with MeanLeverage 0.1 gives 3.0, which is an outlier when
		// HOutlierThreshold is 2.5.
		response.LeverageNormalized = response.Leverage / this.MeanLeverage;
		response.IsLeverageOutlier = IsOutlier (response.LeverageNormalized, this.HOutlierThreshold);
		response.Sre = this.GetSre (ds);
		response.SreNormalized = response.Sre / this.MeanSre;
		response.IsSreOutlier = IsOutlier (response.SreNormalized, this.SOutlierThreshold);

		return response;
	}
	/// <summary>
	/// Strictly greater: a value equal to the limit is not an outlier, and NaN never is, since
	/// every comparison with it is false.
	/// </summary>
	private static bool IsOutlier(double value, double limit)
	{
		if (value > limit)
			return true;
		
		return false;
	}

	/// <summary>
	/// Calculate for each selected Property a responseValue
	/// </summary>
	public virtual double[] Predict (DataSet ds)//uses absorption data -> preprocessed
	{
		// Computes x·Bᵀ + b0 for the current dimension, then multiplies by the correction slope
		// and adds the correction bias per property. Example with one property: x·Bᵀ = 2.0, b0 =
		// 0.5, slope 1.1, bias -0.2 gives 2.5 × 1.1 - 0.2 = 2.55.
		var x_test = new DenseMatrix (1, this.Wavelengths.Count);
		x_test.SetRow (0, ds.Y.ToArray());

		var responses = (x_test.Multiply (this.Bs [this.PlsDimension].Transpose () ) + this.B0s [this.PlsDimension].ToRowMatrix ()).PointwiseMultiply(new DenseMatrix (1, this.PropertyNames.Count, CorrSlope.ToArray ())) + new DenseMatrix (1, this.PropertyNames.Count, CorrBias.ToArray ());

		return ((DoubleMatrix)responses).Row (0).ToArray ();
	}

	/// <summary>
	/// Conversion to Strings
	/// </summary>

	public Dictionary<string, string> Calculate(Spectrum spectrum)
	{
		// Flattens one prediction into strings: for a property named Fat the keys are Fat_Value,
		// Fat_Sign, Fat_Uncertainty, Fat_LowerBound and Fat_UpperBound. Numbers use the invariant
		// culture.
		Dictionary<string, string> kvPairs = new Dictionary<string, string>();
		
		var resp = this.Predict(spectrum, true, true);
		
		int cnt = 0;
		
		foreach (var r in resp.PropertyResponses)
		{
			string sign=string.Empty;

			// "<" (clamped up to the lower limit) maps to LT, ">" to GT, and everything else,
			// including the empty sign when no clamping occurred, to OK.
			if (resp.Signs[cnt].Equals(">"))
			{
				sign = "GT";
			}
			else if (resp.Signs[cnt].Equals("<"))
			{
				sign = "LT";
			}
			else
			{
				sign = "OK";
			}

			kvPairs.Add(r.Key + "_Value", r.Value.ToString(CultureInfo.InvariantCulture));
			kvPairs.Add(r.Key + "_Sign", sign);

			// A model with PlsDimension 0 returns before the uncertainty and bounds are set, so
			// these arrays are null and empty strings are written.
			if (resp.PredictionUncertainty != null && resp.PredictionUncertainty.Length >= cnt)
				kvPairs.Add(r.Key + "_Uncertainty", resp.PredictionUncertainty[cnt].ToString(CultureInfo.InvariantCulture));
			else
				kvPairs.Add(r.Key + "_Uncertainty", "");

			if (resp.LowerBoundPrediction != null && resp.LowerBoundPrediction.Length >= cnt)
				kvPairs.Add(r.Key + "_LowerBound", resp.LowerBoundPrediction[cnt].ToString(CultureInfo.InvariantCulture));
			else
				kvPairs.Add(r.Key + "_LowerBound", "");

			if (resp.UpperBoundPrediction != null && resp.UpperBoundPrediction.Length >= cnt)
				kvPairs.Add(r.Key + "_UpperBound", resp.UpperBoundPrediction[cnt].ToString(CultureInfo.InvariantCulture));
			else
				kvPairs.Add(r.Key + "_UpperBound", "");

			cnt++;
		}
		return kvPairs;

	} 
	#endregion
    #region RResult
    /// <summary>
    /// Build the response, clamped to the prediction limits if requested
    /// </summary>
    private PlsResponses.Response GetResponse (double[] responses, bool set_permissible_interval)
	{
		// Pairs responses with PropertyNames and PredictionLimit by position. Example with limits
		// [0, 100]: a raw value of -3 becomes 0 with sign "<", and 120 becomes 100 with sign ">".
		var response = new PlsResponses.Response();
		var sign = new string[this.PropertyNames.Count];

		// Without limits, or when the caller turns clamping off as Validate does, the values pass
		// through unchanged with empty signs.
		if (this.HasPredictionLimit && set_permissible_interval) {
			int i=0;
			foreach (string propertyName in this.PropertyNames) {
				if (responses [i] < this.PredictionLimit [i] [0]) {
					responses [i] = this.PredictionLimit [i] [0];
					sign [i] = "<";
				} else if (responses [i] > this.PredictionLimit [i] [1]) {
					responses [i] = this.PredictionLimit [i] [1];
					sign [i] = ">";
				} else
					sign[i]=string.Empty;
                response.PropertyResponses.Add(propertyName, responses[i]);
                i++;
			}
		} else {
			int i=0;
			foreach(string property_name in this.PropertyNames) {
                response.PropertyResponses.Add(property_name, responses[i]);
				sign[i] = string.Empty;
				i++;
			}
		}

		response.Signs = sign;
		return response;
	}
	/// <summary>
	/// Evaluate data like Neighborhood distance
	/// </summary>
	private double NeighborhoodH (DataSet ds)
	{
		var x_test = new DenseMatrix (1, this.Wavelengths.Count);
		x_test.SetRow (0, ds.Y.ToArray());

		var x_scores_pred = (x_test.Subtract (this.XMeans).Multiply (this.ProjectionMatrix)).SubMatrix (0, 1, 0, this.PlsDimension);//scores of the unknown sample
		var x_scores = this.ScoreValues.SubMatrix (0, this.NObs, 0, this.PlsDimension);//scores of the modeling sample

		double min_value = Double.MaxValue;
		for (int i=0; i<this.NObs; i++)
		{
			var temp = (x_scores.SubMatrix (i, 1, 0, this.PlsDimension).Subtract (x_scores_pred));
			var h = temp.Multiply (((Matrix<double>)this.TTinv).SubMatrix (0, this.PlsDimension, 0, this.PlsDimension)).Multiply (temp.Transpose ()).At(0,0);

			if (min_value > h)
				min_value = h;
		}
		return min_value;
	}
	/// <summary>
	/// Leverage Correction
	/// </summary>
	private double GetLeverage (DataSet ds)
	{
		var x_test = new DenseMatrix (1, this.Wavelengths.Count);
		x_test.SetRow (0, ds.Y.ToArray());

		var x_scores_pred = (x_test.Subtract (this.XMeans).Multiply (this.ProjectionMatrix)).SubMatrix (0, 1, 0, this.PlsDimension);//scores of the unknown sample

		var lev = x_scores_pred.Multiply (((Matrix<double>)this.TTinv).SubMatrix (0, this.PlsDimension, 0, this.PlsDimension)).Multiply (x_scores_pred.Transpose ()) as DoubleMatrix;
		return ((DoubleVector)lev.Diagonal ())[0];
	}

	/// <summary>
	/// Sum of Squared residual estimates
	/// </summary>
	private double GetSre (DataSet ds)
	{
		var x_test = new DenseMatrix (1, this.Wavelengths.Count);
		x_test.SetRow (0, ds.Y.ToArray());

		var ee = (x_test.Subtract (this.XMeans).Multiply (this.ProjectionMatrix)).SubMatrix (0, 1, 0, this.PlsDimension);//scores of the unknown sample

		var ee_temp = ee.Multiply (this.ProjectionMatrix.SubMatrix (0, this.ProjectionMatrix.RowCount, 0, this.PlsDimension).Transpose ()).Add (this.XMeans) as DoubleMatrix;
		return ((DoubleVector)(x_test.Subtract (ee_temp).PointwisePower (2).RowSums ().Divide (x_test.ColumnCount))) [0];
	}

	/// <summary>
	/// Prediction Uncertainty using the DoF
	/// </summary>
	private double[] PredictionUncertaintyWithNaiveDof(DataSet ds) {
		var pred_uncertainty = new double[this.PropertyNames.Count];
		var confidence_level = 0.05;
		// Cal. Var empt ccormula
		var sig_fit = ((DoubleVector)this.SseCal[this.PlsDimension-1].Divide(this.NObs-this.PlsDimension-1)).PointwiseSqrt();
		var s_lev = this.GetLeverage(ds);
		var se = sig_fit.Multiply(Math.Sqrt((1 + s_lev + 1.0/this.NObs))).ToArray();
		var t_val = StudentT.InvCDF(0, 1, this.NObs - this.PlsDimension - 1, 1-confidence_level/2);
		
		for (int i=0; i < this.PropertyNames.Count; i++) {
			pred_uncertainty[i] = t_val * se[i];
		}
		return pred_uncertainty;
	}

	/// <summary>
	/// Prediction Uncertainty using the Probability Density Function
	/// </summary>
	private double[] GetPredictionUncertaintyWithPdfAsDof(DataSet ds) {
		var pred_uncertainty = new double[this.PropertyNames.Count];
		var confidence_level = 0.05;
		// Cal. Var empt ccormula
		var one_vec = DenseVector.Create (this.PropertyNames.Count, this.NObs);
		// Effective degrees of freedom per property: NObs × (1 - sqrt(SseCal / SseLoo)). Example:
		// NObs 50 with a ratio of 0.81 gives 50 × (1 - 0.9) = 5, so sigma is sqrt(SseCal / 45) and
		// t uses 45 degrees of freedom.
		var n_d_fit = (DoubleVector)one_vec.Subtract (
			one_vec.PointwiseMultiply (
				this.SseCal[this.PlsDimension-1].PointwiseDivide(this.SseLoo[this.PlsDimension-1]).PointwiseSqrt()
				)
			);
		var sig_fit = ((DoubleVector)this.SseCal[this.PlsDimension-1].PointwiseDivide(one_vec.Subtract(n_d_fit)).PointwiseSqrt());
		var s_lev = this.GetLeverage(ds);
		var se = sig_fit.Multiply(Math.Sqrt((1 + s_lev + 1.0/this.NObs))).ToArray();

		// t value
		var t_val = new double[this.PropertyNames.Count];
		for (int i=0; i < this.PropertyNames.Count; i++) {
			// Unlike the naive interval, each property gets its own t quantile, because the
			// degrees of freedom differ per property.
			t_val[i] = StudentT.InvCDF(0, 1, this.NObs-n_d_fit[i], 1-confidence_level/2);
			pred_uncertainty[i] = t_val[i] * se[i];
		}
		return pred_uncertainty;
	}

	/// <summary>
	/// Calculate Lower Bound
	/// </summary>
	private double[] GetLowerBoundPrediction(PlsResponses.Response response, double[] property_response) {
		// Requires PredictionUncertainty to be set first; subtracts it from the possibly clamped
		// prediction for each property.
		var lower_bound_pred = new double[this.PropertyNames.Count];
		for (int i=0; i < this.PropertyNames.Count; i++) {
			lower_bound_pred[i] =  property_response[i] - response.PredictionUncertainty[i];
		}
		return lower_bound_pred;
	}

	/// <summary>
	/// Calculate upper Bound
	/// </summary>
	private double[] GetUpperBoundPrediction(PlsResponses.Response response, double[] property_response) {
		// Mirror of the lower bound: adds the uncertainty to the same per-property prediction.
		var upper_bound_pred = new double[this.PropertyNames.Count];
		for (int i=0; i < this.PropertyNames.Count; i++) {
			upper_bound_pred[i] =  property_response[i] + response.PredictionUncertainty[i];
		}
		return upper_bound_pred;
	}

	/// <summary>
	/// exclude properties with missing entries
	/// </summary>
	public virtual PropertyList HandleIncompletePropertyList(PropertyList property_list)
	{
		// An entry is kept only if it has at least as many values as there are property names and
		// none of its values is NaN; extra values do not reject it. Rejected entries are logged as
		// warnings.
		var new_property_list = new PropertyList (property_list);
		var n_props = property_list.Names.Count;

		foreach (var kvp in property_list.Properties)
		{
			bool is_valid = true;
			var values = kvp.Value;
			
			if (values.Count < n_props) {
				is_valid = false;
			}

			for (int i = 0; i < values.Count; i++)
			{
				if (Double.IsNaN(values [i])) {
					is_valid = false;
				}
			}

			if (is_valid)
				new_property_list.Properties.Add(kvp.Key, kvp.Value);
			else
				LogWriter.AddEntry(LogType.Warning, kvp.Key, "", "", Catalog.GetString("Removed from property list due to missing property entries."), false);
		}

		return new_property_list;
	}
	#endregion

	#region PlsValidation

	/// <summary>
	/// Predictions are not clamped, so the errors reflect the raw model. With on_sample_mean, each
	/// sample set's preprocessed mean spectrum is predicted once under the set's key; otherwise
	/// every spectrum is predicted under its own key, and those keys must be unique across sets.
	/// Needs PlsSampleSet from AddSampleSet.
	/// </summary>
	public virtual Validation Validate(string out_dir_path, bool on_sample_mean) 
	{ 
		var pls_responses = new PlsResponses();
		int cnt = 0;

		if (on_sample_mean) {
			this.PlsSampleSet.AverageSampleSpectra(this.Preprocessing, this.Wavelengths, this.SgFilter);

			foreach (var kvp in this.PlsSampleSet.SampleSets) {
				ConsoleSpinner.Turn (cnt++, this.PlsSampleSet.SampleSets.Count - 1);

				var response = this.Predict (kvp.Value. PreprocessedMeanSpectrum, do_preprocessing : false, set_permissible_interval : false);
				pls_responses.SampleResponses.Add (kvp.Key, response);
			}
		} else {
			foreach (var kvp in this.PlsSampleSet.SampleSets) {
				ConsoleSpinner.Turn (cnt++, this.PlsSampleSet.SampleSets.Count - 1);

				foreach (var spectrum in kvp.Value.Spectra) {
					var response = this.Predict (spectrum.Value, do_preprocessing : true, set_permissible_interval : false);
					pls_responses.SampleResponses.Add (spectrum.Key, response);
				}
			}
		}

		var validation = new PlsValidation(this.Identifier, on_sample_mean)
		{
			SampleRepresentative = this.SampleRepresentative,
			PlsDimension = this.PlsDimension,
			ValidationSpectraCount = pls_responses.SampleResponses.Count,
			PlsResponses = pls_responses,
			Preprocessing = this.Preprocessing
		};
		
        validation.OutliersDetected = validation.PlsResponses.GetOutlierCount();

		int property_count = 0; 

		foreach (var p in this.PropertyNames)
		{
			var performance = new PlsPerformance(p)
			{
				PropertyMin = this.PlsSampleSet.GetPropertyMinimum(p),
				PropertyMax = this.PlsSampleSet.GetPropertyMaximum(p),
				PropertyMean = this.PlsSampleSet.GetPropertyMean(p, on_sample_mean),
				PropertySD = this.PlsSampleSet.GetPropertySd(p, on_sample_mean),
				
				ResponseMin = validation.PlsResponses.GetResponseMinimum (p),
				ResponseMax = validation.PlsResponses.GetResponseMaximum (p),
				ResponseMean = validation.PlsResponses.GetResponseMean (p),
				ResponseSD = validation.PlsResponses.GetResponseSd (p)
			};

			// Errors are reference minus prediction, matched by key; samples without a response
			// are left out.
			var pl_error = new DenseVector(this.GetResidues(p, validation.PlsResponses, on_sample_mean).ToArray());

			// The largest and smallest absolute error.
			performance.ErrorMax = pl_error.AbsoluteMaximum();
			performance.ErrorMin = pl_error.AbsoluteMinimum();

			// MSEP divides by the number of responses, while the bias divides by the number of
			// matched errors; the two agree when every response has a reference value.
			performance.Msep = pl_error.DotProduct(pl_error) / validation.ValidationSpectraCount;//SASP version
			performance.Rmsep = Math.Sqrt(performance.Msep);
			performance.Bias = pl_error.Sum() / pl_error.Count;
			var v_bias = DenseVector.Create (pl_error.Count, performance.Bias);

			// Standard deviation of the errors around the bias, with n - 1. Example: errors 1, -1,
			// 3 give bias 1, squared deviations summing to 8, and SEP sqrt(8 / 2) = 2. RPD is the
			// reference SD divided by this.
			performance.Sep = Math.Sqrt(1 / (pl_error.Count - 1.0) * (pl_error - v_bias).DotProduct (pl_error - v_bias));
			performance.Rpd = performance.PropertySD / performance.Sep;

			// One minus the squared error sum over the total sum of squares of the reference
			// values.
			performance.R2 = 1 - pl_error.DotProduct(pl_error) / this.PlsSampleSet.GetPropertySst (p, on_sample_mean);

			// property_count selects this property's row of the coefficient matrix: ISV is the
			// row's sum and IRV its Euclidean norm.
			performance.Isv = this.Bs[this.PlsDimension].RowSums ()[property_count];
			performance.Irv = ((DoubleMatrix)this.Bs[this.PlsDimension].PointwiseMultiply (this.Bs [this.PlsDimension])).RowSums ().PointwiseSqrt ()[property_count];

			performance.PropertySpan = this.PropertySpanValidation (property_count, performance);

			var cis = this.GetCorrectionInterceptSlope (p, validation.PlsResponses, on_sample_mean);

			performance.CorrectionIntercept = cis [0];
			performance.CorrectionSlope = cis [1];


			// These averages run over all responses and do not depend on the property, so each
			// property receives the same values.
			foreach (var s in validation.PlsResponses.SampleResponses) {
				performance.AverageGlobalH = s.Value.LeverageNormalized + performance.AverageGlobalH;
				performance.AverageNeighborhoodH = s.Value.NeighborhoodH + performance.AverageNeighborhoodH;
			}

			performance.AverageGlobalH /= validation.PlsResponses.SampleResponses.Count;
			performance.AverageNeighborhoodH /= validation.PlsResponses.SampleResponses.Count;

			validation.Performances.Add(performance.PropertyName, performance);

			property_count++;
		}

		return validation;
	}
	/// <summary>
	/// Returns the overlap of the calibration range with the validation range as a percentage of
	/// the calibration range, with 1 added to both lengths. Example: calibration 0 to 10 (span 11)
	/// and validation 2 to 15 give overlap 2 to 10, so 9 / 11 × 100 ≈ 81.8. Without overlap the
	/// result is zero or negative.
	/// </summary>
	private double PropertySpanValidation (int property_index, Performance performance)
	{
		var span_min = Math.Max ((MinProperty)[property_index], performance.PropertyMin);
		var span_max = Math.Min ((MaxProperty)[property_index], performance.PropertyMax);
		var span = (MaxProperty)[property_index] - (MinProperty)[property_index] + 1;
		
		return ( (span_max - span_min + 1) / span * 100);
	}

	/// <summary>
	/// Walks the sample sets in the same two layouts Validate uses for its keys, pairing each
	/// reference value with the prediction stored under the set key or the spectrum key.
	/// </summary>
	protected List<double> GetResidues (string property_name, PlsResponses pls_responses, bool on_sample_mean)
	{
		var residues = new List<double>();

		if (on_sample_mean) {
			foreach (var sample_set in this.PlsSampleSet.SampleSets) {
				PlsResponses.Response response;
				
				if (pls_responses.SampleResponses.TryGetValue (sample_set.Key, out response))
					residues.Add (sample_set.Value.PlsProperties.Properties [property_name] - response.PropertyResponses [property_name]);
			}
		} else {
			foreach (var sample_set in this.PlsSampleSet.SampleSets) {
				foreach (var spec in sample_set.Value.Spectra) {
					
					PlsResponses.Response response;
					if (pls_responses.SampleResponses.TryGetValue (spec.Key, out response))
						residues.Add (sample_set.Value.PlsProperties.Properties [property_name] - response.PropertyResponses [property_name]);
				}
			}
		}

		return residues;
	}
	
	/// <summary>
	/// Pairs reference and prediction exactly as GetResidues does, then fits reference = intercept
	/// + slope × prediction. The result maps predictions onto reference values: [0] is the
	/// intercept and [1] the slope.
	/// </summary>
	protected double[] GetCorrectionInterceptSlope(string property_name, PlsResponses pls_responses, bool on_sample_mean)
	{
		var correction_intercept_slope = new double [2];

		var predicted_values = new List<double>();
		var available_orginal_values = new List<double>();

		if (on_sample_mean) {
			foreach (var sample_set in this.PlsSampleSet.SampleSets) {
				PlsResponses.Response response;
				
				if (pls_responses.SampleResponses.TryGetValue (sample_set.Key, out response)) {
					available_orginal_values.Add (sample_set.Value.PlsProperties.Properties [property_name]);
					predicted_values.Add (response.PropertyResponses [property_name]);
				}
			}
		} else {
			foreach (var sample_set in this.PlsSampleSet.SampleSets) {
				foreach (var spec in sample_set.Value.Spectra) {
					
					PlsResponses.Response response;
					if (pls_responses.SampleResponses.TryGetValue (spec.Key, out response)) {
						available_orginal_values.Add (sample_set.Value.PlsProperties.Properties [property_name]);
						predicted_values.Add (response.PropertyResponses [property_name]);
					}
				}
			}
		}

		(double intercept, double slope) = SimpleRegression.Fit(predicted_values.ToArray(), available_orginal_values.ToArray());

		correction_intercept_slope[0] = intercept;
		correction_intercept_slope[1] = slope;
		return correction_intercept_slope;
	}
	#endregion

	/// <summary>
	/// These three pass-throughs read the Savitzky-Golay filter settings; being get-only, they are
	/// not copied by the reflective SetModelData.
	/// </summary>
	public int PolynomialOrder
	{
		get { return this.SgFilter.PolynomialOrder; }
	}
	
	public int WindowSize
	{
		get { return this.SgFilter.WindowSize; }
	}

	public int DerivativeOrder
	{
		get { return this.SgFilter.DerivativeOrder; }
	}
}
