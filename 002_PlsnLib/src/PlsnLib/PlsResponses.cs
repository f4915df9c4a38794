/*
 * Holds per-sample PLS prediction results, keyed by sample, and turns them into a CSV report whose
 * cells are split by the given culture's list separator. Each Response carries one value per
 * property plus optional signs, prediction uncertainties and leverage/SRE outlier flags, and the
 * statistics methods scan one property across all samples. Write takes the header from GetHeader,
 * adds one row per sample and then an optional hit-list block, builds it all in memory, and writes
 * the text to one file at the end.
 */
using Obrinex.Unix;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;


namespace Obrinex.PlsnLib {

	public class PlsResponses {
		bool pdf_based_pred_interval;
		PlsModelType model_type;


		public List<String> property_names = [];

		public List<String> units = [];

		/// <summary>
		/// The outer key becomes the first cell of a hit-list row; each inner pair is written as a
		/// name cell followed by its value with two decimals.
		/// </summary>
		public Dictionary<string, Dictionary<string,double>> HitList { get; set; } = [];

		public Dictionary<string, Response> SampleResponses { get; set; }

		public PlsResponses() {
			this.SampleResponses = [];
		}

		/// <summary>
		/// Linear scan starting from double.MaxValue, so with no samples that value is returned;
		/// every sample must contain property_name or the dictionary indexer throws
		/// KeyNotFoundException.
		/// </summary>
		public double GetResponseMinimum(string property_name) {

			var min = double.MaxValue;
			foreach (var r in this.SampleResponses) {
				if (min > r.Value.PropertyResponses[property_name]) {
					min = r.Value.PropertyResponses[property_name];
				}
			}

			return min;
		}

		/// <summary>
		/// Mirrors GetResponseMinimum, starting from double.MinValue, which is also what an empty
		/// collection returns.
		/// </summary>
		public double GetResponseMaximum(string property_name) {

			var max = double.MinValue;
			foreach (var r in this.SampleResponses) {
				if (max < r.Value.PropertyResponses[property_name]) {
					max = r.Value.PropertyResponses[property_name];
				}
			}

			return max;
		}

		/// <summary>
		/// With no samples this is 0.0 / 0, giving NaN rather than an exception.
		/// </summary>
		public double GetResponseMean(string property_name) {

			var sum = 0.0;
			foreach (var r in this.SampleResponses) {
				sum += r.Value.PropertyResponses[property_name];
			}

			return (double)(sum / this.SampleResponses.Count);
		}

		/// <summary>
		/// Sample standard deviation with n − 1 as the divisor: for values 1, 2, 3 the mean is 2,
		/// the squared deviations sum to 2, and 2 / 2 = 1 gives 1. With one sample this is 0 / 0,
		/// so NaN.
		/// </summary>
		public double GetResponseSd(string property_name) {

			var sum = 0.0;
			var mean = GetResponseMean(property_name);

			foreach (var r in this.SampleResponses) {
				sum += Math.Pow((r.Value.PropertyResponses[property_name] - mean), 2);
			}

			return (double)Math.Sqrt(sum / (this.SampleResponses.Count - 1));
		}

		public class Response {
			[DataMember(Name = "prediction_uncertainty")]
			public double[] PredictionUncertainty;

			[DataMember(Name = "sign")]
			public string[] Signs;

			public Dictionary<string, double> PropertyResponses { get; set; }
			public double NeighborhoodH { get; set; }
			public double Leverage { get; set; }
			public double Sre { get; set; }
			public double LeverageNormalized { get; set; }
			public double SreNormalized { get; set; }

			public bool IsLeverageOutlier { get; set; }
			public bool IsSreOutlier { get; set; }

			public double[] LowerBoundPrediction { get; set; }
			public double[] UpperBoundPrediction { get; set; }

			public Response() {
				this.PropertyResponses = [];
			}

			/// <summary>
			/// Each set flag adds a letter and a space, so both flags give "H S " and neither gives
			/// an empty Outlier cell.
			/// </summary>
			public string GetOutlierString() {
				var s = string.Empty;

				if (this.IsLeverageOutlier) {
					s += "H ";
				}

				if (this.IsSreOutlier) {
					s += "S ";
				}

				return s;
			}
		}

		public int GetOutlierCount() {

			return this.SampleResponses.Count(response => (response.Value.IsLeverageOutlier || response.Value.IsSreOutlier));
		}

		/// <summary>
		/// The break makes only the first sample's property keys name the columns, so all samples
		/// must share the same properties in the same order. Each property takes two columns: its
		/// name and an interval label chosen by the PDF-interval settings, except for PlsDa, where
		/// the second cell is empty. With no samples the header is just Spectrum and Outlier.
		/// </summary>
		private string GetHeader(bool calc_pdf_based_pi, System.Globalization.CultureInfo culture) {
			var sb = new StringBuilder();
			sb.Append(Catalog.GetString("Spectrum"));
			foreach (var response in this.SampleResponses) {
				if (this.model_type == PlsModelType.PlsDa) {
					foreach (var property_response in response.Value.PropertyResponses) {
						sb.Append(culture.TextInfo.ListSeparator + property_response.Key.ToString() + culture.TextInfo.ListSeparator);
					}
				} else if (this.HasPdfBasedPredictionInterval && calc_pdf_based_pi) {
					foreach (var property_response in response.Value.PropertyResponses) {
						sb.Append(culture.TextInfo.ListSeparator + property_response.Key.ToString() + culture.TextInfo.ListSeparator + Catalog.GetString("Prediction Interval (pseudo DoF)"));
					}
				} else {
					foreach (var property_response in response.Value.PropertyResponses) {
						sb.Append(culture.TextInfo.ListSeparator + property_response.Key.ToString() + culture.TextInfo.ListSeparator + Catalog.GetString("Prediction Interval (naive DoF)"));
					}
				}
				break;
			}

			sb.Append(culture.TextInfo.ListSeparator + Catalog.GetString("Outlier"));
			sb.AppendLine();

			return sb.ToString();
		}

		[DataMember(Name = "HasPdfBasedPredInterval")]
		public bool HasPdfBasedPredictionInterval {
			get { return this.pdf_based_pred_interval; }
			set { this.pdf_based_pred_interval = value; }
		}

		[DataMember]
		public PlsModelType ModelType {
			get { return this.model_type; }
			set { this.model_type = value; }
		}

		[DataMember]
		public List<string> PropertyNames {
			get { return this.property_names; }
			set { this.property_names = value; }
		}

		[DataMember]
		public List<string> Units {
			get { return this.units; }
			set { this.units = value; }
		}


		/// <summary>
		/// With exactly one property its name prefixes the file, so a property X gives
		/// "X_responses.csv".
		/// </summary>
		public void Write(string output_dir_path, bool calc_pdf_based_pi, System.Globalization.CultureInfo culture) {

			var filename = "responses.csv";

			if (this.PropertyNames.Count == 1) {
				filename = this.PropertyNames[0] + "_" + filename;
			}
			var output_path = Path.Combine(output_dir_path, filename);

			var str = new StringBuilder();
			str.Append(GetHeader(calc_pdf_based_pi, culture));

			// Each branch writes two separators per property plus one before the outlier text,
			// keeping rows aligned with the header; without uncertainties the second cell stays
			// empty.
			foreach (var response in this.SampleResponses) {

				str.Append((response.Key).ToString(culture));

				// Signs and PredictionUncertainty are read by position, in step with the
				// enumeration of PropertyResponses, so they need at least one entry per property
				// or an IndexOutOfRangeException is thrown. A sign is joined directly to its value
				// with no separator.
				if (response.Value.Signs != null) {
					if (response.Value.PredictionUncertainty != null && response.Value.PredictionUncertainty.Length != 0) {
						var i = 0;
						foreach (var property_response in response.Value.PropertyResponses) {
							str.Append($"{culture.TextInfo.ListSeparator}{response.Value.Signs[i]}{property_response.Value.ToString("F2", culture)}{culture.TextInfo.ListSeparator}{response.Value.PredictionUncertainty[i].ToString("F2", culture)}");
							i++;
						}
						str.Append($"{culture.TextInfo.ListSeparator}{response.Value.GetOutlierString()}");
					} else {
						var i = 0;
						foreach (var property_response in response.Value.PropertyResponses) {
							str.Append($"{culture.TextInfo.ListSeparator}{response.Value.Signs[i]}{property_response.Value.ToString("F2", culture)}{culture.TextInfo.ListSeparator}");
							i++;
						}
						str.Append($"{culture.TextInfo.ListSeparator}{response.Value.GetOutlierString()}");
					}
				} else {
					if (response.Value.PredictionUncertainty != null && response.Value.PredictionUncertainty.Length != 0) {
						var i = 0;
						foreach (var property_response in response.Value.PropertyResponses) {
							str.Append($"{culture.TextInfo.ListSeparator}{property_response.Value.ToString("F2", culture)}{culture.TextInfo.ListSeparator}{response.Value.PredictionUncertainty[i].ToString("F2", culture)}");
							i++;
						}
						str.Append($"{culture.TextInfo.ListSeparator}{response.Value.GetOutlierString()}");
					} else {
						var i = 0;
						foreach (var property_response in response.Value.PropertyResponses) {
							str.Append($"{culture.TextInfo.ListSeparator}{property_response.Value.ToString("F2", culture)}{culture.TextInfo.ListSeparator}");
							i++;
						}
						str.Append($"{culture.TextInfo.ListSeparator}{response.Value.GetOutlierString()}");
					}
				}
				str.AppendLine();
			}

			// The block follows a blank line, with its "Hit List" label in the second column.
			if (this.HitList.Count != 0) {
				str.AppendLine();
				str.Append(culture.TextInfo.ListSeparator + Catalog.GetString("Hit List"));
				str.AppendLine();
				foreach (var hit in this.HitList) {
					str.Append(hit.Key.ToString(culture) + culture.TextInfo.ListSeparator);

					foreach (var name_prob in hit.Value) {
						str.Append($"{name_prob.Key}{culture.TextInfo.ListSeparator}{name_prob.Value.ToString("F2", culture)}{culture.TextInfo.ListSeparator}");
					}
					str.AppendLine();
				}
				str.AppendLine();
			}

			// Passing false for append overwrites any file already at the path.
			using (var sw = new StreamWriter(output_path, false)) {
				sw.Write(str);
			}
		}
	}
}
