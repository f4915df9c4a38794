/*
 * Classifies spectra against trained identities by projecting preprocessed absorbance onto
 * principal components and scoring that projection against each identity's distribution of
 * training scores. Classify runs Preprocess, which interpolates the absorbance onto
 * InputWavelengths and filters, corrects and weights it. GetProjection then subtracts XCenter and
 * multiplies by the leading TMatrix rows, and ClassifyScore measures the identities with the
 * chosen algorithm, normalizes the measures and rates the top-ranked matches. Each Identity lazily
 * caches means, sigmas, covariance and an inverse QR factor of its scores, and a PcaDimension
 * change clears and rebuilds these caches. Threshold and factor properties read and write the
 * parameter set named by CurrentParameterSet, or the default set when that name is unset or
 * unknown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Xml;

using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics;

using Obrinex.Spectroscopy;
using Obrinex.Spectroscopy.Method;
using Obrinex.Chemometrics.CID.ModelStructure;
using Obrinex.Common;
using Obrinex.Unix;


namespace Obrinex.Chemometrics.Method.PCA
{
	/// <summary>
	/// Only members marked DataMember are written; identities, matrices, submodels and the
	/// parameter-set selection are not, and DataContractSerializer does not run a constructor, so
	/// those fields stay null after Read until assigned.
	/// </summary>
	[DataContract(Name = "PcaModel", Namespace = "http://www.obrinex.com/spectroscopy")]
	public class PcaModel : IModel, IPcaModel, IExtensibleDataObject
	{
		[DataMember]
		public DateTime Timestamp
		{
			get; internal set;
		}


		[DataMember]
		public string Name
		{
			get; internal set;
		}


		[DataMember]
		public string ModelId
		{
			get; set;
		}


		[DataMember]
		public SubstanceType SubstanceType
		{
			get; set;
		}


		[DataMember]
		public string InputWavelengthsString
		{
			get { return FactorAnalysis.WavelengthsToString(InputWavelengths, "-", CultureInfo.InvariantCulture); }
			set { InputWavelengths = FactorAnalysis.WavelengthsFromString(value, "-", CultureInfo.InvariantCulture); }
		}


		// serialize as string
		public List<double> InputWavelengths
		{
			get; private set;
		}


		[DataMember]
		public List<double> WeightingVector
		{
			get; private set;
		}


		[DataMember]
		public PcaPreprocessingType Preprocessing
		{
			get; set;
		}


		[DataMember]
		public PcaAlgorithm Algorithm
		{
			get; set;
		}


		[DataMember]
		public int PolynomialOrder
		{
			get; set;
		}


		[DataMember]
		public int WindowSize
		{
			get; set;
		}


		[DataMember]
		public int DerivativeOrder
		{
			get; set;
		}


		[DataMember]
		public int SnnCount
		{
			get; set;
		}


		[DataMember]
		public int SnnThreshold
		{
			get; set;
		}


		[DataMember]
		public string Culture
		{
			get; set;
		}

		//--------------------------------------------------------------

		[DataMember(Name = "PcaDimension")]
		private int pca_dimension;
		/// <summary>
		/// Used by the ProjectionDimension getter only while there are no identities; once any
		/// identity exists, that identity's own value is returned instead.
		/// </summary>
		[DataMember(Name = "ProjectionDimension")]
		private int projection_dimension;

		/// <summary>
		/// Public and serialized; the parameter properties fall back to this set when
		/// CurrentParameterSet is empty or names no entry in ParameterSets.
		/// </summary>
		[DataMember(Name = "DefaultParameterSet")]
		public ParameterSet default_parameter_set;

		/// <summary>
		/// Training classes keyed by identity id; each holds the score vectors that every distance
		/// measure compares a projection against.
		/// </summary>
		[NonSerialized]
		private Dictionary<String, Identity> identities;

		/// <summary>
		/// Loading matrix with one row per component and one column per input wavelength;
		/// GetProjection multiplies by its leading rows, and GetBackProjection multiplies by their
		/// transpose.
		/// </summary>
		[NonSerialized]
		private Matrix t_matrix;
		/// <summary>
		/// Center vector subtracted before projection and added back after back-projection; its
		/// length must equal the number of input wavelengths.
		/// </summary>
		[NonSerialized]
		private Vector x_center;

		/// <summary>
		/// Named alternative thresholds and factors; CurrentParameterSet selects one of them by its
		/// Id key.
		/// </summary>
		[DataMember]
		public Dictionary<String, ParameterSet> ParameterSets
		{
			get; private set;
		}

		/// <summary>
		/// Child models keyed by identity id; ClassifyScore hands a spectrum to one of them when
		/// the algorithm is Submodel or SubmodelBruteForce.
		/// </summary>
		[NonSerialized]
		private Dictionary<String, PcaModel> submodels;

		/// <summary>
		/// Key into ParameterSets; null or empty means the default_parameter_set is used.
		/// </summary>
		[NonSerialized]
		private String current_parameter_set;

		[NonSerialized]
		private ExtensionDataObject extension_data;

		/// <summary>
		/// Tallies classification outcomes per expected id, so hit rates can be reported per class
		/// and overall.
		/// </summary>
		public class VerificationResult
		{
			private class Entry
			{
				private String name;
				private int count;
				private int hits;

				public Entry(String name)
				{
					this.name = name;
					this.count = 0;
					this.hits = 0;
				}

				public String Name
				{
					get { return this.name; }
				}

				public int Count
				{
					get { return this.count; }
					set { this.count = value; }
				}

				public int Hits
				{
					get { return this.hits; }
					set { this.hits = value; }
				}
			}
			private Dictionary<String, Entry> entries;
			private Exception exception;

			public VerificationResult()
			{
				entries = new Dictionary<string, Entry>();
			}


			/// <summary>
			/// Counts one correct classification for name, creating its entry on first use, so both
			/// Count and Hits rise.
			/// </summary>
			public void Hit(String name)
			{
				if (!entries.ContainsKey(name))
				{
					entries.Add(name, new Entry(name));
				}

				entries[name].Count++;
				entries[name].Hits++;
			}


			/// <summary>
			/// Counts one wrong classification: Count rises and Hits does not, which lowers that
			/// name's rate.
			/// </summary>
			public void Miss(String name)
			{
				if (!entries.ContainsKey(name))
				{
					entries.Add(name, new Entry(name));
				}

				entries[name].Count++;
			}


			/// <summary>
			/// Scans the per-name rates Hits/Count; starting from min 1.0 and max 0.0 means that
			/// with no entries both names stay empty. Example: entries with 3/4 and 1/2 give min
			/// 0.5 and max 0.75.
			/// </summary>
			public void GetMinMaxHitRate(out String min_name, out double min_rate, out String max_name, out double max_rate)
			{
				min_rate = 1.0;
				max_rate = 0.0;
				min_name = String.Empty;
				max_name = String.Empty;

				foreach (Entry entry in entries.Values)
				{
					double rate = (double) entry.Hits / (double) entry.Count;

					if (rate < min_rate)
					{
						min_rate = rate;
						min_name = entry.Name;
					}

					if (rate > max_rate)
					{
						max_rate = rate;
						max_name = entry.Name;
					}
				}
			}


			/// <summary>
			/// Pools all entries, so names with more samples weigh more; for 3/4 and 1/2 the result
			/// is 4/6, not the mean of the rates. With no entries this is 0/0, which for doubles is
			/// NaN.
			/// </summary>
			public double HitRate
			{
				get
				{
					int hits = 0, count = 0;

					foreach (Entry entry in entries.Values)
					{
						hits += entry.Hits;
						count += entry.Count;
					}

					return (double) hits / (double) count;
				}
			}


			/// <summary>
			/// Set by Verify when a parallel classification throws; the tallies are empty in that
			/// case.
			/// </summary>
			public Exception Exception
			{
				get { return this.exception; }
				set { this.exception = value; }
			}
		}


		internal PcaModel() : this(String.Empty)
		{
		}


		/// <summary>
		/// Defaults: NormalizedDistance, one PCA and one projection dimension, and a fresh
		/// "default" parameter set; the matrices stay null until assigned through TMatrix and
		/// XCenter.
		/// </summary>
		public PcaModel(String name)
		{
			this.Name = name;
			this.Timestamp = DateTime.Now;
			this.ModelId = String.Empty;

			this.InputWavelengths = new List<double>();
			this.WeightingVector = new List<double>();

			Algorithm = PcaAlgorithm.NormalizedDistance;
			this.pca_dimension = 1;
			this.projection_dimension = 1;

			this.SnnCount = 50;
			this.SnnThreshold = 8;

			this.ParameterSets = new Dictionary<string, ParameterSet>();
			this.submodels = new Dictionary<string, PcaModel>();
			this.t_matrix = null;
			this.x_center = null;
			this.current_parameter_set = String.Empty;
			this.default_parameter_set = new ParameterSet("default");

			this.identities = new Dictionary<string, Identity>();
		}


		/// <summary>
		/// Copies lists and clones the matrices, but the new dictionaries hold the same Identity,
		/// PcaModel and ParameterSet objects as the source, and default_parameter_set is the same
		/// object too.
		/// </summary>
		public PcaModel(PcaModel model)
		{
			InputWavelengths = new List<double>(model.InputWavelengths);
			WeightingVector = new List<double>(model.WeightingVector);
			Algorithm = model.Algorithm;
			default_parameter_set = model.default_parameter_set;
			identities = new Dictionary<string, Identity>(model.identities);
			pca_dimension = model.pca_dimension;

			if (model.t_matrix != null)
			{
				this.t_matrix = (Matrix) model.t_matrix.Clone();
			}

			if (model.x_center != null)
			{
				this.x_center = (Vector) model.x_center.Clone();
			}

			this.submodels = new Dictionary<string, PcaModel>(model.submodels);
			this.ParameterSets = new Dictionary<string, ParameterSet>(model.ParameterSets);
			this.auto_scale_parameter = model.auto_scale_parameter;
			this.Timestamp = model.Timestamp;
			this.DerivativeOrder = model.DerivativeOrder;
			this.msc_parameter = model.msc_parameter;
			this.Name = model.Name;
			this.ModelId = model.ModelId;
			this.PolynomialOrder = model.PolynomialOrder;
			this.Preprocessing = model.Preprocessing;
			this.projection_dimension = model.projection_dimension;
			this.RankingLimit = model.RankingLimit;
			this.SnnCount = model.SnnCount;
			this.SnnThreshold = model.SnnThreshold;
			this.SubstanceType = model.SubstanceType;
			this.WindowSize = model.WindowSize;

			// The source is modified while these reads run. Clearing its selection makes the four
			// getters read its default set; this instance's current_parameter_set is still null,
			// so the setters write into the default set, which both models share.
			string tmp = model.CurrentParameterSet;
			model.CurrentParameterSet = null; // if current_parameter_set set to null, subsequent property call access model's default_parameter_set
			this.MatchFactor = model.MatchFactor;
			this.OutlierFactor = model.OutlierFactor;
			this.ConfidenceThreshold = model.ConfidenceThreshold;
			this.CorrelationThreshold = model.CorrelationThreshold;
			model.CurrentParameterSet = tmp;
			this.current_parameter_set = model.current_parameter_set;
		}


		/// <summary>
		/// Centers the data and multiplies it by the first dim rows of TMatrix, limited to
		/// range.Count columns. Example: dim 3 with 200 wavelengths gives a 3x200 block times a
		/// 200x1 column, which yields 3 scores.
		/// </summary>
		public List<double> GetProjection(DataSet range, int dim)
		{
			Vector r_center = (Vector) new DenseVector(range.Y.ToArray()).Subtract(this.XCenter);
			Vector pc_scores = (Vector) this.TMatrix.SubMatrix(0, dim, 0, range.Count).Multiply(r_center.ToColumnMatrix()).Column(0);

			return pc_scores.ToList<double>();
		}


		/// <summary>
		/// Same as the overload above, with dim fixed to pca_dimension; this is the projection that
		/// Classify and the distance measures expect.
		/// </summary>
		public List<double> GetProjection(DataSet preprocessed)
		{
			Vector r_center = (Vector) new DenseVector(preprocessed.Y.ToArray()).Subtract(this.XCenter);
			Vector pc_scores = (Vector) this.TMatrix.SubMatrix(0, this.pca_dimension, 0, preprocessed.Count).Multiply(r_center.ToColumnMatrix()).Column(0);

			return pc_scores.ToList<double>();
		}


		/// <summary>
		/// Reverses GetProjection: the transposed leading rows (wavelengths x pca_dimension) times
		/// the scores, plus XCenter. The projection must therefore have exactly pca_dimension
		/// entries.
		/// </summary>
		public DataSet GetBackProjection(List<double> projection)
		{
			Matrix sub_matrix = (Matrix) this.TMatrix.SubMatrix(0, this.pca_dimension, 0, this.InputWavelengths.Count).Transpose();
			Vector proj_vector = new DenseVector(projection.ToArray());
			Vector reconstructed = (Vector) sub_matrix.Multiply(proj_vector.ToColumnMatrix()).Column(0);

			reconstructed = (Vector) (reconstructed + this.XCenter);
			return new DataSet(this.InputWavelengths.ToArray(), reconstructed.ToArray());
		}


		public PcaResult Classify(Spectrum spectrum)
		{
			return Classify(spectrum, this.Algorithm);
		}


		/// <summary>
		/// Pipeline: Preprocess, then project onto pca_dimension components, then score. A spectrum
		/// without absorbance is rejected before any work is done.
		/// </summary>
		public PcaResult Classify(Spectrum spectrum, PcaAlgorithm algorithm)
		{
			if (!spectrum.HasAbsorbance)
			{
				throw new Exception("No absorbance available.");
			}

			DataSet preprocessed = Preprocess(spectrum);
			List<double> projection = GetProjection(preprocessed);

			return ClassifyScore(projection, spectrum, algorithm);
		}


		/// <summary>
		/// With no spectrum, the result carries a null spectrum, and the Submodel paths pass that
		/// null on to the child Classify.
		/// </summary>
		public PcaResult ClassifyScore(List<double> projection)
		{
			return ClassifyScore(projection, null);
		}


		public PcaResult ClassifyScore(List<double> projection, Spectrum spectrum)
		{
			return ClassifyScore(projection, spectrum, Algorithm);
		}


		/// <summary>
		/// The thresholds are copied into the result here, so later changes to the parameter set do
		/// not alter a returned result.
		/// </summary>
		private PcaResult ClassifyScore(List<double> projection, Spectrum spectrum, PcaAlgorithm algorithm)
		{
			PcaResult result = new PcaResult(spectrum);

			result.SignificanceThreshold = SignificanceThreshold;
			result.ConfidenceThreshold = ConfidenceThreshold;
			result.CorrelationThreshold = CorrelationThreshold;

			foreach (Identity identity in Identities.Values)
			{
				// Brute force ignores this model's own identities entirely and goes straight to
				// scoring every submodel below.
				if (algorithm == PcaAlgorithm.SubmodelBruteForce)
				{
					break;
				}

				double measure;

				// The Submodel path picks the group by Euclidean closeness of the scores, whatever
				// measure the child model uses later.
				if (algorithm == PcaAlgorithm.Submodel)
				{
					measure = CalculateMeasure(projection, identity, PcaAlgorithm.EuclideanDistance);
				}
				else
				{
					measure = CalculateMeasure(projection, identity, algorithm);
				}

				// Infinite or NaN measures abort the whole classification rather than being
				// ranked.
				if (Double.IsInfinity(measure))
				{
					throw new InvalidDistanceException(Catalog.GetString("Distance is infinite."));
				}

				if (Double.IsNaN(measure))
				{
					throw new InvalidDistanceException(Catalog.GetString("Distance is not a valid number."));
				}

				PcaMatch match = new PcaMatch(identity.Id, measure);
				result.Add(match);
			}

			// The first entry of the parent result names the submodel, which then classifies the
			// spectrum with its own algorithm and parameters; the returned result is the child's,
			// tagged with the group.
			if (algorithm == PcaAlgorithm.Submodel)
			{
				string submodel_id = result[0].Id;
				result = submodels[submodel_id].Classify(spectrum);
				result.Group = submodel_id;
				return result;
			}

			// Each submodel classifies with MahalanobisDistanceQR, and the submodel whose first
			// match has the highest significance wins. That winner then classifies again with its
			// own algorithm, so it runs twice.
			if (algorithm == PcaAlgorithm.SubmodelBruteForce)
			{
				double max_significance = 0;
				string submodel_id = string.Empty;
				foreach (string submodel in submodels.Keys)
				{
					result = submodels[submodel].Classify(spectrum, PcaAlgorithm.MahalanobisDistanceQR);
					if (result[0].Significance > max_significance)
					{
						max_significance = result[0].Significance;
						submodel_id = submodel;
					}
				}

				result = submodels[submodel_id].Classify(spectrum);
				result.Group = submodel_id;
				return result;
			}

			// Normalization must come before rating, because RateResult reads result[idx], whose
			// order follows the normalized significances.
			NormalizeMeasure(result, algorithm);
			RateResult(result, projection);
			return result;
		}


		// if clone_data_set is true, spectrum is cloned before weighting vector multiplication
		private DataSet MultiplyWeightingVector(DataSet data_set, bool clone_data_set = false)
		{
			if (data_set == null)
			{
				return null;
			}

			if (clone_data_set)
			{
				data_set = new DataSet(data_set);
			}

			if (WeightingVector.Count == 0)
			{
				return data_set;
			}

			if (WeightingVector.Count != data_set.Count)
			{
				throw new Exception("Dimension of weighting vector does not match selected wavelengths.");
			}

			for (int idx = 0; idx < data_set.Count; idx++)
			{
				data_set.Y[idx] *= WeightingVector[idx];
			}

			return data_set;
		}


		public DataSet Preprocess(Spectrum s)
		{
			// Works on a clone, so switching off LimitBandwidth does not change the caller's
			// spectrum.
			Spectrum spectrum = ((Spectrum) s).Clone();

			spectrum.LimitBandwidth = false;

			DataSet absorbance = spectrum.Absorbance;
			DataSet result = null;
			// The SNV-named cases apply the weighting themselves before SNV; any other case is
			// weighted once at the end. Example: FIRLowpassLinearRegressionSNV weights inside its
			// case, while FIRLowpassMean is weighted after the mean is subtracted.
			bool snv = Enum.GetName(typeof(PcaPreprocessingType), this.Preprocessing).Contains("SNV");

			switch (Preprocessing)
			{
				case PcaPreprocessingType.None:
				{
					result = absorbance.Interpolate(InputWavelengths);
					break;
				}

				case PcaPreprocessingType.SNV:
				{
					DataSet preprocessed = absorbance.Interpolate(InputWavelengths);
					// The return value is ignored because the weighting is applied in place on
					// preprocessed.
					MultiplyWeightingVector(preprocessed);
					result = preprocessed.SNV();
					break;
				}

				case PcaPreprocessingType.SGDerivative:
				{
					// The Savitzky-Golay derivative is taken on the full spectrum and only then
					// interpolated onto InputWavelengths, so the window covers the native sampling
					// rather than the model grid.
					result = absorbance.Derivative(PolynomialOrder, WindowSize, DerivativeOrder).Interpolate(InputWavelengths);
					break;
				}

				case PcaPreprocessingType.SGDerivativeSNV:
				{
					result = absorbance.Derivative(PolynomialOrder, WindowSize, DerivativeOrder).Interpolate(InputWavelengths);
					result = MultiplyWeightingVector(result).SNV();
					break;
				}

				case PcaPreprocessingType.FIRLowpass:
				{
					// Filtering is done on the spectrum, not the absorbance data set, and the
					// absorbance is then taken from the filtered spectrum.
					Spectrum s_filtered = spectrum.FirLowpassFilter(DataSet.Get15nmFirLowpassCoefficients());
					result = s_filtered.Absorbance.Interpolate(InputWavelengths);
					break;
				}

				case PcaPreprocessingType.FIRLowpassSNV:
				{
					Spectrum s_filtered = spectrum.FirLowpassFilter(DataSet.Get15nmFirLowpassCoefficients());
					absorbance = s_filtered.Absorbance;
					result = MultiplyWeightingVector(absorbance.Interpolate(InputWavelengths)).SNV();
					break;
				}

				case PcaPreprocessingType.Mean:
				{
					DataSet preprocessed = absorbance.Interpolate(InputWavelengths);
					// Subtracts the mean of Y from every point (the Operand has a zero x part), so
					// the result has a zero Y mean.
					result = preprocessed - new DataSet.Operand(0.0, preprocessed.YMean());
					break;
				}

				case PcaPreprocessingType.FIRLowpassMean:
				{
					Spectrum s_filtered = spectrum.FirLowpassFilter(DataSet.Get15nmFirLowpassCoefficients());
					DataSet preprocessed = s_filtered.Absorbance.Interpolate(InputWavelengths);
					result = preprocessed - new DataSet.Operand(0.0, preprocessed.YMean());
					break;
				}

				case PcaPreprocessingType.FIRLowpassLinearRegression:
				{
					Spectrum s_filtered = spectrum.FirLowpassFilter(DataSet.Get15nmFirLowpassCoefficients());
					DataSet preprocessed = s_filtered.Absorbance.Interpolate(InputWavelengths);
					// Fits a straight line to the interpolated absorbance and subtracts it, which
					// removes offset and linear slope.
					DataSet linear_regression_curve = preprocessed.LinearRegressionCurve(preprocessed.LinearRegression());
					result = preprocessed - linear_regression_curve;
					break;
				}

				case PcaPreprocessingType.FIRLowpassLinearRegressionSNV:
				{
					Spectrum s_filtered = spectrum.FirLowpassFilter(DataSet.Get15nmFirLowpassCoefficients());
					DataSet preprocessed = s_filtered.Absorbance.Interpolate(InputWavelengths);
					DataSet linear_regression_curve = preprocessed.LinearRegressionCurve(preprocessed.LinearRegression());
					result = MultiplyWeightingVector(preprocessed - linear_regression_curve).SNV();
					break;
				}

				case PcaPreprocessingType.FIRLowpass6nmLinearRegressionSNV:
				{
					Spectrum s_filtered = spectrum.FirLowpassFilter(DataSet.Get6nmFirLowpassCoefficients());
					DataSet preprocessed = s_filtered.Absorbance.Interpolate(InputWavelengths);
					DataSet linear_regression_curve = preprocessed.LinearRegressionCurve(preprocessed.LinearRegression());
					result = MultiplyWeightingVector(preprocessed - linear_regression_curve).SNV();
					break;
				}

				case PcaPreprocessingType.AutoScale:
				{
					// AutoScaleParameter is not a data member, so a model that was read from XML
					// must have it assigned again before this preprocessing is used.
					if (AutoScaleParameter == null)
					{
						throw new NotSupportedException(Catalog.GetString("AutoScaleParameter must be set if preprocessor AutoScale is used."));
					}

					Spectrum s_filtered = spectrum.FirLowpassFilter(DataSet.Get15nmFirLowpassCoefficients());
					DataSet preprocessed = s_filtered.Absorbance.Interpolate(InputWavelengths);
					result = preprocessed.AutoScale(this.AutoScaleParameter);
					break;
				}

				case PcaPreprocessingType.FIRLowpassProbeErrorCorrectionSNV:
				{
					Spectrum s_filtered = spectrum.FirLowpassFilter(DataSet.Get15nmFirLowpassCoefficients());
					DataSet preprocessed = s_filtered.Absorbance.Interpolate(InputWavelengths);

					// Subtracts a correction computed from the interpolated data itself, before
					// weighting and SNV.
					preprocessed -= Obrinex.SGS.Benchtop.FinderSetup.ProbeErrorCharacteristic.GetCorrection(preprocessed);
					MultiplyWeightingVector(preprocessed);

					result = preprocessed.SNV();
					break;
				}

				case PcaPreprocessingType.FIRLowpass6nmProbeErrorCorrectionSNV:
				{
					Spectrum s_filtered = spectrum.FirLowpassFilter(DataSet.Get6nmFirLowpassCoefficients());
					DataSet preprocessed = s_filtered.Absorbance.Interpolate(InputWavelengths);
					preprocessed -= Obrinex.SGS.Benchtop.FinderSetup.ProbeErrorCharacteristic.GetCorrection(preprocessed);
					MultiplyWeightingVector(preprocessed);
					result = preprocessed.SNV();
					break;
				}

				case PcaPreprocessingType.SGFilterLinearRegressionSNV:
				{
					DataSet preprocessed = absorbance.Filter(PolynomialOrder, WindowSize).Interpolate(InputWavelengths);
					preprocessed -= preprocessed.LinearRegressionCurve();
					MultiplyWeightingVector(preprocessed);
					result = preprocessed.SNV();
					break;
				}

				case PcaPreprocessingType.SGFilterProbeErrorCorrectionSNV:
				{
					DataSet preprocessed = absorbance.Filter(PolynomialOrder, WindowSize).Interpolate(InputWavelengths);
					preprocessed -= Obrinex.SGS.Benchtop.FinderSetup.ProbeErrorCharacteristic.GetCorrection(preprocessed);
					MultiplyWeightingVector(preprocessed);
					result = preprocessed.SNV();
					break;
				}

				default:
				{
					throw new NotSupportedException(String.Format("Unsupported PCA preconditioner: {0}", Enum.GetName(typeof(PcaPreprocessingType), Preprocessing)));
				}
			}

			// Covers None, derivative, FIR, Mean and AutoScale outputs; for these, weighting comes
			// after the main transform.
			if (!snv)
			{
				MultiplyWeightingVector(result);
			}

			return result;
		} // Preprocess()


		/// <summary>
		/// Rebuilds means, sigmas and covariance for each identity. Submodel algorithms skip this
		/// because their own identities are not used for scoring.
		/// </summary>
		public void ComputeMatrices()
		{
			if (Algorithm == PcaAlgorithm.Submodel || Algorithm == PcaAlgorithm.SubmodelBruteForce)
			{
				return;
			}

			foreach (Identity identity in Identities.Values)
			{
				identity.ComputeMatrices();
			}
		}


		/// <summary>
		/// One parallel iteration per identity; each fills only its own identity's lists but reads
		/// the scores of all identities through NearestNeighbors.
		/// </summary>
		public void ComputeNearestNeighbors(ParallelOptions parallel_options)
		{
			List<String> keys = new List<String>(Identities.Keys);

			Parallel.For(0, keys.Count, parallel_options, ix =>
			{
				Identities[keys[ix]].ComputeNearestNeighbors(this);
				Console.WriteLine("Done: " + Identities[keys[ix]].Id);
			});
		}


		public void ComputeNearestNeighborsMahalanobis(ParallelOptions parallel_options)
		{
			List<String> keys = new List<String>(Identities.Keys);

			Parallel.For(0, keys.Count, parallel_options, ix =>
			{
				Identities[keys[ix]].ComputeNearestNeighborsMahalanobis(this);
				Console.WriteLine("Done: " + Identities[keys[ix]].Id);
			});
		}


		public double MahalanobisDistance(List<double> projection, Identity distribution)
		{
			return MahalanobisDistance(projection, distribution, projection.Count);
		}


		/// <summary>
		/// Uses the inverse transposed R from a thin QR of the centered training scores: g = R^-T
		/// (x - mean), so sum(g^2) = d^T (M^T M)^-1 d. Multiplying by the score count n turns M^T M
		/// into n times the covariance.
		/// </summary>
		public double MahalanobisDistance(List<double> projection, Identity distribution, int dim)
		{
			if (distribution.PcaDimension > distribution.Scores.Count)
			{
				throw new FactorAnalysis.LowRankException("Projection count must not be less then PCA dimension.");
			}

			if (dim > projection.Count)
			{
				throw new ArgumentException("Mahalanobis dimension must not be greater than projection dimension.");
			}

			// Only the first dim components of the projection and of the means take part.
			DenseVector dv_projection = new DenseVector(projection.GetRange(0, dim).ToArray());
			Vector dv_means = new DenseVector(distribution.Means.GetRange(0, dim).ToArray());
			Matrix projection_sub = (Matrix) (dv_projection - dv_means).ToColumnMatrix();
			Matrix g;

			// The cached factor is valid only for the identity's pca_dimension; the PcaDimension
			// setter keeps it equal to the model's, and other dimensions are computed fresh.
			if (dim == this.PcaDimension)
			{
				g = (Matrix) distribution.InverseRtMatrix.Multiply(projection_sub);
			}
			else
			{
				g = (Matrix) distribution.ComputeInverseRtMatrix(dim).Multiply(projection_sub);
			}

			// Squares g in place; for a single-column matrix L1Norm is the sum of absolute
			// entries, here the sum of squares. Example: scores 1 and 3, with mean 2, give R =
			// sqrt(2); the projection 4 gives g^2 = 2, times n = 2 is 4, so the distance is 2,
			// which is two population sigmas.
			g.PointwisePower(2, g);
			double distance = Math.Sqrt(g.L1Norm() * distribution.Scores.Count);

			return distance;
		}


		/// <summary>
		/// Measures how far identity name1's mean sits inside identity name2's distribution;
		/// swapping the names generally gives a different value.
		/// </summary>
		public double MahalanobisDistance(String name1, String name2)
		{
			return MahalanobisDistance(Identities[name1].Means, Identities[name2]);
		}


		public double CalculateMeasure(List<double> projection, Identity distribution)
		{
			return CalculateMeasure(projection, distribution, Algorithm);
		}


		/// <summary>
		/// Most cases map the result to a larger-is-better score. DiscriminantAnalysis returns a
		/// raw distance instead, and NormalizeMeasure later turns it into a probability.
		/// </summary>
		public double CalculateMeasure(List<double> projection, Identity distribution, PcaAlgorithm algorithm)
		{
			switch (algorithm)
			{
				case PcaAlgorithm.Correlation:
				{
					DataSet projection_dataset = new DataSet(projection, distribution.Means);
					double corr = projection_dataset.Corr();
					// Maps the correlation range -1..1 onto 0..1; for example, a correlation of
					// 0.6 becomes 0.8.
					return (corr + 1.0) / 2.0;
				}

				case PcaAlgorithm.NormalizedDistance:
				{
					// Builds weights 1/sigma per component and a scale of sqrt(sum sigma^2). Norm2
					// uses the weights, the result is divided by that scale and by MatchFactor,
					// and 1/(1+d) turns it into a score: d = 0 gives 1, d = 1 gives 0.5.
					List<double> norm = new List<double>();
					double sum = 0.0;

					foreach (double sigma in distribution.Sigmas)
					{
						sum += Math.Pow(sigma, 2.0);
						norm.Add(1.0 / sigma);
					}

					double sigma_norm = Math.Sqrt(sum);

					DataSet coefficients = new DataSet(projection, distribution.Means);
					double normalized_distance = coefficients.Norm2(norm) / sigma_norm * this.MatchFactor;

					return 1.0 / (1.0 + normalized_distance);
				}

				case PcaAlgorithm.SimplifiedProbabilityDensity:
				{
					double sum = 0.0;
					double factor = 1.0;

					// Iterates over projection.Count, so Means and Sigmas must be at least that
					// long. The result is exp(-sum z^2) divided by the product of sigmas, with no
					// normalization constant; NormalizeMeasure rescales it across identities.
					for (int idx = 0; idx < projection.Count; idx++)
					{
						sum += Math.Pow((projection[idx] - distribution.Means[idx]) / distribution.Sigmas[idx], 2.0);
						factor /= distribution.Sigmas[idx];
					}

					return factor * Math.Exp(-sum);
				}

				case PcaAlgorithm.MahalanobisDistanceQR:
				{
					// Squared distance times MatchFactor, mapped to 1/(1+d). Example: a distance
					// of 2 with factor 1 gives 4, which becomes 0.2. The value can only be
					// negative if MatchFactor is negative.
					double normalized_distance = Math.Pow(this.MahalanobisDistance(projection, distribution), 2.0);
					normalized_distance *= this.MatchFactor;

					if (normalized_distance < 0.0)
					{
						return 0.0;
					}

					return 1.0 / (1.0 + normalized_distance);
				}

				case PcaAlgorithm.DiscriminantAnalysis:
				{
					// Smaller is better here; NormalizeMeasure converts the distance with
					// exp(-d^2/2), which is why a negative value is sent to MaxValue.
					double normalized_distance = this.MahalanobisDistance(projection, distribution);

					if (normalized_distance < 0.0)
					{
						return double.MaxValue;
					}

					return normalized_distance;
				}

				case PcaAlgorithm.ProbabilityDensity:
				{
					if (distribution.PcaDimension > distribution.Scores.Count)
					{
						throw new FactorAnalysis.LowRankException("Projection count must not be less then PCA dimension.");
					}

					DenseVector dv_projection = new DenseVector(projection.ToArray());
					DenseVector dv_means = new DenseVector(distribution.Means.ToArray());
					Matrix projection_sub = (Matrix) (dv_projection - dv_means).ToRowMatrix();
					double size = distribution.PcaDimension;

					// Math.NET's Cholesky factor is lower triangular L with C = L L^T, so its
					// transpose U gives d U^-1 U^-T d^T = d C^-1 d^T. The sum of log diag(U) is
					// half of log det C, so the return value is the multivariate normal density.
					Matrix r_transpose = (Matrix) distribution.CovarianceMatrix.Cholesky().Factor.Transpose();

					Matrix tmp = (Matrix) projection_sub.Multiply(r_transpose.Inverse());

					double log_det_sum = 0;
					double tmp_square_sum = 0;

					for (int idx = 0; idx < distribution.PcaDimension; idx++)
					{
						log_det_sum += Math.Log(r_transpose[idx, idx]);
						tmp_square_sum += tmp[0, idx] * tmp[0, idx];
					}

					return Math.Exp(-0.5 * tmp_square_sum - log_det_sum - 0.5 * size * Math.Log(2 * Math.PI));
				}

				case PcaAlgorithm.CosineMeasure:
				{
					DenseVector dv_projection = new DenseVector(projection.ToArray());
					DenseVector dv_means = new DenseVector(distribution.Means.ToArray());
					// The plain cosine in -1..1, unlike the other similarity cases; a zero-length
					// vector on either side divides by zero.
					double cos_measure = (dv_projection * dv_means) / (dv_projection.Norm(2) * dv_means.Norm(2));
					return cos_measure;
				}

				case PcaAlgorithm.SharedNearestNeighbor:
				{
					throw new NotSupportedException("Algorithm SharedNearestNeighbor is not supported anymore.");
				}

				case PcaAlgorithm.BackProjection:
				{
					// Compares the two reconstructed spectra at full wavelength resolution; the
					// difference is scaled by a fixed factor before its RMS is taken and mapped to
					// 1/(1+rms).
					DataSet difference = (GetBackProjection(projection) - GetBackProjection(distribution.Means));
					difference *= 100000.0;
					double rms = difference.YRms();
					return 1.0 / (1.0 + rms);
				}

				case PcaAlgorithm.MahalanobisSNN:
				{
					throw new NotSupportedException("Algorithm MahalanobisSNN is not supported anymore.");
				}

				case PcaAlgorithm.EuclideanDistance:
				{
					DataSet coefficients = new DataSet(projection, distribution.Means);
					double norm = coefficients.Norm2();
					return 1.0 / (1.0 + norm);
				}

				default:
				{
					throw new Exception(String.Format("Unknown PCA Algorithm: {0}", Enum.GetName(typeof(PcaAlgorithm), Algorithm)));
				}
			}
		}


		/// <summary>
		/// Ranks the identities by MahalanobisDistanceQR, then takes the training scores of up to
		/// the first 20 result entries. It computes Euclidean distances to p on the first
		/// PcaDimension components and keeps the 100 smallest after sorting.
		/// </summary>
		private List<NearestNeighbor> NearestNeighbors(List<double> p)
		{
			PcaResult result = new PcaResult();

			foreach (Identity identity in Identities.Values)
			{
				double measure = CalculateMeasure(p, identity, PcaAlgorithm.MahalanobisDistanceQR);

				if (Double.IsNaN(measure) || Double.IsInfinity(measure))
				{
					throw new Exception("Distance is not a valid number");
				}

				PcaMatch match = new PcaMatch(identity.Id, measure);
				result.Add(match);
			}

			List<NearestNeighbor> nn = new List<NearestNeighbor>();

			for (int idx = 0; idx < 20; idx++)
			{
				if (idx >= result.Count)
				{
					break;
				}

				Identity id = Identities[result[idx].Id];

				foreach (List<double> scores in id.Scores)
				{
					DataSet dist;

					if (scores.Count > this.PcaDimension)
					{
						dist = new DataSet(p, scores.GetRange(0, PcaDimension));
					}
					else
					{
						dist = new DataSet(p, scores);
					}

					// The hash uses the full score vector, which identifies the neighbour
					// independently of truncation; the weight 1/count lets an identity with many
					// training samples count for less per sample.
					int hash = HashCode(scores);
					double norm = dist.Norm2();
					nn.Add(new NearestNeighbor(id.Id, hash, norm, 1.0 / id.Scores.Count));
				}
			}

			nn.Sort();

			if (nn.Count > 100)
			{
				nn.RemoveRange(100, nn.Count - 100);
			}

			nn.TrimExcess();
			return nn;
		}


		private List<NearestNeighbor> NearestNeighborsMahalanobis(List<double> p)
		{
			List<NearestNeighbor> nn = new List<NearestNeighbor>();

			foreach (Identity identity in Identities.Values)
			{
				double mdist = CalculateMeasure(p, identity, PcaAlgorithm.MahalanobisDistanceQR);

				if (Double.IsNaN(mdist) || Double.IsInfinity(mdist))
				{
					throw new Exception("Distance is not a valid number");
				}

				int hash = HashCode(identity.Means);
				// Inverts the 1/(1+d) mapping back to d, the MatchFactor-scaled squared distance;
				// for example, a measure of 0.2 gives 4. There is one entry per identity, each
				// with weight 1.
				nn.Add(new NearestNeighbor(identity.Id, hash, 1.0 / mdist - 1.0, 1.0));
			}

			nn.Sort();

			if (nn.Count > 100)
			{
				nn.RemoveRange(100, nn.Count - 100);
			}

			nn.TrimExcess();
			return nn;
		}


		private void NormalizeMeasure(PcaResult result)
		{
			NormalizeMeasure(result, Algorithm);
		}


		/// <summary>
		/// Scores that are already similarity values pass through unchanged. The density scores are
		/// divided by their total, and discriminant distances become a softmax over exp(-d^2/2).
		/// </summary>
		private void NormalizeMeasure(PcaResult result, PcaAlgorithm algorithm)
		{
			switch (algorithm)
			{
				case PcaAlgorithm.NormalizedDistance:
				case PcaAlgorithm.Correlation:
				case PcaAlgorithm.MahalanobisDistanceQR:
				case PcaAlgorithm.CosineMeasure:
				case PcaAlgorithm.SharedNearestNeighbor:
				case PcaAlgorithm.BackProjection:
				case PcaAlgorithm.MahalanobisSNN:
				case PcaAlgorithm.EuclideanDistance:
				case PcaAlgorithm.Submodel:
				case PcaAlgorithm.SubmodelBruteForce:
				{
					break;
				}

				case PcaAlgorithm.SimplifiedProbabilityDensity:
				case PcaAlgorithm.ProbabilityDensity:
				{
					double sum = 0.0;

					foreach (PcaMatch match in result)
					{
						sum += match.Significance;
					}

					// An all-zero total leaves the densities as they are rather than dividing by
					// zero.
					if (sum == 0.0)
					{
						break;
					}

					foreach (PcaMatch match in result)
					{
						match.SetSignificance(match.Significance / sum);
					}

					break;
				}

				case PcaAlgorithm.DiscriminantAnalysis:
				{
					double sum = 0.0;

					foreach (PcaMatch match in result)
					{
						// Zero terms are counted as double.Epsilon so that log(sum) stays finite
						// even when every distance is huge.
						double value = Math.Exp(-Math.Pow(match.Significance, 2.0) / 2.0);
						value = value == 0.0 ? double.Epsilon : value;
						sum += value;
					}

					double log_sum = Math.Log(sum);

					for (int idx = 0; idx < result.Count; idx++)
					{
						// exp(-d^2/2 - log sum) equals exp(-d^2/2)/sum. Example: distances 0 and 2
						// give 1 and 0.135, so the significances are 0.881 and 0.119. The values
						// change, so the result is marked unsorted.
						result[idx].SetSignificance(Math.Exp(-Math.Pow(result[idx].Significance, 2.0) / 2.0 - log_sum));
					}

					result.IsSorted = false;
					break;
				}

				default:
				{
					throw new Exception(String.Format("Unknown classification algorithm: {0}", Enum.GetName(typeof(PcaAlgorithm), algorithm)));
				}
			}
		}


		/// <summary>
		/// Rates only the first RankingLimit entries of the result. Confidence falls linearly with
		/// the squared distance, from 1 at distance 0 to ConfidenceThreshold at OutlierFactor times
		/// the farthest training score of that identity.
		/// </summary>
		private void RateResult(PcaResult result, List<double> projection)
		{
			DataSet backprojected = GetBackProjection(projection);

			for (int idx = 0; idx < RankingLimit; idx++)
			{
				if (idx > result.Count - 1)
				{
					break;
				}

				PcaModel.Identity id = Identities[result[idx].Id];
				double mdist = MahalanobisDistance(projection, id, PcaDimension);
				double mdist_max = 0.0;

				foreach (List<double> sc in id.Scores)
				{
					// Each training score is cut to projection.Count components (pca_dimension),
					// and the identity's largest self-distance sets the outlier scale.
					double dist = MahalanobisDistance(sc.GetRange(0, projection.Count), id, PcaDimension);

					if (dist > mdist_max)
					{
						mdist_max = dist;
					}
				}

				// Example: ConfidenceThreshold 0.8, OutlierFactor 2, farthest training distance 3.
				// A distance of 6 gives 0.8, a distance of 3 gives 0.95, and beyond 6 the value
				// drops below the threshold and can go negative.
				result[idx].SetConfidence(Math.Pow(mdist, 2.0) * (ConfidenceThreshold - 1.0) / Math.Pow(mdist_max * OutlierFactor, 2.0) + 1.0);
				result[idx].SetDistance(mdist);

				// Correlates the identity's back-projected mean with the back-projected sample
				// over all input wavelengths, so the correlation reflects the spectral shape
				// rather than the score distance.
				DataSet signed_difference = new DataSet(GetBackProjection(Identities[result[idx].Id].Means).Y, backprojected.Y);
				result[idx].SetCorrelation(signed_difference.Corr());
			}
		}


		/// <summary>
		/// A value equal to a threshold passes. With the default CorrelationThreshold of -1, any
		/// correlation of -1 or more passes.
		/// </summary>
		public bool CheckMatch(PcaMatch match)
		{
			if (match.Significance < SignificanceThreshold)
			{
				return false;
			}

			if (match.Confidence < ConfidenceThreshold)
			{
				return false;
			}

			if (match.Correlation < CorrelationThreshold)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Classifies every spectrum in parallel into an array slot by index, then compares the
		/// first match of each result with the expected id. A prediction also counts as a hit when
		/// the model structure treats both ids as the same classification for this ModelId.
		/// </summary>
		public VerificationResult Verify(SpectrumList spectra, List<String> ids, Structure model_structure, ParallelOptions parallel_options)
		{
			if (spectra.Count != ids.Count)
			{
				throw new System.Exception("Spectrum count must be equal to name count.");
			}

			Exception exception = null;

			Array pca_results = Array.CreateInstance(typeof(PcaResult), spectra.Count);

			Parallel.For(0, spectra.Count, parallel_options, ix =>
			{
				try
				{
					pca_results.SetValue(Classify(spectra[ix]), ix);
					ConsoleSpinner.Turn(ix, spectra.Count - 1);
				}
				catch (Exception ex)
				{
					// If any iteration throws, one caught exception is returned and no tallies are
					// made.
					exception = ex;
				}
			});

			VerificationResult result = new VerificationResult();

			if (exception != null)
			{
				result.Exception = exception;
				return result;
			}

			for (int i = 0; i < pca_results.Length; i++)
			{
				PcaResult pca_result = (PcaResult) pca_results.GetValue(i);

				if ((pca_result[0].Id == ids[i]) || ((model_structure != null) && model_structure.Models.Any(model => model.Id == this.ModelId) && model_structure.GetModel(this.ModelId).IsSameClassification(pca_result[0].Id, ids[i])))
				{
					result.Hit(ids[i]);
				}
				else
				{
					result.Miss(ids[i]);
				}
			}

			return result;
		}


		/// <summary>
		/// Works on precomputed scores, so no preprocessing runs; the progress counter is increased
		/// under a lock so each spinner call sees a distinct count.
		/// </summary>
		public VerificationResult Verify(List<List<double>> scores, List<String> ids, Structure model_structure, ParallelOptions parallel_options)
		{
			Exception exception = null;

			Array pca_results = Array.CreateInstance(typeof(PcaResult), scores.Count);

			Mutex mutex = new Mutex();
			int count = 0;

			Parallel.For(0, scores.Count, parallel_options, ix =>
			{
				try
				{
					pca_results.SetValue(ClassifyScore(scores[ix]), ix);

					lock (mutex)
					{
						int my_count = count++;
						ConsoleSpinner.Turn(my_count, scores.Count - 1);
					}
				}
				catch (Exception ex)
				{
					exception = ex;
				}
			});

			VerificationResult result = new VerificationResult();

			if (exception != null)
			{
				result.Exception = exception;
				return result;
			}

			for (int i = 0; i < pca_results.Length; i++)
			{
				PcaResult pca_result = (PcaResult) pca_results.GetValue(i);

				// An expected id marked as no-id always counts as a hit, while a predicted no-id
				// always counts as a miss.
				if (SpectrumId.IsNoId(ids[i]))
				{
					result.Hit(ids[i]);
					continue;
				}

				if (!SpectrumId.IsNoId(pca_result[0].Id))
				{
					if ((pca_result[0].Id == ids[i]) || ((model_structure != null) && model_structure.Models.Any(model => model.Id == this.ModelId) && model_structure.GetModel(this.ModelId).IsSameClassification(pca_result[0].Id, ids[i])))
					{
						result.Hit(ids[i]);
						continue;
					}
				}

				result.Miss(ids[i]);
			}

			return result;
		}


		/// <summary>
		/// Resubstitution check: the model's own training scores, cut to pca_dimension, are
		/// classified and compared with the identities they came from.
		/// </summary>
		public VerificationResult Verify(Structure model_structure, ParallelOptions parallel_options)
		{
			List<String> ids = new List<String>();
			List<List<double>> scores = new List<List<double>>();

			foreach (Identity id in Identities.Values)
			{
				foreach (List<double> score in id.Scores)
				{
					ids.Add(id.Id);
					scores.Add(score.GetRange(0, pca_dimension));
				}
			}

			return Verify(scores, ids, model_structure, parallel_options);
		}


		/// <summary>
		/// Dictionary.Add throws on a duplicate Id, so an existing set is never silently replaced.
		/// </summary>
		public void AddParameterSet(ParameterSet parameter_set)
		{
			ParameterSets.Add(parameter_set.Id, parameter_set);
		}


		/// <summary>
		/// Writes indented XML with tabs, newline characters and one attribute per line; only data
		/// members are written, so identities and matrices are not part of the file.
		/// </summary>
		public static void Write(PcaModel pca_model, String file_path)
		{
			XmlWriterSettings xmlws = new XmlWriterSettings();
			xmlws.Indent = true;
			xmlws.IndentChars = "\t";
			xmlws.NewLineOnAttributes = true;
			xmlws.NewLineChars = "\n";

			using (XmlWriter xw = XmlWriter.Create(file_path, xmlws))
			{
				DataContractSerializer dcs = new DataContractSerializer(typeof(PcaModel));
				dcs.WriteObject(xw, pca_model);
			}
		}


		public static PcaModel Read(Stream stream)
		{
			// The default XmlDictionaryReaderQuotas limits apply to the reader; a null object from
			// the serializer is turned into a SerializationException.
			using (XmlDictionaryReader xr = XmlDictionaryReader.CreateTextReader(stream, new XmlDictionaryReaderQuotas()))
			{
				DataContractSerializer dcs = new DataContractSerializer(typeof(PcaModel));
				PcaModel result = (PcaModel) dcs.ReadObject(xr, true);

				if (result == null)
				{
					throw new SerializationException(Catalog.GetString("Cannot deserialize PCA Model."));
				}

				return result;
			}
		}


		public static PcaModel Read(String file_path)
		{
			using (FileStream fs = new FileStream(file_path, FileMode.Open, FileAccess.Read))
			{
				return Read(fs);
			}
		}


		/// <summary>
		/// Order-insensitive XOR of the element hashes; equal values cancel in pairs, so [1.0, 1.0]
		/// and [] both give 0.
		/// </summary>
		public static int HashCode(List<double> projection)
		{
			int hash = 0;

			foreach (double d in projection)
			{
				hash ^= d.GetHashCode();
			}

			return hash;
		}


		/// <summary>
		/// Mixes the scalar settings with a multiply-by-397 step. Dictionary entries are folded in
		/// enumeration order, and submodel hashes recurse. Null checks cover members that are not
		/// restored by deserialization.
		/// </summary>
		public override int GetHashCode()
		{
			int hash_code = 17;

			hash_code = (hash_code ^ Algorithm.GetHashCode()) * 397;
			hash_code = (hash_code ^ (AutoScaleParameter?.GetHashCode() ?? 0)) * 397;
			hash_code = (hash_code ^ ConfidenceThreshold.GetHashCode()) * 397;
			hash_code = (hash_code ^ CorrelationThreshold.GetHashCode()) * 397;
			hash_code = (hash_code ^ DerivativeOrder.GetHashCode()) * 397;
			hash_code = (hash_code ^ MatchFactor.GetHashCode()) * 397;
			hash_code = (hash_code ^ (MscParameter?.GetHashCode() ?? 0)) * 397;
			hash_code = (hash_code ^ Name.GetHashCode()) * 397;
			hash_code = (hash_code ^ ModelId.GetHashCode()) * 397;
			hash_code = (hash_code ^ OutlierFactor.GetHashCode()) * 397;
			hash_code = (hash_code ^ PcaDimension.GetHashCode()) * 397;
			hash_code = (hash_code ^ PolynomialOrder.GetHashCode()) * 397;
			hash_code = (hash_code ^ Preprocessing.GetHashCode()) * 397;
			hash_code = (hash_code ^ ProjectionDimension.GetHashCode()) * 397;
			hash_code = (hash_code ^ RankingLimit.GetHashCode()) * 397;
			hash_code = (hash_code ^ SignificanceThreshold.GetHashCode()) * 397;
			hash_code = (hash_code ^ SnnCount.GetHashCode()) * 397;
			hash_code = (hash_code ^ SnnThreshold.GetHashCode()) * 397;
			hash_code = (hash_code ^ SubstanceType.GetHashCode()) * 397;
			hash_code = (hash_code ^ (TMatrix?.GetHashCode() ?? 0)) * 397;
			hash_code = (hash_code ^ WindowSize.GetHashCode()) * 397;
			hash_code = (hash_code ^ (XCenter?.GetHashCode() ?? 0));

			foreach (string key in ParameterSets.Keys)
			{
				hash_code = (hash_code * 397) ^ key.GetHashCode();
				hash_code = (hash_code ^ ParameterSets[key].GetHashCode());
			}

			if (Identities != null)
			{
				foreach (string key in Identities.Keys)
				{
					hash_code = (hash_code * 397) ^ key.GetHashCode();
					hash_code = (hash_code ^ Identities[key].GetHashCode());
				}
			}

			if (Submodels != null)
			{
				foreach (string key in Submodels.Keys)
				{
					hash_code = (hash_code * 397) ^ key.GetHashCode();
					hash_code = (hash_code ^ Submodels[key].GetHashCode());
				}
			}

			foreach (double d in InputWavelengths)
			{
				hash_code = (hash_code * 397) ^ d.GetHashCode();
			}

			if (WeightingVector != null)
			{
				foreach (double d in WeightingVector)
				{
					hash_code = (hash_code * 397) ^ d.GetHashCode();
				}
			}

			return hash_code;
		}


		/// <summary>
		/// Dictionaries are compared pair by pair in enumeration order with SequenceEqual; Identity
		/// does not override Equals, so identities match only when they are the same objects.
		/// </summary>
		public override bool Equals(object obj)
		{
			PcaModel other = obj as PcaModel;

			if (other == null)
			{
				return false;
			}

			if ((!Algorithm.Equals(other.Algorithm)) ||
			    (AutoScaleParameter == null && other.AutoScaleParameter != null) ||
			    (AutoScaleParameter != null && !AutoScaleParameter.Equals(other.AutoScaleParameter)) ||
			    (!ConfidenceThreshold.Equals(other.ConfidenceThreshold)) ||
			    (!CorrelationThreshold.Equals(other.CorrelationThreshold)) ||
			    (!DerivativeOrder.Equals(other.DerivativeOrder)) ||
			    (!MatchFactor.Equals(other.MatchFactor)) ||
			    (MscParameter == null && other.MscParameter != null) ||
			    (MscParameter != null && !MscParameter.Equals(other.MscParameter)) ||
			    (!Name.Equals(other.Name)) ||
			    (!ModelId.Equals(other.ModelId)) ||
			    (!OutlierFactor.Equals(other.OutlierFactor)) ||
			    (!PcaDimension.Equals(other.PcaDimension)) ||
			    (!PolynomialOrder.Equals(other.PolynomialOrder)) ||
			    (!Preprocessing.Equals(other.Preprocessing)) ||
			    (!ProjectionDimension.Equals(other.ProjectionDimension)) ||
			    (!RankingLimit.Equals(other.RankingLimit)) ||
			    (!SignificanceThreshold.Equals(other.SignificanceThreshold)) ||
			    (!SnnCount.Equals(other.SnnCount)) ||
			    (!SnnThreshold.Equals(other.SnnThreshold)) ||
			    (!SubstanceType.Equals(other.SubstanceType)) ||
			    (TMatrix == null && other.TMatrix != null) ||
			    (TMatrix != null && !TMatrix.Equals(other.TMatrix)) ||
			    (!WindowSize.Equals(other.WindowSize)) ||
			    (XCenter == null && other.XCenter != null) ||
			    (XCenter != null && !XCenter.Equals(other.XCenter)) ||
			    (ParameterSets == null && other.ParameterSets != null) ||
			    (ParameterSets != null && !ParameterSets.SequenceEqual(other.ParameterSets)) ||
			    (Identities == null && other.Identities != null) ||
			    (Identities != null && !Identities.SequenceEqual(other.Identities)) ||
			    (Submodels == null && other.Submodels != null) ||
			    (Submodels != null && !Submodels.SequenceEqual(other.Submodels)) ||
			    (!InputWavelengths.SequenceEqual(other.InputWavelengths)) ||
			    (!WeightingVector.SequenceEqual(other.WeightingVector)))
			{
				return false;
			}

			return true;
		}


		public override string ToString()
		{
			return ToString(String.Empty, CultureInfo.CurrentCulture);
		}


		/// <summary>
		/// One labelled line per setting, each starting with prefix; the numeric parameters are
		/// formatted with the given culture.
		/// </summary>
		public string ToString(string prefix, CultureInfo culture)
		{
			var sb = new StringBuilder();
			sb.AppendFormat("{1}Identifier:             {0}\n", Name, prefix);
			sb.AppendFormat("{1}Model ID:               {0}\n", ModelId, prefix);
			sb.AppendFormat("{1}Algorithm:              {0}\n", Algorithm, prefix);
			sb.AppendFormat("{1}Preprocessing:          {0}\n", Preprocessing, prefix);
			sb.AppendFormat("{1}Identity count:         {0}\n", Identities.Count, prefix);
			sb.AppendFormat("{1}Wavelengths:            {0}\n", FactorAnalysis.WavelengthsToString(InputWavelengths, "-", culture), prefix);
			sb.AppendFormat("{1}Scores dimension:       {0}\n", ProjectionDimension, prefix);
			sb.AppendFormat("{1}PCA dimension:          {0}\n", PcaDimension, prefix);
			sb.AppendFormat("{1}Polynomial order:       {0}\n", PolynomialOrder, prefix);
			sb.AppendFormat("{1}Window size:            {0}\n", WindowSize, prefix);
			sb.AppendFormat("{1}Derivative order:       {0}\n", DerivativeOrder, prefix);
			sb.AppendFormat("{1}Outlier factor:         {0}\n", OutlierFactor.ToString(culture), prefix);
			sb.AppendFormat("{1}Match factor:           {0}\n", MatchFactor.ToString(culture), prefix);
			sb.AppendFormat("{1}Significance threshold: {0}\n", SignificanceThreshold.ToString(culture), prefix);
			sb.AppendFormat("{1}Confidence threshold:   {0}\n", ConfidenceThreshold.ToString(culture), prefix);
			sb.AppendFormat("{1}Correlation threshold:  {0}\n", CorrelationThreshold.ToString(culture), prefix);
			sb.AppendFormat("{1}Ranking limit:          {0}\n", RankingLimit, prefix);
			return sb.ToString();
		}

		//--------------------------------------------------------------

		[DataMember]
		public double MatchFactor
		{
			// All six parameter properties follow this pattern. During deserialization the
			// selection is still null, so the value goes into default_parameter_set, which is read
			// earlier because members with no order are processed alphabetically.
			get
			{
				if (!String.IsNullOrEmpty(this.current_parameter_set) && this.ParameterSets.ContainsKey(this.current_parameter_set))
				{
					return this.ParameterSets[this.current_parameter_set].MatchFactor;
				}

				return this.default_parameter_set.MatchFactor;
			}

			set
			{
				if (!String.IsNullOrEmpty(this.current_parameter_set) && this.ParameterSets.ContainsKey(this.current_parameter_set))
				{
					this.ParameterSets[this.current_parameter_set].MatchFactor = value;
					return;
				}

				this.default_parameter_set.MatchFactor = value;
			}
		}


		[DataMember]
		public double OutlierFactor
		{
			get
			{
				if (!String.IsNullOrEmpty(this.current_parameter_set) && this.ParameterSets.ContainsKey(this.current_parameter_set))
				{
					return this.ParameterSets[this.current_parameter_set].OutlierFactor;
				}

				return this.default_parameter_set.OutlierFactor;
			}

			set
			{
				if (!String.IsNullOrEmpty(this.current_parameter_set) && this.ParameterSets.ContainsKey(this.current_parameter_set))
				{
					this.ParameterSets[this.current_parameter_set].OutlierFactor = value;
					return;
				}

				this.default_parameter_set.OutlierFactor = value;
			}
		}


		public double SignificanceThreshold
		{
			get
			{
				if (!String.IsNullOrEmpty(this.current_parameter_set) && this.ParameterSets.ContainsKey(this.current_parameter_set))
				{
					return this.ParameterSets[this.current_parameter_set].SignificanceThreshold;
				}

				return this.default_parameter_set.SignificanceThreshold;
			}

			set
			{
				if (!String.IsNullOrEmpty(this.current_parameter_set) && this.ParameterSets.ContainsKey(this.current_parameter_set))
				{
					this.ParameterSets[this.current_parameter_set].SignificanceThreshold = value;
					return;
				}

				this.default_parameter_set.SignificanceThreshold = value;
			}
		}


		public double ConfidenceThreshold
		{
			get
			{
				if (!String.IsNullOrEmpty(this.current_parameter_set) && this.ParameterSets.ContainsKey(this.current_parameter_set))
				{
					return this.ParameterSets[this.current_parameter_set].ConfidenceThreshold;
				}

				return this.default_parameter_set.ConfidenceThreshold;
			}

			set
			{
				if (!String.IsNullOrEmpty(this.current_parameter_set) && this.ParameterSets.ContainsKey(this.current_parameter_set))
				{
					this.ParameterSets[this.current_parameter_set].ConfidenceThreshold = value;
					return;
				}

				this.default_parameter_set.ConfidenceThreshold = value;
			}
		}


		public double CorrelationThreshold
		{
			get
			{
				if (!String.IsNullOrEmpty(this.current_parameter_set) && this.ParameterSets.ContainsKey(this.current_parameter_set))
				{
					return this.ParameterSets[this.current_parameter_set].CorrelationThreshold;
				}

				return this.default_parameter_set.CorrelationThreshold;
			}

			set
			{
				if (!String.IsNullOrEmpty(this.current_parameter_set) && this.ParameterSets.ContainsKey(this.current_parameter_set))
				{
					this.ParameterSets[this.current_parameter_set].CorrelationThreshold = value;
					return;
				}

				this.default_parameter_set.CorrelationThreshold = value;
			}
		}


		public int RankingLimit
		{
			get
			{
				if (!String.IsNullOrEmpty(this.current_parameter_set) && this.ParameterSets.ContainsKey(this.current_parameter_set))
				{
					return this.ParameterSets[this.current_parameter_set].RankingLimit;
				}

				return this.default_parameter_set.RankingLimit;
			}

			set
			{
				if (!String.IsNullOrEmpty(this.current_parameter_set) && this.ParameterSets.ContainsKey(this.current_parameter_set))
				{
					this.ParameterSets[this.current_parameter_set].RankingLimit = value;
					return;
				}

				this.default_parameter_set.RankingLimit = value;
			}
		}


		/// <summary>
		/// Reports the first identity's projection dimension when any identity exists, so the
		/// stored field matters only for an empty model.
		/// </summary>
		public int ProjectionDimension
		{
			get
			{
				if ((identities == null) || (identities.Count == 0))
				{
					return this.projection_dimension;
				}

				foreach (Identity id in Identities.Values)
				{
					return id.ProjectionDimension;
				}

				return 0;
			}
			set
			{
				this.projection_dimension = value;
			}
		}


		public int PcaDimension
		{
			get { return this.pca_dimension; }

			// Pushes the new size to each identity, which validates it and clears that identity's
			// caches, then rebuilds the matrices right away. If an identity rejects the value, the
			// identities before it keep the new size and the model field does not change.
			set
			{
				foreach (Identity id in Identities.Values)
				{
					id.PcaDimension = value;
				}
				this.pca_dimension = value;
				ComputeMatrices();
			}
		}


		public Dictionary<String, Identity> Identities
		{
			get { return identities; }
		}


		public Matrix TMatrix
		{
			get { return t_matrix; }
			internal set { t_matrix = value; }
		}


		public Vector XCenter
		{
			get { return x_center; }
			internal set { x_center = value; }
		}


		public Dictionary<String, PcaModel> Submodels
		{
			get { return submodels; }
		}


		public String CurrentParameterSet
		{
			get
			{
				return current_parameter_set;
			}
			set
			{
				current_parameter_set = value;
			}
		}


		/// <summary>
		/// Holds the settings that are swapped as a group; its constructor supplies the values a
		/// new model's default set starts with.
		/// </summary>
		[DataContract(Name = "ParameterSet", Namespace = "http://www.obrinex.com/spectroscopy")]
		public class ParameterSet : IExtensibleDataObject
		{
			[NonSerialized]
			private ExtensionDataObject extension_data;

			[DataMember]
			public String Id
			{
				get; private set;
			}

			[DataMember]
			public double MatchFactor
			{
				get; set;
			}

			[DataMember]
			public double OutlierFactor
			{
				get; set;
			}

			[DataMember]
			public double SignificanceThreshold
			{
				get; set;
			}

			[DataMember]
			public double ConfidenceThreshold
			{
				get; set;
			}

			[DataMember]
			public double CorrelationThreshold
			{
				get; set;
			}

			[DataMember]
			public int RankingLimit
			{
				get; set;
			}

			public ParameterSet(String id)
			{
				this.Id = id;
				this.MatchFactor = 1.0;
				this.OutlierFactor = 2.0;
				this.SignificanceThreshold = 0.85;
				this.ConfidenceThreshold = 0.8;
				this.CorrelationThreshold = -1;
				this.RankingLimit = 20;
			}


			public override string ToString()
			{
				return string.Format(
					"[ParameterSet: Id={0}, MatchFactor={1}, OutlierFactor={2}, SignificanceThreshold={3}, ConfidenceThreshold={4}, CorrelationThreshold={5}, RankingLimit={6}]",
					this.Id, this.MatchFactor, this.OutlierFactor, this.SignificanceThreshold, this.ConfidenceThreshold, this.CorrelationThreshold, this.RankingLimit);
			}


			/// <summary>
			/// Mixes all seven members with the same 397 multiply-and-XOR scheme that PcaModel
			/// uses, so equal sets hash equally.
			/// </summary>
			public override int GetHashCode()
			{
				return
					((((((17 ^ this.Id.GetHashCode()) * 397 ^ this.MatchFactor.GetHashCode()) * 397 ^ this.OutlierFactor.GetHashCode()) * 397 ^
					   this.SignificanceThreshold.GetHashCode()) * 397 ^
					  this.ConfidenceThreshold.GetHashCode()) * 397 ^
					 this.CorrelationThreshold.GetHashCode()) * 397 ^ this.RankingLimit.GetHashCode();
			}


			public override bool Equals(object o)
			{
				ParameterSet other = o as ParameterSet;

				if (other == null)
				{
					return false;
				}

				if (!this.Id.Equals(other.Id) ||
				    !this.MatchFactor.Equals(other.MatchFactor) ||
				    !this.OutlierFactor.Equals(other.OutlierFactor) ||
				    !this.SignificanceThreshold.Equals(other.SignificanceThreshold) ||
				    !this.ConfidenceThreshold.Equals(other.ConfidenceThreshold) ||
				    !this.CorrelationThreshold.Equals(other.CorrelationThreshold) ||
				    !this.RankingLimit.Equals(other.RankingLimit))
				{
					return false;
				}

				return true;
			}


			public ExtensionDataObject ExtensionData
			{
				get { return this.extension_data; }
				set { this.extension_data = value; }
			}
		}


		public DataSet.AutoScaleParameter AutoScaleParameter
		{
			get { return this.auto_scale_parameter; }
			set { this.auto_scale_parameter = value; }
		}
		[NonSerialized]
		private DataSet.AutoScaleParameter auto_scale_parameter;

		public DataSet.MscParameter MscParameter
		{
			get { return this.msc_parameter; }
			set { this.msc_parameter = value; }
		}
		[NonSerialized]
		private DataSet.MscParameter msc_parameter;

		public ExtensionDataObject ExtensionData
		{
			get { return this.extension_data; }
			set { this.extension_data = value; }
		}


		/// <summary>
		/// One trained class: its raw score vectors plus lazily computed statistics over their
		/// first pca_dimension components.
		/// </summary>
		public class Identity
		{

			public string Id { get; }
			public List<List<double>> Scores { get; }
			public List<string> FullNames { get; }
			private int pca_dimension;

			private List<double> means;
			private List<double> sigmas;
			private Matrix covariance_matrix;
			private Matrix inverse_rt_matrix;
			private Nullable<double> det_covariance_matrix;

			/// <summary>
			/// The check rejects a PCA dimension larger than the score length, and the mean
			/// spectrum is copied so the caller's data set is not shared.
			/// </summary>
			public Identity(string id, int projection_dimension, int pca_dimension, DataSet mean_spectrum)
			{
				this.Id = id;
				this.Scores = new List<List<double>>();
				this.FullNames = new List<string>();

				this.NearestNeighborLists = new List<List<NearestNeighbor>>();

				this.ProjectionDimension = projection_dimension;

				if (pca_dimension > ProjectionDimension)
				{
					throw new Exception(Catalog.GetString("Projection dimension count must not be less than PCA dimension count."));
				}

				this.pca_dimension = pca_dimension;

				if (mean_spectrum != null)
				{
					this.MeanSpectrum = new DataSet(mean_spectrum);
				}
			}

			public void ComputeMatrices()
			{
				ComputeMeans();
				ComputeSigmas();
				ComputeCovarianceMatrix();
			}

			/// <summary>
			/// The result has one column per training sample and one row per used component.
			/// </summary>
			public Matrix GetScoresMatrix()
			{
				Matrix result = new DenseMatrix(pca_dimension, Scores.Count);

				for (int row = 0; row < result.RowCount; row++)
					for (int col = 0; col < result.ColumnCount; col++)
						result[row, col] = Scores[col][row];

				return result;
			}

			private void ComputeMeans()
			{
				double[] result = new double[pca_dimension];

				for (int pca_idx = 0; pca_idx < pca_dimension; pca_idx++)
				{
					List<double> score_dimension = new List<double>(Scores.Count);

					for (int obj_idx = 0; obj_idx < Scores.Count; obj_idx++)
					{
						score_dimension.Add(Scores[obj_idx][pca_idx]);
					}

					result[pca_idx] = DataSet.Mean(score_dimension);
				}

				means = new List<double>(result);
			}

			private void ComputeSigmas()
			{
				double[] result = new double[pca_dimension];

				for (int pca_idx = 0; pca_idx < pca_dimension; pca_idx++)
				{
					List<double> score_dimension = new List<double>(Scores.Count);

					for (int obj_idx = 0; obj_idx < Scores.Count; obj_idx++)
					{
						score_dimension.Add(Scores[obj_idx][pca_idx]);
					}

					result[pca_idx] = DataSet.Sigma(score_dimension);
				}

				sigmas = new List<double>(result);
			}

			/// <summary>
			/// Needs more samples than dimensions, since with n &lt;= dimension the covariance
			/// cannot have full rank. The determinant is cached with the matrix.
			/// </summary>
			private void ComputeCovarianceMatrix()
			{
				if (Scores.Count <= pca_dimension)
				{
					throw new FactorAnalysis.LowRankException(String.Format(Catalog.GetString("Cannot calculate Covariance Matrix if number of scores is less than or equal to PCA dimension (Distribution {0})."), Id));
				}

				double[,] result = new Double[pca_dimension, pca_dimension];

				for (int pca_idx_1 = 0; pca_idx_1 < pca_dimension; pca_idx_1++)
				{
					for (int pca_idx_2 = 0; pca_idx_2 < pca_dimension; pca_idx_2++)
					{
						double[] score_dimension_1 = new double[Scores.Count];
						double[] score_dimension_2 = new double[Scores.Count];

						for (int obj_idx = 0; obj_idx < Scores.Count; obj_idx++)
						{
							score_dimension_1[obj_idx] = Scores[obj_idx][pca_idx_1];
							score_dimension_2[obj_idx] = Scores[obj_idx][pca_idx_2];
						}

						DataSet cov_calculator = new DataSet(score_dimension_1, score_dimension_2);

						result[pca_idx_1, pca_idx_2] = cov_calculator.Cov();
					}
				}

				covariance_matrix = (Matrix) MathNet.Numerics.LinearAlgebra.CreateMatrix.DenseOfArray(result);
				det_covariance_matrix = covariance_matrix.Determinant();
			}

			/// <summary>
			/// Builds the centered n x dim score matrix and takes a thin QR. It uses the means
			/// field directly, so the means must have been computed (for example through Means or
			/// ComputeMatrices) before this runs.
			/// </summary>
			public Matrix ComputeInverseRtMatrix(int dim)
			{
				if (Scores.Count <= pca_dimension)
				{
					throw new FactorAnalysis.LowRankException(
						String.Format(Catalog.GetString("Cannot calculate inverse Covariance Matrix if number of scores is less than or equal to PCA dimension (Distribution {0})."), Id));
				}

				Matrix m = new DenseMatrix(Scores.Count, dim);

				for (int obj_idx = 0; obj_idx < Scores.Count; obj_idx++)
				{
					for (int pca_idx = 0; pca_idx < dim; pca_idx++)
					{
						m[obj_idx, pca_idx] = Scores[obj_idx][pca_idx] - means[pca_idx];
					}
				}

				MathNet.Numerics.LinearAlgebra.Factorization.QR<double> qr_decomposition = m.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin);

				// A rank-deficient R means a collinear or constant component; its inverse would
				// not exist, so the call throws instead.
				if (!qr_decomposition.IsFullRank)
				{
					throw new FactorAnalysis.LowRankException(String.Format(Catalog.GetString("Covariance Matrix must have full rank. (Distribution: {0}."), Id));
				}

				return (Matrix) qr_decomposition.R.Transpose().Inverse();
			}

			/// <summary>
			/// Appends one neighbour list per training score, each computed on the first
			/// model.PcaDimension components.
			/// </summary>
			public void ComputeNearestNeighbors(PcaModel model)
			{
				foreach (List<double> s in Scores)
				{
					if (s.Count > model.PcaDimension)
					{
						NearestNeighborLists.Add(model.NearestNeighbors(s.GetRange(0, model.PcaDimension)));
					}
					else
					{
						NearestNeighborLists.Add(model.NearestNeighbors(s));
					}
				}
			}


			public void ComputeNearestNeighborsMahalanobis(PcaModel model)
			{
				// Unlike ComputeNearestNeighbors, the lists are cleared first, so repeated calls
				// replace rather than accumulate.
				NearestNeighborLists.Clear();

				foreach (List<double> s in Scores)
				{
					if (s.Count > model.PcaDimension)
					{
						NearestNeighborLists.Add(model.NearestNeighborsMahalanobis(s.GetRange(0, model.PcaDimension)));
					}
					else
					{
						NearestNeighborLists.Add(model.NearestNeighborsMahalanobis(s));
					}
				}
			}


			/// <summary>
			/// Compares the first count entries of nn with the first count entries of each stored
			/// list, counting equal pairs, and returns how many stored lists share at least
			/// threshold of them.
			/// </summary>
			public int SharedNearestNeighbors(List<NearestNeighbor> nn, int count, int threshold)
			{
				if (count > nn.Count)
				{
					throw new Exception(Catalog.GetString("Count of Shared Nearest Neighbors must not be greater than Nearest Neighbor count."));
				}

				int shared_nn = 0;
				int observation_count = 0;

				foreach (List<NearestNeighbor> nn2 in NearestNeighborLists)
				{
					int count2 = 0;

					for (int idx = 0; idx < count; idx++)
					{
						for (int jdx = 0; jdx < count; jdx++)
						{
							if (nn[idx] == nn2[jdx])
							{
								count2++;
							}
						}
					}

					if (count2 > shared_nn)
					{
						shared_nn = count2;
					}

					if (count2 >= threshold)
					{
						observation_count++;
					}
				}

				return observation_count;
			}

			/// <summary>
			/// Computed on first access and cleared by the PcaDimension setter, so it always has
			/// pca_dimension entries.
			/// </summary>
			public List<double> Means
			{
				get
				{
					if (means == null)
					{
						ComputeMeans();
					}

					return means;
				}
			}

			public List<double> Sigmas
			{
				get
				{
					if (sigmas == null)
					{
						ComputeSigmas();
					}

					return sigmas;
				}
			}

			public Matrix CovarianceMatrix
			{
				get
				{
					if (covariance_matrix == null)
					{
						ComputeCovarianceMatrix();
					}

					return covariance_matrix;
				}
			}

			public double DetCovarianceMatrix
			{
				get
				{
					if (det_covariance_matrix == null)
					{
						ComputeCovarianceMatrix();
					}

					return (double) det_covariance_matrix;
				}
			}

			/// <summary>
			/// Cached for pca_dimension only; other sizes go through ComputeInverseRtMatrix on
			/// every call.
			/// </summary>
			public Matrix InverseRtMatrix
			{
				get
				{
					if (inverse_rt_matrix == null)
					{
						inverse_rt_matrix = ComputeInverseRtMatrix(pca_dimension);
					}

					return inverse_rt_matrix;
				}
			}

			public List<List<NearestNeighbor>> NearestNeighborLists { get; }

			public int PcaDimension
			{
				get
				{
					return pca_dimension;
				}

				// Clears every cached statistic so the next access recomputes it with the new
				// size.
				set
				{
					if (value > ProjectionDimension)
					{
						throw new Exception(Catalog.GetString("Projection dimension count must not be less than PCA dimension."));
					}

					pca_dimension = value;
					means = null;
					sigmas = null;
					covariance_matrix = null;
					det_covariance_matrix = null;
					inverse_rt_matrix = null;
				}
			}

			public int ProjectionDimension { get; }

			public DataSet MeanSpectrum { get; set; }
		} // class Identity
	} // class PcaModel
}
