using System;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;
using MathNet.Numerics.LinearAlgebra.Double;
using Obrinex.Unix;
using Obrinex.Common;
using static Obrinex.Spectroscopy.Math.LevenbergMarquardt;


namespace Obrinex.Spectroscopy
{
	/// <summary>
	/// Two equally long lists, X and Y, hold the points. Public members keep the lengths equal, and
	/// most operations need at least two points. Minimum, maximum and equidistance results are
	/// cached and cleared by Add, AddRange, RemoveAt and RemoveRange. Only the DataMember
	/// properties are serialized; display settings get their defaults from Initialize on load.
	/// </summary>
	[Serializable]
	[DataContract(Name = "DataSet", Namespace = "http://www.obrinex.com/spectroscopy")]
	public class DataSet : IExtensibleDataObject
	{
		/// <summary>
		///   Extensible data object.
		/// </summary>
		[NonSerialized]
		private ExtensionDataObject extension_data;


		/// <summary>
		///   Is drop point.
		///   
		///   Drop point mode will force that no lines are drawn between neighboring data points.
		///   Only markers are drawn at data points.
		/// </summary>
		[NonSerialized]
		private bool is_drop_point;


		/// <summary>
		///   Is region.
		///   
		///   Region mode will fill the area between y=0 and the line in color.
		/// </summary>
		[NonSerialized]
		private bool is_region;


		/// <summary>
		///   Is 1nm equidistant.
		/// </summary>
		[NonSerialized]
		private bool? is_1nm_equidistant;


		/// <summary>
		///   Minimum value of the Y range.
		/// </summary>
		[NonSerialized]
		private double y_min;


		/// <summary>
		///   Maximum value of the Y range.
		/// </summary>
		[NonSerialized]
		private double y_max;


		/// <summary>
		///   Cache for y minimum value.
		/// </summary>
		[NonSerialized]
		private double __ymin;


		/// <summary>
		///   Cache for x minimum value.
		/// </summary>
		[NonSerialized]
		private double __xmin;


		/// <summary>
		///   Cache for x maximum value.
		/// </summary>
		[NonSerialized]
		private double __xmax;


		/// <summary>
		///   Cache for y maximum value.
		/// </summary>
		[NonSerialized]
		private double __ymax;


		/// <summary>
		///   Double epsilon.
		/// </summary>
		[NonSerialized]
		private const double EPSILON = 1.0e-50;


		/// <summary>
		///   X values.
		///   
		///   Don't allow the setter to be called externally since the data set becomes invalid if X and Y do not
		///   have the same length.
		/// </summary>
		[DataMember(Order = 1)]
		public List<double> X { get; private set; }


		/// <summary>
		///   Y values.
		///   
		///   Don't allow the setter to be called externally since the data set becomes invalid if X and Y do not
		///   have the same length.
		/// </summary>
		[DataMember(Order = 2)]
		public List<double> Y { get; private set; }


		/// <summary>
		///   Gaps.
		/// </summary>
		[DataMember(Order = 3)]
		public List<int> Gaps { get; set; }


		/// <summary>
		///   Identifier.
		/// </summary>
		[DataMember(Order = 4)]
		public string Id { get; set; }


		/// <summary>
		///   Label.
		/// </summary>
		[DataMember(Order = 5)]
		public string Label { get; set; } = string.Empty;


		/// <summary>
		///   Data type.
		/// </summary>
		[DataMember(Order = 6)]
		public DataType DataType { get; set; }


		/// <summary>
		///   Is continuous.
		///   
		///   If true, then lines connect nearest neighbors.
		/// </summary>
		public bool IsContinuous { get; set; }


		/// <summary>
		///   Region fill limit.
		/// </summary>
		public double RegionFillLimit { get; set; }


		/// <summary>
		///   Is visible.
		/// </summary>
		public bool IsVisible { get; set; }


		/// <summary>
		///   Is background.
		///   
		///   This is just a helping property for Camera view / Plot. It is not persistent.
		/// </summary>
		public bool IsBackground { get; set; }


		/// <summary>
		///   Line color.
		/// </summary>
		public Color Color { get; set; }


		/// <summary>
		///   Line width.
		/// </summary>
		public double LineWidth { get; set; }


		/// <summary>
		///   Line style.
		/// </summary>
		public LineStyle LineStyle { get; set; }


		/// <summary>
		///   Marker style.
		/// </summary>
		public MarkerStyle MarkerStyle { get; set; }


		/// <summary>
		///   Z order (rendering order).
		/// </summary>
		public int ZOrder { get; set; }


		/// <summary>
		///   X label.
		/// </summary>
		public string XLabel { get; set; }


		/// <summary>
		///   Y label.
		/// </summary>
		public string YLabel { get; set; }


		/// <summary>
		///   Globally unique identifier.
		/// </summary>
		public Guid Guid { get; private set; }


		/// <summary>
		///   Default constructor.
		/// </summary>
		internal DataSet() : this(0)
		{
		}


		/// <summary>
		///   Capacity constructor.
		/// </summary>
		///
		/// <param name="capacity">
		///   Initial capacity to reserve for the X and Y vectors
		/// </param>
		internal DataSet(int capacity)
		{
			// The capacity constructor performs no length check; callers fill X and Y through Add.
			Initialize(capacity);
		}


		/// <summary>
		///   X and Y constructor.
		/// </summary>
		///
		/// <param name="x">
		///   X values
		/// </param>
		///
		/// <param name="y">
		///   Y values
		/// </param>
		public DataSet(IEnumerable<double> x, IEnumerable<double> y) : this(x.Count())
		{
			// x and y are enumerated several times (Count here, then again when copied), so lazy
			// sequences must yield the same values every time.
			if (x.Count() != y.Count())
			{
				throw new ArgumentException(Catalog.GetString("Lists in a data sets must have the same element number."));
			}

			// A set needs at least two points; IsValid and RemoveAt rely on that minimum.
			if (x.Count() < 2)
			{
				throw new ArgumentException(Catalog.GetString("Lists in a data sets must have an element number of at least 2."));
			}
			
			X.AddRange(x);
			Y.AddRange(y);
		}


		/// <summary>
		///   Single precision constructor (lookup tables and intensities read from a device).
		/// </summary>
		public DataSet(IEnumerable<float> x, IEnumerable<float> y) : this(x.Select(v => (double)v), y.Select(v => (double)v))
		{
		}


		/// <summary>
		///   Constant Y value constructor.
		/// </summary>
		///
		/// <param name="x">
		///   X values
		/// </param>
		///
		/// <param name="y">
		///   Y value
		/// </param>
		public DataSet(IEnumerable<double> x, double y) : this(x.Count())
		{
			if (x.Count() < 2)
			{
				throw new ArgumentException(Catalog.GetString("Lists in a data sets must have an element number of at least 2."));
			}

			X.AddRange(x);

			for (int i = 0; i < x.Count(); i++)
			{
				Y.Add(y);
			}
		}


		/// <summary>
		///   Copy constructor.
		/// </summary>
		///
		/// <param name="ds">
		///   Data set to copy from
		/// </param>
		public DataSet(DataSet ds) : this(ds.Count)
		{
			// Copies the values and Gaps only. Display properties stay at their defaults, and Id
			// and Guid are new.
			X.AddRange(ds.X);
			Y.AddRange(ds.Y);
			Gaps.AddRange(ds.Gaps);
		}


		/// <summary>
		///   De-serialization callback.
		/// </summary>
		[System.Runtime.Serialization.OnDeserializing]
		private void SetValuesOnDeserializing(StreamingContext context)
		{
			// DataContractSerializer does not run constructors. This callback restores defaults
			// for the members that are not serialized and creates the lists before the data
			// members are read in.
			Initialize();
		}


		/// <summary>
		///   Initialize.
		/// </summary>
		///
		/// <param name="capacity">
		///   Internal data vector capacity
		/// </param>
		private void Initialize(int capacity = 0)
		{
			Label = string.Empty;
			IsContinuous = true;
			RegionFillLimit = 0.0;
			IsVisible = true;
			IsBackground = false;
			Color = Color.EMPTY;
			LineWidth = 2.0;
			LineStyle = LineStyle.Solid;
			MarkerStyle = MarkerStyle.Cross1;
			ZOrder = int.MaxValue;
			XLabel = string.Empty;
			YLabel = string.Empty;
			is_drop_point = false;
			is_region = false;
			is_1nm_equidistant = null;
			y_min = double.NaN;
			y_max = double.NaN;
			__xmin = double.NaN;
			__xmax = double.NaN;
			__ymin = double.NaN;
			__ymax = double.NaN;
			Guid = Guid.NewGuid();

			X          = new List<double>(capacity);
			Y          = new List<double>(capacity);
			Gaps       = new List<int>();
			DataType   = DataType.Intensity;
			// Id gets its own new Guid, separate from the Guid property.
			Id         = "data_set_" + Guid.NewGuid().ToString();
		}


		/// <summary>
		///   Sets the lower Y limit.
		/// </summary>
		///
		/// <param name="y_min">
		///   Y minimum
		/// </param>
		public void SetYMin(double y_min)
		{
			this.y_min = y_min;
		}


		/// <summary>
		///   Sets the upper Y limit.
		/// </summary>
		///
		/// <param name="y_max">
		///   Y maximum
		/// </param>
		public void SetYMax(double y_max)
		{
			this.y_max = y_max;
		}


		/// <summary>
		///   Adds a point.
		/// </summary>
		///
		/// <param name="x">
		///   X value
		/// </param>
		///
		/// <param name="y">
		///   Y value
		/// </param>
		public void Add(double x, double y)
		{
			X.Add(x);
			Y.Add(y);
			ResetCache();
		}


		/// <summary>
		///   Resets the cached minimum, maximum and equidistance values.
		/// </summary>
		private void ResetCache()
		{
			__xmin = double.NaN;
			__xmax = double.NaN;
			__ymin = double.NaN;
			__ymax = double.NaN;
			is_1nm_equidistant = null;
		}


		/// <summary>
		///   Adds another dataset at the end.
		/// </summary>
		///
		/// <param name="ds">
		///   Dataset to be added
		/// </param>
		public void AddRange(DataSet ds)
		{
			X.AddRange(ds.X);
			Y.AddRange(ds.Y);
			ResetCache();
		}


		/// <summary>
		///   Removes the element at a specific index.
		/// </summary>
		///
		/// <param name="ix">
		///   Index
		/// </param>
		public void RemoveAt(int ix)
		{
			// Refuses when there are fewer than three points, so this method never takes a set
			// below two.
			if (Count < 3)
			{
				throw new Exception(Catalog.GetString("Cannot remove element if the resulting element number is less than 2."));
			}
			
			X.RemoveAt(ix);
			Y.RemoveAt(ix);
			ResetCache();
		}


		/// <summary>
		///   Removes multiple elements by-index.
		/// </summary>
		///
		/// <param name="indices">
		///   Indices
		/// </param>
		public void RemoveAt(List<int> indices)
		{
			// Removing from the highest index down keeps the remaining indices valid. The caller's
			// list is sorted descending in place, and a duplicated index removes two different
			// points.
			indices.Sort();
			indices.Reverse();
			
			foreach (var ix in indices)
			{
				RemoveAt(ix);
			}
		}


		/// <summary>
		///   Removes a range of elements.
		/// </summary>
		///
		/// <param name="ix">
		///   Index
		/// </param>
		///
		/// <param name="count">
		///   Count
		/// </param>
		public void RemoveRange(int ix, int count)
		{
			// A count larger than Count - 2 throws before anything is removed.
			if (Count - count < 2)
			{
				throw new Exception(Catalog.GetString("Cannot remove field if the resulting element number is less than 2."));
			}
			
			X.RemoveRange(ix, count);
			Y.RemoveRange(ix, count);
			ResetCache();
		}


		/// <summary>
		///   Gets a range of elements.
		/// </summary>
		///
		/// <returns>
		///   New data set
		/// </returns>
		///
		/// <param name="index">
		///   Index
		/// </param>
		///
		/// <param name="count">
		///   Count
		/// </param>
		public DataSet GetRange(int index, int count)
		{
			return new DataSet(X.GetRange(index, count), Y.GetRange(index, count));
		}


		/// <summary>
		///   Gets a range of elements.
		/// </summary>
		///
		/// <returns>
		///   New data set
		/// </returns>
		///
		/// <param name="lower">
		///   Lower x limit
		/// </param>
		///
		/// <param name="upper">
		///   Upper x limit
		/// </param>
		public DataSet GetRange(double lower, double upper)
		{
			// Both bounds snap to the nearest sample and are inclusive. With X 400..410 in steps
			// of 1, bounds 402.4 and 405.6 give indices 2 and 6, which is five points. X must be
			// ascending for lower to map below upper.
			return GetRange(FindNearestIndex(lower), FindNearestIndex(upper) - FindNearestIndex(lower) + 1);
		}


		/// <summary>
		///   Sorts the data set according to X.
		/// </summary>
		public void Sort()
		{
			var X_copy = new List<double>(X);
			var Y_sorted = new List<double>(X.Count);

			X_copy.Sort();

			foreach (var x in X_copy)
			{
				// IndexOf returns the first match, so with duplicate X every copy gets the Y of
				// the first occurrence. Gaps and the cached values are left as they are.
				var ix = X.IndexOf(x);
				Y_sorted.Add(Y[ix]);
			}

			X = X_copy;
			Y = Y_sorted;
		}


		public IEnumerable<Tuple<double, double>> AsEnumerable()
		{
			int ix = 0;

			while (ix < Count)
			{
				yield return new Tuple<double, double>(X[ix], Y[ix]);
				ix++;
			}
		}


		/// <summary>
		///   Copies the properties from a spectrum.
		/// </summary>
		///
		/// <param name="spectrum">
		///   Spectrum
		/// </param>
		public void CopyPropertiesFrom(Spectrum spectrum)
		{
			// Id is copied too, so both sets end up with the same Id. DataType, IsContinuous and
			// Gaps are not copied.
			Label        = spectrum.Label;
			Id           = spectrum.Id;
			Color        = spectrum.Color;
			LineStyle    = spectrum.LineStyle;
			MarkerStyle  = spectrum.MarkerStyle;
			LineWidth    = spectrum.LineWidth;
			IsVisible    = spectrum.IsVisible;
			ZOrder       = spectrum.ZOrder;
		}

		
		/// <summary>
		///   Copies the properties from a data set.
		/// </summary>
		///
		/// <param name="ds">
		///   Data set
		/// </param>
		public void CopyPropertiesFrom(DataSet ds)
		{
			Label        = ds.Label;
			Id           = ds.Id;
			Color        = ds.Color;
			LineStyle    = ds.LineStyle;
			MarkerStyle  = ds.MarkerStyle;
			LineWidth    = ds.LineWidth;
			IsVisible    = ds.IsVisible;
			ZOrder       = ds.ZOrder;
		}


		/// <summary>
		///   Gets hash code.
		/// </summary>
		public override int GetHashCode()
		{
			// XOR of all value hashes, so the result ignores order and equal values cancel: X {1,
			// 2} with Y {1, 2} hashes to 0. Equal sequences give equal hashes, matching Equals.
			int hash = 0;

			foreach (var val in X)
			{
				hash ^= val.GetHashCode();
			}

			foreach (var val in Y)
			{
				hash ^= val.GetHashCode();
			}
			
			return hash;
		}


		/// <summary>
		///   Equals.
		/// </summary>
		///
		/// <param name="obj">
		///   Object
		/// </param>
		public override bool Equals(Object obj)
		{
			var rhs = (obj as DataSet);
			
			if (rhs == null)
			{
				return false;
			}

			// Only X and Y take part; Label, Id, Color, Gaps and DataType are ignored.
			return X.SequenceEqual(rhs.X) && Y.SequenceEqual(rhs.Y);
		}


		/// <summary>
		///   Element number.
		/// </summary>
		public int Count
		{
			get
			{
				return X.Count;
			}
		}



		/// <summary>
		///   Is drop point.
		///   
		///   Drop point mode will force that no lines are drawn between neighboring data points.
		///   Only markers are drawn at data points.
		/// </summary>
		public bool IsDropPoint
		{
			get
			{
				// Drop point applies only to non-continuous sets and region only to continuous
				// ones, so the two never read true together.
				return !IsContinuous && is_drop_point;
			}

			set
			{
				is_drop_point = value;
			}
		}


		/// <summary>
		///   Is region.
		///   
		///   Region mode will fill the area between y=0 and the line in color.
		/// </summary>
		public bool IsRegion
		{
			get
			{
				return IsContinuous && is_region;
			}

			set
			{
				is_region = value;
			}
		}


		/// <summary>
		///   Is preview.
		/// </summary>
		public bool IsPreview
		{
			get
			{
				return Id == "9_preview";
			}
		}


		/// <summary>
		///   Gets whether the dataset is valid or not.
		/// </summary>
		public bool IsValid
		{
			get
			{
				return (Count >= 2);
			}
		}


		/// <summary>
		///   Is 1nm equidistant.
		/// </summary>
		public bool Is1nmEquidistant
		{
			get
			{
				// Computed once and cached until a reset. With EPSILON at 1e-50, a step must be
				// exactly 1.0 in double arithmetic, so any rounding error in a step fails the
				// test. Fewer than two points count as equidistant.
				if (!is_1nm_equidistant.HasValue)
				{
					is_1nm_equidistant = true;

					for (int i = 0; i < Count - 1; i++)
					{
						if (System.Math.Abs(X[i + 1] - X[i] - 1) > EPSILON)
						{
							// Only the first offending step is logged.
							Console.WriteLine("WARNING: DataSet is not 1nm-equidistant: " + Id + " (" + (X[i + 1] - X[i]) + " != 1.0");
							is_1nm_equidistant = false;
							break;
						}
					}
				}

				return is_1nm_equidistant.Value;
			}
		}


		/// <summary>
		///   Indexer to get a data set which contains points according to a list of indices.
		/// </summary>
		///
		/// <param name="indices">
		///   Indices (will not be sorted, so the resulting data set may be unordered)
		/// </param>
		public DataSet this[List<int> indices]
		{
			get
			{
				// Indices are used in the given order and may repeat. No minimum count is checked,
				// so the result can have fewer than two points.
				var ds = new DataSet(indices.Count);

				for (int i = 0; i < indices.Count; i++)
				{
					ds.Add(X[indices[i]], Y[indices[i]]);
				}

				return ds;
			}

			set
			{
				// Only Y is written, taken by position from value. value's X is ignored, and value
				// needs at least indices.Count points.
				for (int i = 0; i < indices.Count; i++)
				{
					Y[indices[i]] = value.Y[i];
				}
			}
		}


		/// <summary>
		///   Gets a string representation.
		/// </summary>
		public override string ToString()
		{
			var builder = new StringBuilder();

			builder.Append("[DataSet: X=[");

			foreach (double val in X)
			{
				builder.AppendFormat(" {0,8}", val.ToString("F3"));
			}

			builder.Append("]\n          Y=[");

			foreach (double val in Y)
			{
				builder.AppendFormat(" {0,8}", val.ToString("F3"));
			}

			builder.Append("]]");

			return builder.ToString();
		}


		/// <summary>
		///   Gets a string for CSV output.
		/// </summary>
		public string ToCsvString()
		{
			var builder = new StringBuilder();

			builder.Append("X:");

			foreach (double val in X)
			{
				// Invariant culture keeps '.' as the decimal separator, so the ',' field delimiter
				// stays unambiguous.
				builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, ",{0}", val);
			}

			builder.Append("\nY:");

			foreach (double val in Y)
			{
				builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, ",{0}", val);
			}
			
			return builder.ToString();
		}


		/// <summary>
		///   Gets whether the data set contains NaN values.
		/// </summary>
		public bool ContainsNaN
		{
			get
			{
				bool contains = false;
				
				// Threads only ever write true, and Break stops the loop from starting higher
				// indices. The result therefore depends only on whether any NaN exists.
				Parallel.For(0, Count,
					(index, state) =>
					{
						if (Double.IsNaN(Y[index]) || Double.IsNaN(X[index]))
						{
							contains = true;
							state.Break();
						}
					}
				);

				return contains;
			}
		}


		/// <summary>
		///   Gets the default system function correction coefficients.
		/// </summary>
		public static double [] GetDefaultSystemFunctionCorrectionCoefficients()
		{
			return DataSet.Get11nmFirLowpassCoefficients();
		}


		/// <summary>
		///   Gets the FIR low pass coefficients for 6nm, 1st order.
		/// </summary>
		public static double [] Get6nmFirLowpassCoefficients()
		{
			return new double[] 
			{ 
				0.0003945551578909242, 0.0001904328763284081, -8.111494429882977e-05, -0.0003679601352354859, -0.0006035165619188798,
				-0.0007149349725294519, -0.000639615338177953, -0.0003481538119254796, 0.0001330211910782818, 0.0007093307361003256, 0.001225677524142037,
				0.001498797200968055, 0.001370640507608342, 0.0007696421083232137, -0.0002401617260132965, -0.001443228810787122, -0.002504299290175211,
				-0.00304892911322412, -0.00277697559402262, -0.001578279816781313, 0.0003876753909662327, 0.002682315326275805, 0.004666609364912438,
				0.005660348656943048, 0.005147069029764881, 0.002968447746887509, -0.0005549179343523198, -0.004627610669212221, -0.008129829855914242,
				-0.009894377035251934, -0.009048688751105939, -0.005330843265706666, 0.0007183832130707578, 0.007764345986962353, 0.01391885483352542,
				0.01718115363186209, 0.0159879201000283, 0.009737786727758418, -0.00085503918690382, -0.01369603972287126, -0.02559034798772618, -0.03283981982531958,
				-0.03204539645766354, -0.02094007605275489, 0.0009456023252245388, 0.03195880213363037, 0.06844379230423182, 0.1053093843442415, 0.1369425775255035,
				0.1582808960813578, 0.1658121896685724, 0.1582808960813578, 0.1369425775255035, 0.1053093843442415, 0.06844379230423187, 0.03195880213363037, 0.000945602325224539,
				-0.0209400760527549, -0.03204539645766354, -0.03283981982531959, -0.02559034798772619, -0.01369603972287127, -0.0008550391869038196,
				0.009737786727758416, 0.01598792010002829, 0.01718115363186209, 0.01391885483352541, 0.007764345986962348, 0.0007183832130707568, -0.005330843265706665,
				-0.00904868875110594, -0.009894377035251931, -0.008129829855914242, -0.004627610669212222, -0.0005549179343523209, 0.00296844774688751,
				0.005147069029764885, 0.005660348656943049, 0.00466660936491244, 0.002682315326275806, 0.0003876753909662339, -0.001578279816781314,
				-0.002776975594022622, -0.003048929113224119, -0.002504299290175211, -0.001443228810787124, -0.0002401617260132971, 0.0007696421083232147,
				0.001370640507608344, 0.001498797200968055, 0.001225677524142038, 0.0007093307361003265, 0.0001330211910782821, -0.0003481538119254798,
				-0.000639615338177953, -0.0007149349725294518, -0.0006035165619188799, -0.000367960135235486, -8.11149442988299e-05, 0.0001904328763284081,
				0.0003945551578909244
			}
			;
		}


		/// <summary>
		///   Gets the FIR low pass coefficients for 11nm, 1st order.
		/// </summary>
		public static double [] Get11nmFirLowpassCoefficients()
		{
			return new double[] 
			{
				-7.91123056905783e-05,   -5.63346013297579e-05,  -7.26004357521453e-08,   8.93923725165618e-05,
				0.00020232252412,        0.00031900870473,       0.00041165189117,        0.00044878245475,
				0.00040178071418,        0.00025246709824,       2.52077320096113e-07,   -0.00033289391436,
				-0.00070127385196,      -0.00103922313543,      -0.0012700713471,        -0.00131951619712,
				-0.00113151915933,      -0.00068392829241,      -5.49496082658407e-07,    0.00084350519842,
				0.0017255882973,         0.0024894075411,        0.00296820482123,        0.00301441734202,
				0.00253126791583,        0.00150058779573,       9.47607725386044e-07,   -0.0017889621938,
				-0.00360480779291,      -0.00512922821641,      -0.00603958570902,       -0.0060646366917,
				-0.0050413799113,       -0.00296203268291,      -1.39239332831051e-06,    0.00348309917221,
				0.00698261160137,        0.00989872058785,       0.0116297146872,         0.01167055022558,
				0.00971202551334,        0.00572317917803,       1.80314373213957e-06,   -0.00681862117064,
				-0.01381163998125,      -0.01984918791605,      -0.02373304652988,       -0.02435103532775,
				-0.02083759623328,      -0.01271620655025,      -2.09385583838713e-06,    0.01675194462973,
				0.03647668688375,        0.05767568763363,       0.07857408502943,        0.09730986370781,
				0.11214390573337,        0.12166185215212,       0.12494126764405,        0.12166185215212,
				0.11214390573337,        0.09730986370781,       0.07857408502943,        0.05767568763363,
				0.03647668688375,        0.01675194462973,      -2.09385583838713e-06,   -0.01271620655025,
				-0.02083759623328,      -0.02435103532775,      -0.02373304652988,       -0.01984918791605,
				-0.01381163998125,      -0.00681862117064,       1.80314373213957e-06,    0.00572317917803,
				0.00971202551334,        0.01167055022558,       0.0116297146872,         0.00989872058785,
				0.00698261160137,        0.00348309917221,      -1.39239332831051e-06,   -0.00296203268291,
				-0.0050413799113,       -0.0060646366917,       -0.00603958570902,       -0.00512922821641,
				-0.00360480779291,      -0.0017889621938,        9.47607725386044e-07,    0.00150058779573,
				0.00253126791583,        0.00301441734202,       0.00296820482123,        0.0024894075411,
				0.0017255882973,         0.00084350519842,      -5.49496082658407e-07,   -0.00068392829241,
				-0.00113151915933,      -0.00131951619712,      -0.0012700713471,        -0.00103922313543,
				-0.00070127385196,      -0.00033289391436,       2.52077320096113e-07,    0.00025246709824,
				0.00040178071418,        0.00044878245475,       0.00041165189117,        0.00031900870473,
				0.00020232252412,        8.93923725165618e-05,  -7.26004357521453e-08,   -5.63346013297579e-05,
				-7.91123056905783e-05,
			} 
			;
		}


		/// <summary>
		///   Gets the FIR low pass coefficients for 15nm, 1st order.
		/// </summary>
		public static double [] Get15nmFirLowpassCoefficients()
		{
			return new double[] 
				{
				  7.32310523996941e-05,     0.000105378137367897,     0.000135303158790317,     0.000157142981889277,
				  0.00016456277858674,      0.000151566515437525,     0.000113432487036269,     4.76707711966172e-05,
				 -4.51209669946715e-05,    -0.000160634537581741,    -0.000290584416675055,    -0.000422895578207024,
				 -0.000542403660072961,    -0.000632071068904368,    -0.000674660043462662,    -0.000654739028071093,
				 -0.000560839424478947,    -0.000387533657718944,    -0.000137179686446754,     0.000178922706064957,
				  0.000540188929078742,     0.000917385668287677,     0.00127432567111943,      0.0015705942906673,
				  0.00176516318563297,      0.00182062950990037,      0.00170771539036814,      0.00140958537707334,
				  0.000925500290043245,     0.000273333069000074,    -0.000509469619131499,    -0.00136678756400243,
				 -0.00222674309377802,     -0.00300660005538184,     -0.00361940761594107,     -0.00398194685459168,
				 -0.00402335610656086,     -0.00369367152250529,     -0.00297144049039123,     -0.00186956117243185,
				 -0.000438578978529745,     0.00123316958478617,      0.00302294156205334,      0.00478058468329522,
				  0.0063389037173553,       0.00752681818071873,      0.00818442251366788,      0.00817880337301814,
				  0.00741929488928788,      0.0058707839239179,       0.00356372760124105,      0.00059971863175934,
				 -0.002848276952157,       -0.00654149826826649,     -0.0101868166734663,      -0.0134535543387403,
				 -0.0159947554321897,      -0.0174715396786459,      -0.0175788273597851,      -0.0160705089098553,
				 -0.0127820658328162,      -0.00764874532618293,     -0.00071764768170856,      0.00784751189565296,
				  0.0177696852977978,       0.0286699374082688,       0.0400865470776195,       0.0515006462491111,
				  0.0623667438874208,       0.0721460627265829,       0.0803403530392529,       0.0865237632562132,
				  0.0903704521896564,       0.0916759158741111,       0.0903704521896564,       0.0865237632562132,
				  0.0803403530392529,       0.0721460627265829,       0.0623667438874208,       0.0515006462491111,
				  0.0400865470776195,       0.0286699374082688,       0.0177696852977978,       0.00784751189565296,
				 -0.00071764768170856,     -0.00764874532618293,     -0.0127820658328162,      -0.0160705089098553,
				 -0.0175788273597851,      -0.0174715396786459,      -0.0159947554321897,      -0.0134535543387403,
				 -0.0101868166734663,      -0.00654149826826649,     -0.002848276952157,        0.00059971863175934,
				  0.00356372760124105,      0.0058707839239179,       0.00741929488928788,      0.00817880337301814,
				  0.00818442251366788,      0.00752681818071873,      0.0063389037173553,       0.00478058468329522,
				  0.00302294156205334,      0.00123316958478617,     -0.000438578978529745,    -0.00186956117243185,
				 -0.00297144049039123,     -0.00369367152250529,     -0.00402335610656086,     -0.00398194685459168,
				 -0.00361940761594107,     -0.00300660005538184,     -0.00222674309377802,     -0.00136678756400243,
				 -0.000509469619131499,     0.000273333069000074,     0.000925500290043245,     0.00140958537707334,
				  0.00170771539036814,      0.00182062950990037,      0.00176516318563297,      0.0015705942906673,
				  0.00127432567111943,      0.000917385668287677,     0.000540188929078742,     0.000178922706064957,
				 -0.000137179686446754,    -0.000387533657718944,    -0.000560839424478947,    -0.000654739028071093,
				 -0.000674660043462662,    -0.000632071068904368,    -0.000542403660072961,    -0.000422895578207024,
				 -0.000290584416675055,    -0.000160634537581741,    -4.51209669946715e-05,     4.76707711966172e-05,
				  0.000113432487036269,     0.000151566515437525,     0.00016456277858674,      0.000157142981889277,
				  0.000135303158790317,     0.000105378137367897,     7.32310523996941e-05,
				}
			;
		}


		/// <summary>
		///   Gets the FIR band pass coefficients.
		/// </summary>
		private static double [] GetFirBandpassCoefficients()
		{
			return new double[] 
				{ 
					-0.000279387847765904, -0.000369042661401291, -0.000398874914641505, -0.000359029056496251, -0.000243117047899196, -4.88262750937245e-05, 0.000221681270004831, 0.000561614344518846, 0.000959665281446992, 0.00140039831313234, 0.00186490525889127, 0.00233170395873492, 0.00277783899886275, 0.00318013007156821, 0.00351650167311371, 0.00376731958736962, 0.00391665538456969, 0.00395340042575677, 0.00387215579953158, 0.00367383415430887, 0.00336592317565794, 0.00296237787624885, 0.00248312905509157, 0.00195321718130115, 0.00140158335640214, 0.000859570616773848, 0.000359208352978639, -6.863118979558e-05, -0.000396103600269029, -0.000600182988241485, -0.000664264937522461, -0.000579479662290969, -0.000345625135989188, 2.8352456412583e-05, 0.00052438101950834, 0.00111581119423094, 0.00176848589471382, 0.00244229521961209, 0.00309315182354083, 0.00367529480145259, 0.0041438071114811, 0.00445721401895027, 0.00458001921392142, 0.00448503203479624, 0.00415534412573251, 0.00358582693394021, 0.00278404232546183, 0.00177048642396862, 0.000578120294003166, -0.000748821330961308, -0.00215671235226243, -0.00358503796192342, -0.00496940937486831, -0.00624494908335492, -0.00734987812044322, -0.00822911790919299, -0.00883770976657658, -0.00914385591607448, -0.00913139730334606, -0.00880156540303466, -0.0081738767768082, -0.00728607906890226, -0.00619310358593983, -0.00496503036967102, -0.00368412419544288, -0.00244105149721725, -0.00133043607392415, -0.000445952920511757, 0.000124807750358106, 0.00030545228855167, 3.56075328928048e-05, -0.000724803212186013, -0.00199207522446611, -0.00375624146751021, -0.00597976684294654, -0.00859753662528274, -0.0115181982776233, -0.0146268510421925, -0.0177890110614792, -0.020855714623169, -0.0236695617506681, -0.0260714499331062, -0.0279077061273222, -0.0290372966121408, -0.0293387805651726, -0.0287166753876088, -0.0271069200713625, -0.0244811567326457, -0.0208495984872483, -0.0162623120444532, -0.0108088130395177, -0.00461594798884183, 0.00215588473883038, 0.00931804514479379, 0.0166602906932557, 0.0239584778423786, 0.0309830070817165, 0.0375076543053368, 0.0433184093498703, 0.048221937967602, 0.0520532967469118, 0.0546825610313269, 0.0560200723749375, 0.0560200723749375, 0.0546825610313269, 0.0520532967469118, 0.048221937967602, 0.0433184093498703, 0.0375076543053368, 0.0309830070817165, 0.0239584778423786, 0.0166602906932557, 0.00931804514479379, 0.00215588473883038, -0.00461594798884183, -0.0108088130395177, -0.0162623120444532, -0.0208495984872483, -0.0244811567326457, -0.0271069200713625, -0.0287166753876088, -0.0293387805651726, -0.0290372966121408, -0.0279077061273222, -0.0260714499331062, -0.0236695617506681, -0.020855714623169, -0.0177890110614792, -0.0146268510421925, -0.0115181982776233, -0.00859753662528274, -0.00597976684294654, -0.00375624146751021, -0.00199207522446611, -0.000724803212186013, 3.56075328928048e-05, 0.00030545228855167, 0.000124807750358106, -0.000445952920511757, -0.00133043607392415, -0.00244105149721725, -0.00368412419544288, -0.00496503036967102, -0.00619310358593983, -0.00728607906890226, -0.0081738767768082, -0.00880156540303466, -0.00913139730334606, -0.00914385591607448, -0.00883770976657658, -0.00822911790919299, -0.00734987812044322, -0.00624494908335492, -0.00496940937486831, -0.00358503796192342, -0.00215671235226243, -0.000748821330961308, 0.000578120294003166, 0.00177048642396862, 0.00278404232546183, 0.00358582693394021, 0.00415534412573251, 0.00448503203479624, 0.00458001921392142, 0.00445721401895027, 0.0041438071114811, 0.00367529480145259, 0.00309315182354083, 0.00244229521961209, 0.00176848589471382, 0.00111581119423094, 0.00052438101950834, 2.8352456412583e-05, -0.000345625135989188, -0.000579479662290969, -0.000664264937522461, -0.000600182988241485, -0.000396103600269029, -6.863118979558e-05, 0.000359208352978639, 0.000859570616773848, 0.00140158335640214, 0.00195321718130115, 0.00248312905509157, 0.00296237787624885, 0.00336592317565794, 0.00367383415430887, 0.00387215579953158, 0.00395340042575677, 0.00391665538456969, 0.00376731958736962, 0.00351650167311371, 0.00318013007156821, 0.00277783899886275, 0.00233170395873492, 0.00186490525889127, 0.00140039831313234, 0.000959665281446992, 0.000561614344518846, 0.000221681270004831, -4.88262750937245e-05, -0.000243117047899196, -0.000359029056496251, -0.000398874914641505, -0.000369042661401291, -0.000279387847765904, 
				}
			;
		}


		/// <summary>
		///   True if the X values are increasing.
		/// </summary>
		public bool IsIncreasingX
		{
			get
			{
				// Compares only the first and last values; an empty set throws from First().
				return (X.First() < X.Last());
			}
		}


		/// <summary>
		///   True if the Y values are increasing.
		/// </summary>
		public bool IsIncreasingY
		{
			get
			{
				return (Y.First() < Y.Last());
			}
		}


		/// <summary>
		///   Extensible data object.
		/// </summary>
		public ExtensionDataObject ExtensionData
		{
			get
			{
				return extension_data;
			}

			set
			{
				extension_data = value;
			}
		}


		/// <summary>
		///   Moving average filter.
		///   
		///   Data set will be filled with source borders left and right.
		/// </summary>
		///
		/// <param name="window_size">
		///   Window size
		/// </param>
		public DataSet Filter(int window_size)
		{
			// Even sizes grow by one so the window is centered: 4 becomes 5, with a half-width of
			// 2.
			if (window_size % 2 == 0)
			{
				window_size++;
			}

			if (window_size > Count)
			{
				throw new ArgumentException(Catalog.GetString("Window size must not be greater than element number."));
			}

			var ds_f = new DataSet(Count);

			for (int i = 0; i < Count; i++)
			{
				var val = 0.0;

				// Border points are copied unfiltered: the first window_size/2 and the last
				// window_size/2 + 1. With window 5 and 10 points, indices 0, 1 and 7, 8, 9 stay
				// raw, while 2..6 are averaged over Y[i-2..i+2].
				if (i < window_size/2 || i >= Count - window_size/2 - 1)
				{
					val = Y[i];
				}
				else
				{
					for (int j = -window_size/2; j <= window_size/2; j++)
					{
						val += Y[i+j];
					}
					val /= window_size;
				}
				
				ds_f.Add(X[i], val);
			}
			
			return ds_f;
		}


		/// <summary>
		///   FIR Low pass filter.
		///   
		///   Data set will be filled with source borders left and right and at the end of the 
		///   the range.
		/// </summary>
		///
		/// <param name="coeffs">
		///   Coefficients
		/// </param>
		public DataSet FirLowpassFilter(double [] coeffs)
		{
			// The result is re-centered and keeps the input's point count, or the integer grid's
			// count when resampled. Filter is causal, so output i holds the response centered
			// (window_size-1)/2 samples earlier. The steps are: pad the tail, filter, move X back
			// by that delay, then drop the leading delay points. With 101 coefficients the delay
			// is 50: output i is labeled X[i]-50 and the first 50 outputs are cut.
			int   window_size = coeffs.Length;
			var   X_rel       = new List<double>(window_size);
			var   Y_rel       = new List<double>(window_size);
			var   ds_fill     = null as DataSet;
			int   count       = 0;
			
			// Pads window_size points after the end, one x unit apart, repeating the last Y. The
			// final delay outputs are then computed from a flat continuation. DataSet needs at
			// least two points here, so coeffs must have a length of 2 or more.
			for (int i = 0; i < window_size; i++)
			{
				X_rel  .Add(X[Count-1] + i + 1);
				Y_rel  .Add(Y[Y.Count-1]);
			}

			ds_fill = new DataSet(X_rel, Y_rel);
			count   = this.Count;

			DataSet ds = null;

			// The X shift by the delay count below only equals the sample delay when one sample is
			// one x unit. That is why data whose step is not exactly 1 is resampled to an integer
			// grid first.
			if (Is1nmEquidistant)
			{
				ds = new DataSet(this);
			}
			else
			{
				// Interpolate data set to an equidistant one

				var max_x  = (int) System.Math.Ceiling(X[Count-1]);
				var x_list = new List<double>(max_x+1);

				// The grid runs from floor(X[0]) to ceil(X[last]) in steps of 1. For example,
				// 399.6..700.2 gives 399..701, which is 303 points, so count switches to the grid
				// length.
				for (int i = (int) System.Math.Floor(X[0]); i <= max_x; i++)
				{
					x_list.Add(i);
				}

				ds    = this.Interpolate(x_list, InterpolationType.Linear);
				count = x_list.Count;
			}

			ds.AddRange(ds_fill);
			ds = ds.Filter(coeffs);
			// X moves down by the delay in x units, which equals the delay in samples because the
			// spacing is 1.
			ds = ds - new DataSet.Operand((window_size-1)/2, 0);
			// Keeps count points starting after the delay. The padding guarantees that delay +
			// count never exceeds the filtered length.
			ds = ds.GetRange((window_size-1)/2, count);

			return ds;
		}


		/// <summary>
		///   FIR Band pass filter.
		///   
		///   Data set will be filled with source limits at the end of the the range.
		/// </summary>
		public DataSet FirBandpassFilter()
		{
			// Uses the same pad, filter, shift and trim sequence as FirLowpassFilter, but without
			// resampling. The X shift by (window_size-1)/2 therefore matches the sample delay only
			// when X steps by 1.
			var coeffs      = GetFirBandpassCoefficients();
			int window_size = coeffs.Length;
			var X_rel       = new List<double>(window_size);
			var Y_rel       = new List<double>(window_size);

			for (int i = 0; i < window_size; i++)
			{
				X_rel.Add(X[Count-1] + i + 1);
				Y_rel.Add(Y[Y.Count-1]);
			}
			
			var ds_fill = new DataSet(X_rel, Y_rel);
			var ds      = new DataSet(this);

			ds.AddRange(ds_fill);
			
			return (ds.Filter(coeffs) - new DataSet.Operand((window_size-1)/2, 0)).GetRange((window_size-1)/2, Count);
		}


		/// <summary>
		///   FIR filter.
		///   
		///   Data set will be filled with its source borders left.
		/// </summary>
		///
		/// <param name="b">
		///   Filter coefficients
		/// </param>
		public DataSet Filter(double [] b)
		{
			// Causal convolution: output i = sum over j of b[j]*Y[i-j], with samples before the
			// start taken as Y[0]. The result is not re-centered, so symmetric coefficients delay
			// it by (b.Length-1)/2 samples. For example, b = {0.5, 0.5} on Y = {2, 4, 6} gives {2,
			// 3, 5}.
			var ds_f = new DataSet(Count);

			for (int i = 0; i < Count; i++)
			{
				var val = 0.0;
				
				for (int j = 0; j < b.Length; j++)
				{
					if (i - j < 0)
					{
						val += Y[0] * b[j];
					}
					else
					{
						val += Y[i-j] * b[j];
					}
				}

				ds_f.Add(X[i], val);
			}
			
			return ds_f;
		}


		/// <summary>
		///   Savitzky-golay filter.
		/// </summary>
		///
		/// <param name="order">
		///   Polynomial order
		/// </param>
		///
		/// <param name="window_size">
		///   Window size
		/// </param>
		public DataSet Filter(int order, int window_size)
		{
			if (window_size % 2 == 0)
			{
				window_size++;
			}
			if (window_size > Count)
			{
				throw new ArgumentException(Catalog.GetString("Window size must not be greater than element number."));
			}
			
			// The output keeps Count points in three parts: a head from the leading window, a
			// middle from convolution with the center row, and a tail from the trailing window. sg
			// is indexed as a window_size by window_size matrix. With window 5 and 10 points, the
			// parts are 2 + 6 + 2.
			var sg = Math.SavitzkyGolay.FIR(order, window_size);
			var ds_f = new DataSet((window_size+1)/2-1);

			// Every head point uses the first window_size samples, each with its own row counted
			// from the end of the matrix and with the column order reversed.
			for (int i = 0; i < (window_size+1)/2-1; i++)
			{
				var val = 0.0;
				
				for (int j = 0; j < window_size; j++)
				{
					val += Y[j] * sg[window_size-i-1, window_size-j-1];
				}

				ds_f.Add(X[i], val);
			}
			
			var vec = sg.Row((window_size+1)/2 - 1).ToArray();
			// Filter pads the left edge with Y[0], so the first window_size-1 outputs touch that
			// padding and are removed. The RemoveRange call throws unless Count >= window_size+1.
			var ds  = Filter(vec);
			ds.RemoveRange(0, window_size-1);
			// Moves X back by the half-width in x units to re-center the middle part. This equals
			// the sample delay when X steps by 1.
			ds = ds - new DataSet.Operand((window_size+1)/2-1, 0);
			ds_f.AddRange(ds);
			
			int j_n = 0;

			// Tail points read the last window_size samples backwards, with the row stepping back
			// from (window_size+1)/2-2 as j_n grows.
			for (int i = Count - (window_size+1)/2 + 1; i < Count; i++)
			{
				var val = 0.0;
				
				for (int j = 0; j < window_size; j++)
				{
					val += Y[Count-j-1] * sg[((window_size+1)/2-2)-j_n, j];
				}

				j_n++;
				ds_f.Add(X[i], val);
			}
			
			return ds_f;
		}


		/// <summary>
		///   Differences filter.
		/// </summary>
		public DataSet Differences()
		{
			// Forward differences: Count-1 points, each at the left X of its pair. Y = {1, 4, 9}
			// gives {3, 5} at X[0] and X[1].
			var ds_d = new DataSet(Count-1);

			for (int i = 0; i < Count - 1; i++)
			{
				ds_d.Add(X[i], Y[i+1] - Y[i]);
			}

			return ds_d;
		}


		/// <summary>
		///   Derivative filter.
		/// </summary>
		///
		/// <param name="polynomial_order">
		///   Polynomial order
		/// </param>
		///
		/// <param name="window_size">
		///   Window size
		/// </param>
		///
		/// <param name="diff_order">
		///   Differentiation order
		/// </param>
		public DataSet Derivative(int polynomial_order, int window_size, int diff_order)
		{
			if (window_size % 2 == 0)
			{
				window_size++;
			}
			
			if (window_size > Count)
			{
				throw new ArgumentException(Catalog.GetString("Window size must not be greater than element number."));
			}
			
			var sg = Math.SavitzkyGolay.SG(polynomial_order, window_size);
			
			if (diff_order > sg.ColumnCount)
			{
				throw new ArgumentException(Catalog.GetString("Derivative order must not be greater than polynomial order."));
			}
			
			// Only full windows are used, so the result has Count-window_size+1 points, each
			// placed at its window's center. Window 5 on 10 points gives 6 points at X[2]..X[7].
			var ds = new DataSet(Count-window_size+1);
			// The step is taken from the first two points and applied everywhere, so X must be
			// evenly spaced.
			var dx = X[1] - X[0];

			for (int i = 0; i < Count-window_size+1; i++)
			{
				var vec = new DenseVector(window_size);

				for (int j = 0; j < window_size; j++)
				{
					vec[j] = Y[i+j];
				}

				var data = sg.Column(diff_order) * vec;
				// Column diff_order holds the weights for that polynomial coefficient. Multiplying
				// by diff_order! and dividing by dx^diff_order turns it into the derivative in x
				// units. For a second derivative with dx 0.5, this is the coefficient × 2 / 0.25,
				// i.e. × 8.
				var val  = MathNet.Numerics.SpecialFunctions.Factorial(diff_order) * data / System.Math.Pow(dx, diff_order);
				
				ds.Add(X[i+(window_size+1)/2-1], val);
			}
			
			return ds;
		}


		/// <summary>
		///   Sign.
		/// </summary>
		///
		/// <param name="ds">
		///   Data set
		/// </param>
		public static DataSet Sign(DataSet ds)
		{
			var list = new List<double>(ds.Count);

			for (int i = 0; i < ds.Count; i++)
			{
				// Zero counts as positive: Y {-2, 0, 3} gives {-1, 1, 1}.
				list.Add ((ds.Y[i] >= 0) ? 1 : -1);
			}

			return new DataSet(new List<double>(ds.X), list);
		}


		/// <summary>
		///   Natural Logarithm (ln).
		/// </summary>
		///
		/// <param name="ds">
		///   Data set
		/// </param>
		public static DataSet Ln(DataSet ds)
		{
			var list = new List<double>(ds.Count);

			for (int i = 0; i < ds.Count; i++)
			{
				// Zero gives -Infinity and negative values give NaN, as Math.Log does.
				list.Add(System.Math.Log(ds.Y[i]));
			}

			return new DataSet(new List<double>(ds.X), list);
		}


		/// <summary>
		///   Base-10 logarithm.
		/// </summary>
		///
		/// <param name="ds">
		///   Data set
		/// </param>
		public static DataSet Log(DataSet ds)
		{
			var list = new List<double>(ds.Count);

			for (int i = 0; i < ds.Count; i++)
			{
				list.Add(System.Math.Log10(ds.Y[i]));
			}

			return new DataSet(new List<double>(ds.X), list);
		}


		/// <summary>
		///   Power function.
		/// </summary>
		///
		/// <param name="basis">
		///   Base
		/// </param>
		///
		/// <param name="ds">
		///   Data set
		/// </param>
		public static DataSet Pow(double basis, DataSet ds)
		{
			var list = new List<double>(ds.Count);

			for (int i = 0; i < ds.Count; i++)
			{
				list.Add(System.Math.Pow(basis, ds.Y[i]));
			}

			return new DataSet(new List<double>(ds.X), list);
		}


		/// <summary>
		///   Power function.
		/// </summary>
		///
		/// <param name="ds">
		///   Data set
		/// </param>
		///
		/// <param name="exponent">
		///   Exponent
		/// </param>
		public static DataSet Pow(DataSet ds, double exponent)
		{
			var list = new List<double>(ds.Count);

			for (int i = 0; i < ds.Count; i++)
			{
				list.Add(System.Math.Pow(ds.Y[i], exponent));
			}

			return new DataSet(new List<double>(ds.X), list);
		}


		public static double AbsorbanceLimit(DataSet reference, DarkIntensity di)
		{
			// Same limit as in Absorbance: log10 of the reference maximum over three dark sigmas.
			// A maximum of 30000 with σ 10 gives 3.
			return System.Math.Log10(reference.YMax() / (3 * di.Sigma));
		}


		/// <summary>
		///   Absorbance.
		/// </summary>
		///
		/// <param name="intensity">
		///   Intensity
		/// </param>
		///
		/// <param name="background">
		///   Background
		/// </param>
		///
		/// <param name="di">
		///   Dark current data
		/// </param>
		public static DataSet Absorbance(DataSet intensity, DataSet background, DarkIntensity di)
		{
			// The background is resampled at the intensity's X so that the operator can pair
			// points. The ratio is clamped before log10.
			var tmp   = background.Interpolate(intensity.X) / intensity;
			var y_max = System.Math.Log10(background.YMax() / (3 * di.Sigma));
			// limit equals background.YMax()/(3σ); for example, 30000 / 30 = 1000, which caps
			// absorbance at 3.
			var limit = System.Math.Pow(10, y_max);
			// Ratios below Double.Epsilon (zero and negatives included) and above limit are both
			// set to limit, so the absorbance never exceeds log10(limit). A zero intensity gives
			// +Infinity, which is clamped too. NaN ratios pass through unchanged.
			var ix    = tmp.Find('y', '<', Double.Epsilon);

			ix.AddRange(tmp.Find('y', '>', limit));

			foreach (int i in ix)
			{
				tmp.Y[i] = limit;
			}

			var a = DataSet.Log(tmp);

			a.DataType = DataType.Absorbance;

			return a;
		}


		/// <summary>
		///   Reflectance.
		/// </summary>
		///
		/// <param name="intensity">
		///   Intensity
		/// </param>
		///
		/// <param name="reference">
		///   Reference
		/// </param>
		public static DataSet Reflectance(DataSet intensity, DataSet reference)
		{
			// There is no clamping here, so a zero in the resampled reference yields an infinite
			// or NaN value.
			var r = intensity / reference.Interpolate(intensity.X);
			r.DataType = DataType.Reflectance;
			return r;
		}


		/// <summary>
		///   Inverse absorbance.
		///   
		///   This computes the intensities from reference and absorbance.
		/// </summary>
		///
		/// <param name="intensity">
		///   Reference
		/// </param>
		///
		/// <param name="absorbance">
		///   Absorbance
		/// </param>
		public static DataSet InverseAbsorbance(DataSet intensity, DataSet absorbance)
		{
			// The result is intensity × 10^absorbance, point by point, with X taken from the
			// absorbance. Both sets must have the same Count.
			var reference = Pow(10, absorbance) * intensity;
			reference.DataType = DataType.Reference;

			return reference;
		}


		/// <summary>
		///   Shifts the data of Y.
		/// </summary>
		///
		/// <param name="shift">
		///   Shift in x unit
		/// </param>
		public void YShift(int shift)
		{
			// Circular rotation: a positive shift moves values to higher indices and wraps the end
			// to the start. With Count 5 and shift 2, the new Y[0] is the old Y[3] and the new
			// Y[2] is the old Y[0]. X stays put.
			var list = new List<double>(Count);

			for (int i = 0; i < Count; i++)
			{
				int index = i - shift;
				
				// The loop lifts the negative indices produced by large positive shifts; the
				// modulo folds large negative shifts.
				while (index < 0) 
				{
					index += Count;
				}
				
				index %= Count;

				list.Add(Y[index]);
			}

			Y = list;
		}


		/// <summary>
		///   X median.
		/// </summary>
		public double XMedian()
		{
			if (!IsValid)
			{
				throw new Exception(Catalog.GetString("Cannot determine x median value: Not enough data available."));
			}
			else
			{
				var X_copy = new List<double>(X);

				X_copy.Sort();
				
				// Returns the midpoint of the X range, (min + max)/2: X {400, 410, 900} gives 650.
				return (X_copy[0] + X_copy[X_copy.Count-1]) / 2;
			}
		}


		/// <summary>
		///   X minimum.
		/// </summary>
		public double XMin()
		{
			if (!IsValid)
			{
				throw new Exception(Catalog.GetString("Cannot determine x minimum value: Not enough data available."));
			}
			else
			{
				// Minimum and maximum are filled together and stay cached until a mutating call
				// resets them.
				if (Double.IsNaN(__xmin))
				{
					var X_copy = new List<double>(X);

					X_copy.Sort();

					__xmin = X_copy[0];
					__xmax = X_copy[X_copy.Count-1];
				}

				return __xmin;
			}
		}


		/// <summary>
		///   Arithmetic mean.
		/// </summary>
		///
		/// <param name="X">
		///   Data
		/// </param>
		public static double Mean(IEnumerable<double> X)
		{
			double xm = 0.0;
			int    n  = 0;

			foreach (double val in X)
			{
				if (!Double.IsNaN(val))
				{
					xm += val;
					n++;
				}
			}
			
			// NaN values are skipped. If every value is NaN or the input is empty, 0/0 gives NaN.
			return xm / n;
		}


		/// <summary>
		///   Arithmetic mean.
		/// </summary>
		///
		/// <param name="data_sets">
		///   Data sets
		/// </param>
		public static DataSet Mean(IEnumerable<DataSet> data_sets)
		{
			List<DataSet> spectra = data_sets.ToList();
			
			if (spectra == null || spectra.Count < 1)
			{
				throw new ArgumentException(Catalog.GetString("Cannot calculate mean data set for an empty list."));
			}
			
			var tmp = spectra[0];
			
			for (int i = 1; i < spectra.Count; i++)
			{
				// Every set is resampled onto the first set's X and summed by position; the result
				// keeps that X.
				tmp = tmp + spectra[i].Interpolate(tmp.X);
			}
			
			return tmp / spectra.Count;
		}


		/// <summary>
		///   Median.
		/// </summary>
		///
		/// <param name="X">
		///   Data
		/// </param>
		public static double Median(List<double> X)
		{
			var X_sorted = new List<double>(X);

			// NaN values are not filtered out: List.Sort puts them first, which shifts the median.
			// An empty list throws. {3, 1, 4, 2} gives (2 + 3)/2 = 2.5.
			X_sorted.Sort();
			
			int N = X_sorted.Count;

			if (N % 2 == 1)
			{
				return (X_sorted[(N-1)/2]);
			}
			else
			{
				return (X_sorted[N/2-1] + X_sorted[N/2]) / 2;
			}
		}


		/// <summary>
		///   X mean.
		/// </summary>
		public double XMean()
		{
			if (!IsValid)
			{
				throw new Exception(Catalog.GetString("Cannot determine x mean value: Not enough data available."));
			}
			else
			{
				return Mean(X);
			}
		}


		/// <summary>
		///   Y mean.
		/// </summary>
		public double YMean()
		{
			if (!IsValid)
			{
				throw new Exception(Catalog.GetString("Cannot determine y mean value: Not enough data available."));
			}
			else
			{
				return Mean(Y);
			}
		}


		/// <summary>
		///   Y median.
		/// </summary>
		public double YMedian()
		{
			if (!IsValid)
			{
				throw new Exception(Catalog.GetString("Cannot determine y median value: Not enough data available."));
			}
			else
			{
				return Median(Y);
			}
		}


		/// <summary>
		///   RMS.
		/// </summary>
		///
		/// <param name="X">
		///   Data
		/// </param>
		public static double Rms(List<double> X)
		{
			double xm = 0.0;

			foreach (double val in X)
			{
				if (!Double.IsNaN(val))
				{
					xm += System.Math.Pow(val, 2);
				}
			}
			
			// Divides by the count of non-NaN values only.
			return System.Math.Sqrt(xm / X.Count(x => !Double.IsNaN(x)));
		}


		/// <summary>
		///   Y RMS.
		/// </summary>
		public double YRms()
		{
			if (!IsValid)
			{
				throw new Exception(Catalog.GetString("Cannot determine y RMS value: Not enough data available."));
			}
			else
			{
				return Rms(Y);
			}
		}


		/// <summary>
		///   Sigma.
		/// </summary>
		///
		/// <param name="X">
		///   Data
		/// </param>
		public static double Sigma(IEnumerable<double> X)
		{
			double xm = Mean(X);
			double N  = X.Count(x => !Double.IsNaN(x));
			double s  = 0.0;
			
			foreach (double x in X)
			{
				if (!Double.IsNaN(x))
				{
					s += System.Math.Pow(x - xm, 2);
				}
			}

			// Population deviation, divided by N rather than N-1: {1, 3} gives a mean of 2 and a
			// sigma of 1.
			return System.Math.Sqrt(s / N);
		}


		/// <summary>
		///   X sigma.
		/// </summary>
		public double XSigma()
		{
			if (!IsValid)
			{
				throw new Exception(Catalog.GetString("Cannot determine x sigma value: Not enough data available."));
			}
			else
			{
				return Sigma(X);
			}
		}


		/// <summary>
		///   Y sigma.
		/// </summary>
		public double YSigma()
		{
			if (!IsValid)
			{
				throw new Exception(Catalog.GetString("Cannot determine y sigma value: Not enough data available."));
			}
			else
			{
				return Sigma(Y);
			}
		}


		/// <summary>
		///   Y minimum.
		/// </summary>
		public double YMin()
		{
			if (!IsValid)
			{
				throw new Exception(Catalog.GetString("Cannot determine y minimum value: Not enough data available."));
			}
			else
			{
				if (Double.IsNaN(__ymin))
				{
					var Y_copy = new List<double>(Y);

					Y_copy.Sort();

					// List.Sort places NaN first and negative infinity next, so the first value
					// that is neither is the minimum. +Infinity counts.
					for (int i = 0; i < Y_copy.Count; i++)
					{
						if (!Double.IsNaN(Y_copy[i]) && !Double.IsNegativeInfinity(Y_copy[i]))
						{
							__ymin = Y_copy[i];
							break;
						}
					}
				}

				if (Double.IsNaN(__ymin))
				{
					throw new System.NotFiniteNumberException(Catalog.GetString("Y-data contains non-finite values only."));
				}

				if (Double.IsNaN(y_min))
				{
					return __ymin;
				}
				else
				{
					// SetYMin can only lower the result: a data minimum of 5 returns 0 with y_min
					// 0, and 5 with y_min 10.
					return System.Math.Min(__ymin, y_min);
				}
			}
		}


		/// <summary>
		///   X maximum.
		/// </summary>
		public double XMax()
		{
			if (!IsValid)
			{
				throw new Exception(Catalog.GetString("Cannot determine x maximum value: Not enough data available."));
			}
			else
			{
				if (Double.IsNaN(__xmax))
				{
					var X_copy = new List<double>(X);

					X_copy.Sort();

					__xmin = X_copy[0];
					__xmax = X_copy[X_copy.Count-1];
				}

				return __xmax;
			}
		}


		/// <summary>
		///   Y maximum.
		/// </summary>
		public double YMax()
		{
			if (!IsValid)
			{
				throw new Exception(Catalog.GetString("Cannot determine y minimum value: Not enough data available."));
			}
			else
			{
				if (Double.IsNaN(__ymax))
				{
					var Y_copy = new List<double>(Y);

					Y_copy.Sort();

					// NaN sorts first, so the last element is NaN only if all are NaN. +Infinity
					// is returned as is.
					__ymax = Y_copy[Y_copy.Count-1];
				}
				
				if (Double.IsNaN(__ymax))
				{
					throw new System.NotFiniteNumberException(Catalog.GetString("Y-data contains NaN values only"));
				}

				if (Double.IsNaN(y_max))
				{
					return __ymax;
				}
				else
				{
					// SetYMax can only raise the result, mirroring YMin.
					return System.Math.Max(__ymax, y_max);
				}
			}
		}


		/// <summary>
		///   Absolute values.
		/// </summary>
		///
		/// <param name="ds">
		///   Data set
		/// </param>
		public static DataSet Abs(DataSet ds)
		{
			return new DataSet(new List<double>(ds.X), Abs(ds.Y));
		}


		/// <summary>
		///   Absolute values.
		/// </summary>
		///
		/// <param name="list">
		///   Data set
		/// </param>
		public static List<double> Abs(List<double> list)
		{
			var res = new List<double>(list.Count);

			for (int i = 0; i < list.Count; i++)
			{
				res.Add(System.Math.Abs(list[i]));
			}

			return res;
		}


		/// <summary>
		///   Interpolation.
		/// </summary>
		///
		/// <param name="xi">
		///   Sampling points
		/// </param>
		public double Interpolate(double xi)
		{
			return Interpolate(new double[] { xi }).Y[0];
		}


		/// <summary>
		///   Interpolation.
		/// </summary>
		///
		/// <param name="xi">
		///   Sampling points (x values)
		/// </param>
		public DataSet Interpolate(double [] xi)
		{
			return Interpolate(xi, InterpolationType.Linear);
		}


		/// <summary>
		///   Interpolation.
		/// </summary>
		///
		/// <param name="xi">
		///   Sampling points (x values)
		/// </param>
		public DataSet Interpolate(List<double> xi)
		{
			return Interpolate(xi, InterpolationType.Linear);
		}


		/// <summary>
		///   Interpolation.
		/// </summary>
		///
		/// <param name="xi">
		///   Sampling points (x values)
		/// </param>
		///
		/// <param name="type">
		///   Interpolation method
		/// </param>
		public DataSet Interpolate(double [] xi, InterpolationType type)
		{
			MathNet.Numerics.Interpolation.IInterpolation linear;

			switch (type)
			{
				case InterpolationType.Linear:
					linear = MathNet.Numerics.Interpolation.LinearSpline.Interpolate(X, Y);
					break;

				case InterpolationType.NaturalCubic:
					linear = MathNet.Numerics.Interpolation.CubicSpline.InterpolateNatural(X, Y);
					break;

				default:
					throw new Exception(Catalog.GetString("Unknown interpolation type:") + " " + Enum.GetName(typeof(InterpolationType), type));
			}

			var data = new DataSet(xi.Length);

			foreach (double x in xi)
			{
				data.Add(x, linear.Interpolate(x));
			}

			return data;
		}


		/// <summary>
		///   Interpolation.
		/// </summary>
		///
		/// <param name="xi">
		///   Sampling points (x values)
		/// </param>
		///
		/// <param name="type">
		///   Interpolation method
		/// </param>
		public DataSet Interpolate(List<double> xi, InterpolationType type)
		{
			return Interpolate(xi.ToArray(), type);
		}


		/// <summary>
		///   Apply LUT to a data set.
		/// </summary>
		///
		/// <param name="LUT">
		///   LUT data set
		/// </param>
		public DataSet ApplyLUT(DataSet LUT)
		{
			// Each X is replaced by the LUT's Y interpolated at that X; Y is copied unchanged.
			var interp = MathNet.Numerics.Interpolation.LinearSpline.Interpolate(LUT.X, LUT.Y);
			var data   = new DataSet(Count);

			for (int i = 0; i < Count; i++)
			{
				data.Add(interp.Interpolate(X[i]), Y[i]);
			}

			return data;
		}


		/// <summary>
		///   Gets the interpolated minimum in an interval.
		/// </summary>
		///
		/// <returns>
		///   x value
		/// </returns>
		///
		/// <param name="a0">
		///   Lower boundary of interval
		/// </param>
		///
		/// <param name="b0">
		///   Upper boundary of interval
		/// </param>
		///
		/// <param name="eps">
		///   Precision
		/// </param>
		public double InterpolateMinimum(double a0, double b0, Double eps)
		{
			// Golden-section search: r ≈ 0.618 shrinks [a, b] by that factor per step and reuses
			// one probe. A width of 2 with eps 0.001 needs about 16 steps. More than 100 steps
			// throws, which always happens for eps <= 0. Returns the left bound a, which is within
			// eps of the minimum when the curve has a single minimum in [a0, b0].
			const double r       = 0.618;
			const int    max_iter = 100;
			
			double a    = a0;
			double b    = b0;
			int    iter = 0;
			var    vec  = new Double [2];
			
			vec[0] = a + (1 - r) * (b - a);
			vec[1] = a + r       * (b - a);
			
			while (true)
			{
				if (iter > max_iter)
				{
					throw new OperationCanceledException(String.Format(Catalog.GetString("The maximum number of iterations ({0}) has been reached."), max_iter));
				}
				
				// Each step rebuilds a natural cubic spline over all points, so the cost per step
				// grows with Count.
				var data = Interpolate(vec, InterpolationType.NaturalCubic);
				
				// The minimum lies left of vec[1]: the right part is cut and vec[0] is reused as
				// the new upper probe.
				if (data.Y[0] < data.Y[1])
				{
					b = vec[1];
					vec[1] = vec[0];
					vec[0] = a + (1 - r) * (b - a);
				}
				else
				{
					a = vec[0];
					vec[0] = vec[1];
					vec[1] = a + r * (b - a);
				}

				if (b - a < eps)
				{
					break;
				}

				iter++;
			}
			
			return a;
		}


		/// <summary>
		///   Performs row search.
		/// </summary>
		///
		/// <param name="xy">
		///   Search condition left-hand side
		/// </param>
		///
		/// <param name="op">
		///   Search condition operator
		/// </param>
		///
		/// <param name="val">
		///   Search condition right-hand side
		/// </param>
		public List<int> Find(char xy, char op, Double val)
		{
			var ix = new List<int>();
			var X_Y = null as List<double>;

			switch (xy)
			{
				case 'X':
				case 'x':
					X_Y = X;
					break;
					
				case 'Y':
				case 'y':
					X_Y = Y;
					break;

				default:
					throw new ArgumentException(Catalog.GetString("Unknown operand:") + " '" + xy + "'");
			}
					
			switch (op)
			{ 
				case '=':
					// '=' reports sign changes of (value - val) between neighbors and returns the
					// later index i. A point exactly equal to val makes the product zero, so a
					// crossing that touches val is not reported. For val 0, Y = {-1, 2, 0, -3}
					// yields only index 1.
					for (int i = 1; i < Count; i++)
					{
						if ((X_Y[i-1] - val) * (X_Y[i] - val) < 0)
						{
							ix.Add(i);
						}
					}
					
					break;

				case '<':
					for (int i = 0; i < Count; i++)
					{
						if (X_Y[i] < val)
						{
							ix.Add(i);
						}
					}
						
					break;

				case '>':
					for (int i = 0; i < Count; i++)
					{
						if (X_Y[i] > val)
						{
							ix.Add(i);
						}
					}
					
					break;

				default:
					throw new ArgumentException(Catalog.GetString("Unknown operator:") + " '" + op + "'");
			}
			
			return ix;
		}


		/// <summary>
		///   Performs row search.
		/// </summary>
		///
		/// <param name="xy">
		///   Search condition left-hand side first branch
		/// </param>
		///
		/// <param name="op1">
		///   Search condition first operator
		/// </param>
		///
		/// <param name="val1">
		///   Search condition right-hand side first branch
		/// </param>
		///
		/// <param name="op2">
		///   Search condition second operator
		/// </param>
		///
		/// <param name="val2">
		///   Search condition right-hand second first branch
		/// </param>
		public List<int> Find(char xy, char op1, Double val1, char op2, Double val2)
		{
			var ix  = new List<int>();
			var X_Y = null as List<double>;

			switch (xy)
			{
				case 'X':
				case 'x':
					X_Y = X;
					break;
					
				case 'Y':
				case 'y':
					X_Y = Y;
					break;

				default:
					throw new ArgumentException(Catalog.GetString("Unknown operand:") + " '" + xy + "'");
			}
					
			switch (op1)
			{
				case '<':
					for (int i = 0; i < Count; i++)
					{
						if (X_Y[i] < val1)
						{
							ix.Add(i);
						}
					}

					break;

				case '>':
					for (int i = 0; i < Count; i++)
					{
						if (X_Y[i] > val1)
						{
							ix.Add(i);
						}
					}

					break;

				default:
					throw new ArgumentException(Catalog.GetString("Unknown operator:") + " '" + op1 + "'");
			}

			// The second condition only filters the hits of the first, so the result is their
			// intersection, still ascending. For example, '>',1,'<',5 on {0, 2, 6, 4} gives {1,
			// 3}.
			switch (op2)
			{
				case '<':
					for (int i = 0; i < Count; i++)
					{
						if (X_Y[i] >= val2 && ix.Contains(i))
						{
							ix.Remove(i);
						}
					}

					break;

				case '>':
					for (int i = 0; i < Count; i++)
					{
						if (X_Y[i] <= val2 && ix.Contains(i))
						{
							ix.Remove(i);
						}
					}

					break;

				default:
					throw new ArgumentException(Catalog.GetString("Unknown operator:") + " '" + op2 + "'");
			}
			
			return ix;
		}
		

		/// <summary>
		///   Finds indices of equal X values, no matter in which order.
		/// </summary>
		///
		/// <param name="ds">
		///   Data set
		/// </param>
		public List<int> FindIndices(DataSet ds)
		{
			var indices = new List<int>();

			foreach (var x in ds.X)
			{
				indices.Add(X.IndexOf(x));
			}

			return indices;
		}


		/// <summary>
		///   Extrema finding with filtering.
		/// </summary>
		///
		/// <param name="window_size">
		///   Window size
		/// </param>
		///
		/// <param name="noise_limit">
		///   Noise limit
		/// </param>
		///
		/// <param name="cutoff">
		///   Cut off
		/// </param>
		///
		/// <param name="eps">
		///   Number of neighboring data points that are included in the quadratic fit
		/// </param>
		public Extrema FindExtrema(int window_size, double noise_limit, double cutoff, int eps)
		{
			return FindExtrema(window_size, noise_limit, cutoff, eps, new OptimParams());
		}


		/// <summary>
		///   Extrema finding with filtering.
		/// </summary>
		///
		/// <param name="window_size">
		///   Window size
		/// </param>
		///
		/// <param name="noise_limit">
		///   Noise limit
		/// </param>
		///
		/// <param name="cutoff">
		///   Cut off
		/// </param>
		///
		/// <param name="eps">
		///   Number of neighboring data points that are included in the quadratic fit
		/// </param>
		///
		/// <param name="optim_params">
		///   Optimization parameters
		/// </param>
		public Extrema FindExtrema(int window_size, double noise_limit, double cutoff, int eps, OptimParams optim_params)
		{
			var f = Filter(window_size);
			
			var diffs  = f.Differences();
			
			if (diffs.Count < 2)
			{
				// Will happen if there are less than 3 data points
				return null;
			}
			
			// A sign change in the differences at index i means f turns at point i, since
			// diffs[i-1] = f[i]-f[i-1] and diffs[i] = f[i+1]-f[i].
			var ix     = diffs.Find('Y', '=', 0.0);
			var f0     = f[ix];     f0.IsContinuous = false;
			// dfs[k] is the height difference between extremum k and k+1. Removing index k drops
			// the first point of each pair that is closer than noise_limit. Heights {5, 5.01, 8}
			// with limit 0.1 keep 5.01 and 8.
			var dfs    = (f0.Count > 1) ? Abs(f0.Differences()) : new DataSet(0);
			
			// remove noise
			var ix_noise = dfs.Find('Y', '<', noise_limit);

			if (ix_noise.Count > 0)
			{
				// RemoveAt sorts the index list descending in place and throws once f0 is down to
				// two points. Noise and cutoff filtering therefore cannot leave fewer than two
				// extrema without an exception.
				f0.RemoveAt(ix_noise);
			}

			// remove low peaks
			var ix_cutoff = f0.Find('Y', '<', cutoff);
			f0.RemoveAt(ix_cutoff);
			
			// remove peaks at the borders
			ix_cutoff.Clear();
			
			// Drops extrema whose nearest raw sample index is below 10 or above Count-10.
			for (int i = 0; i < f0.Count; i++)
			{
				var near = this.FindNearestIndex(f0.X[i]);
				
				if (near < 10 || near > this.Count - 10)
				{
					ix_cutoff.Add(i);
				}
			}
			
			f0.RemoveAt(ix_cutoff);
			
			// Maps the surviving points back to indices of f by exact X match. Their X values were
			// copied from f, so IndexOf finds them.
			ix = f.FindIndices(f0);
			
			var minima = new DataSet(100) { IsContinuous = false };
			var maxima = new DataSet(100) { IsContinuous = false };

			var ix_min = new List<int>();
			var ix_max = new List<int>();
			
			foreach (var i in ix)
			{
				// A fall into point i marks a minimum; a rise or a flat step marks a maximum. i is
				// at least 10 here, so i-1 is in range.
				if (System.Math.Sign(f.Y[i] - f.Y[i-1]) < 0)
				{
					ix_min.Add(i);
				}
				else
				{
					ix_max.Add(i);
				}
			}

			// minima
			foreach (var i in ix_min)
			{
				var x_eps = new List<int>();

				// The fit window covers up to eps samples on each side of i, clipped to the data.
				// Near an end it is one-sided and shorter.
				for (int j = i - eps; j <= (i + eps); j++)
				{
					if (j >= 0 && j < Count)
					{
						x_eps.Add(j);
					}
				}

				// The parabola is fitted to the raw data of this set, not to the filtered f.
				var ds = new DataSet(this[x_eps]);

				double [] coeffs = null;

				try
				{
					var fit = new ParabolicFit(ds, 1.0);
					coeffs = Math.LevenbergMarquardt.Fit(fit, optim_params).Coefficients;
				}
				catch (MaxIterationNumberException)
				{
					// A fit that reaches its iteration limit drops this extremum without any
					// notice.
					continue;
				}

				var px = coeffs[2];
				// px equals coeffs[2], so the square term vanishes and py is coeffs[0].
				var py = coeffs[0] + coeffs[1] * System.Math.Pow(px - coeffs[2], 2);

				minima.Add(px, py);
			}
			
			// maxima
			foreach (var i in ix_max)
			{
				var x_eps = new List<int>();

				for (int j = i - eps; j <= (i + eps); j++)
				{
					if (j >= 0 && j < Count)
					{
						x_eps.Add(j);
					}
				}

				var ds = new DataSet(this[x_eps]);

				double [] coeffs = null;

				try
				{
					var fit = new ParabolicFit(ds, -1.0);
					coeffs = Math.LevenbergMarquardt.Fit(fit, optim_params).Coefficients;
				}
				catch (MaxIterationNumberException)
				{
					continue;
				}

				var px = coeffs[2];
				var py = coeffs[0] + coeffs[1] * System.Math.Pow(px - coeffs[2], 2);

				maxima.Add(px, py);
			}

			return new Extrema(minima, maxima);
		}


		/// <summary>
		///   Extrema finding.
		/// </summary>
		///
		/// <param name="sg_order">
		///   Savitzky-Golay filter polynomial order
		/// </param>
		///
		/// <param name="sg_window">
		///   Savitzky-Golay filter window size
		/// </param>
		///
		/// <param name="noise_limit">
		///   Noise limit
		/// </param>
		///
		/// <param name="cutoff">
		///   Cut off
		/// </param>
		public Extrema FindExtremaSG(int sg_order, int sg_window, double noise_limit, double cutoff)
		{
			var f = Filter(sg_order, sg_window);
			
			var diffs      = f.Differences();
			var ix_diff    = diffs.Find('Y', '=', 0);
			var f0_diff    = f[ix_diff];
			var ix         = null as List<int>;

			f0_diff.IsContinuous = false;

			// Noise filtering runs only when there are at least three extrema; with two or fewer,
			// only the cutoff applies.
			if (f0_diff.Count > 2)
			{
				var dfs_diff = Abs(f0_diff.Differences());

				ix = dfs_diff.Find('Y', '<', noise_limit);
				f0_diff.RemoveAt(ix);
			}

			ix = f0_diff.Find('Y', '<', cutoff);
			f0_diff.RemoveAt(ix);

			ix_diff = f.FindIndices(f0_diff);

			var minima = new DataSet(100) { IsContinuous = false };
			var maxima = new DataSet(100) { IsContinuous = false };

			var ix_min = new List<int>();
			var ix_max = new List<int>();

			foreach (var i in ix_diff)
			{
				if (System.Math.Sign(f.Y[i] - f.Y[i-1]) < 0)
				{
					ix_min.Add(i);
				}
				else
				{
					ix_max.Add(i);
				}
			}

			// Built before f is negated below, so the reported heights keep their original sign.
			var ds_intpl = MathNet.Numerics.Interpolation.LinearSpline.Interpolate(f.X, f.Y);

			// minima
			foreach (var i in ix_min)
			{
				if (i >= 1 && i <= f.Count - 1)
				{
					var x0 = f.X[i-1];
					var x1 = f.X[i+1];

					// Golden-section search on the spline of f, between the two neighbors of i.
					var opt_x = f.InterpolateMinimum(x0, x1, 0.001);
					var y     = ds_intpl.Interpolate(   opt_x);
					
					minima.Add(opt_x, y);
				}
			}

			// Negates Y only (the X factor is 1), so the minimum search below finds maxima.
			f = f * new Operand(1, -1);

			// maxima
			foreach (var i in ix_max)
			{
				if (i >= 1 && i <= f.Count - 1)
				{
					var x0 = f.X[i-1];
					var x1 = f.X[i+1];

					var opt_x = f.InterpolateMinimum(x0, x1, 0.001);
					var y     = ds_intpl.Interpolate(   opt_x);
					
					maxima.Add(opt_x, y);
				}
			}

			return new Extrema(minima, maxima);
		}
		
		
		/// <summary>
		///   Find nearest X value.
		/// </summary>
		///
		/// <param name="x">
		///   X
		/// </param>
		///
		/// <returns>
		///   Index
		/// </returns>
		public int FindNearestIndex(double x)
		{
			// The strict comparison keeps the first of equally close points: X {1, 3} with x 2
			// gives 0. An empty set returns 0.
			double min = Double.MaxValue;
			int    ix  = 0;

			for (int i = 0; i < Count; i++)
			{
				if (System.Math.Abs(X[i] - x) < min)
				{
					min = System.Math.Abs(X[i] - x);
					ix  = i;
				}
			}

			return ix;
		}


		/// <summary>
		///   Find nearest point (in x value).
		/// </summary>
		///
		/// <param name="x">
		///   X
		/// </param>
		///
		/// <returns>
		///   X,Y
		/// </returns>
		public double[] FindNearest(double x)
		{
			int ix = FindNearestIndex(x);

			return new double[] { X[ix], Y[ix] };
		}


		/// <summary>
		///   Standard normal variate.
		/// </summary>
		public DataSet SNV()
		{
			var y_mean  = YMean();
			var y_sigma = YSigma();

			// Centers Y on its mean and divides by its population sigma; X is unchanged.
			return (this - new Operand(0, y_mean)) / new Operand(1, y_sigma);
		}


		/// <summary>
		///   Covariance of x and y.
		/// </summary>
		public double Cov()
		{
			var x_mean = XMean();
			var y_mean = YMean();
			var cov    = 0.0;

			for (int i = 0; i < Count; i++)
			{
				cov += (X[i] - x_mean) * (Y[i] - y_mean);
			}

			// Divided by Count, matching the population form used by Sigma.
			return cov / Count;
		}


		/// <summary>
		///   Correlation of x and y.
		/// </summary>
		public double Corr()
		{
			return Cov() / (XSigma() * YSigma());
		}


		/// <summary>
		///   2-Norm.
		/// </summary>
		public double Norm2()
		{
			double xmy = 0.0;
			
			for (int i = 0; i < Count; i++)
			{
				// Treats X and Y as two vectors and returns the Euclidean length of their
				// difference: X {1, 2} and Y {4, 6} give 5.
				xmy += System.Math.Pow(X[i] - Y[i], 2);
			}
			
			return System.Math.Sqrt(xmy);
		}


		/// <summary>
		///   Weighted 2-Norm.
		/// </summary>
		public double Norm2(List<double> weights)
		{
			if (Count != weights.Count)
			{
				throw new ArgumentException(Catalog.GetString("Cannot calculate weighted 2-Norm: Weighting vector has wrong dimension."));
			}
			
			double xmy = 0.0;
			
			for (int i = 0; i < Count; i++)
			{
				// Weights scale the difference before squaring, so a weight of 2 counts four times
				// in the sum.
				xmy += System.Math.Pow((X[i] - Y[i]) * weights[i], 2);
			}
			
			return System.Math.Sqrt(xmy);
		}


		/// <summary>
		///   Calculates FWHM.
		/// </summary>
		public FwhmResult FWHM()
		{
			// Uses the highest maximum from FindExtremaSG (order 2, window 5). A cutoff of -10
			// keeps every maximum above -10.
			var findings = FindExtremaSG(2, 5, 0.05, -10);
			
			if (findings.Maxima.Count == 0)
			{
				throw new Exception(Catalog.GetString("No peak found."));
			}
			
			double x_peak = 0;
			double y_peak = Double.MinValue;

			for (int i = 0; i < (findings.Maxima.Count); i++)
			{
				if (findings.Maxima.Y[i] > y_peak)
				{
					x_peak = findings.Maxima.X[i];
					y_peak = findings.Maxima.Y[i];
				}
			}

			var y_mean = this.YMedian();
			// The half level lies between the Y median and the peak: median 10 and peak 100 give
			// 55.
			var y3db   = (y_peak - y_mean)/2 + y_mean;
			// Find returns the index after each crossing. These points only serve to bracket the
			// peak.
			var ix     = this.Find('y', '=', y3db);
			
			if (ix.Count < 2)
			{
				throw new Exception(Catalog.GetString("No peak found."));
			}

			var ds3db = this[ix];

			ix = ds3db.Find('x', '<', x_peak);
			
			if (ix.Count < 1)
			{
				throw new Exception(Catalog.GetString("No peak found."));
			}

			// Picks the nearest crossing on each side of the peak: the largest X to its left and
			// the smallest X to its right.
			var xmin = (ix.Count == 1) ? ds3db.X[ix[0]] : ds3db[ix].XMax();

			ix = ds3db.Find('x', '>', x_peak);
			
			if (ix.Count < 1)
			{
				throw new Exception(Catalog.GetString("No peak found."));
			}

			double xmax;

			if (ix.Count == 1)
			{
				xmax = ds3db.X[ix[0]];
			}
			else
			{
				xmax = ds3db[ix].XMin();
			}
			
			var xi = new List<double>();
			
			// Resamples from one unit before to one unit after the bracket in steps of 0.05. Since
			// each crossing index is the sample after the crossing, the width is resolved to 0.05.
			for (double x = xmin-1; x < xmax+1; x+=0.05)
			{
				xi.Add(x);
			}
			
			var ds = this.Interpolate(xi, InterpolationType.Linear);
			
			ix = ds.Find('y', '=', y3db);
		
			// Exactly two crossings are required; more crossings inside the bracket make this
			// throw.
			if (ix.Count != 2)
			{
				throw new Exception(Catalog.GetString("No peak found."));
			}
			
			var fwhm = ds.X[ix[1]] - ds.X[ix[0]];
			
			Console.WriteLine("FHWM result:");
			Console.WriteLine("x_peak = " + x_peak.ToString());
			Console.WriteLine("y_peak = " + y_peak.ToString());
			Console.WriteLine("fwhm = " + fwhm.ToString());
			
			return new FwhmResult(x_peak, y_peak, fwhm);
		}
		
		
		/// <summary>
		///   Performs linear regression.
		/// </summary>
		public LinearRegressionResult LinearRegression()
		{
			var x_mean    = this.XMean();
			var y_mean    = this.YMean();
			
			double num    = 0.0;
			var    den    = 0.0;
			
			for (int j = 0; j < this.Count; j++)
			{
				num += (this.X[j] - x_mean) * (this.Y[j] - y_mean);
				den += System.Math.Pow(this.X[j] - x_mean, 2);
			}
			
			// Ordinary least squares. If all X are equal, den is 0 and the slope becomes NaN or
			// infinite.
			var slope  = num / den;
			var offset = y_mean - slope * x_mean;
			
			return new LinearRegressionResult(offset, slope);
		}
		
		
		/// <summary>
		///   Creates the linear regression curve.
		/// </summary>
		///
		/// <param name="regression">
		///   Linear regression result
		/// </param>
		public DataSet LinearRegressionCurve(LinearRegressionResult regression)
		{
			var x    = new List<double>(X);
			var tmp  = new List<double>(X.Count);
			
			foreach (var d in x)
			{
				tmp.Add(regression.Offset + d * regression.Slope);
			}
			
			return new DataSet(x, tmp);
		}
		
		
		/// <summary>
		///   Creates the linear regression curve.
		/// </summary>
		public DataSet LinearRegressionCurve()
		{
			return LinearRegressionCurve(this.LinearRegression());
		}
		
		
		/// <summary>
		///   FFT transformation.
		/// </summary>
		///
		/// <returns>
		///   Data sets
		/// </returns>
		public DataSet FFT()
		{
			const int fft_size = 1024;
			
			var  x      = new double[fft_size];
			// delta spans the data range in 1023 steps, but samples advance by 2*delta. The 1024
			// samples therefore cover twice the range, and the upper half is zero. X 400..900
			// gives samples up to about 1400, and those beyond 900 are set to 0.
			var  delta  = (X[X.Count-1] - X[0]) / (fft_size-1);

			// If the number of data points is small, then FFT peak positions are found to be wrong.
			// Just doubling the number of data points according to http://docs.scipy.org/doc/numpy/reference/generated/numpy.fft.fft.html
			
			for (int i = 0; i < x.Length; i++)
			{
				x[i] = X[0] + i*delta*2;
			}
			
			var interp = this.Interpolate(x);
			
			foreach (var i in interp.Find('X', '>', X[X.Count-1]))
			{
				interp.Y[i] = 0;
			}
			
			var Data = interp.Y.ToArray();
			var Data2 = new double[Data.Length];
			
			// Forward transforms both arrays in place: Data becomes the real part and Data2 the
			// imaginary part.
			MathNet.Numerics.IntegralTransforms.Fourier.Forward(Data, Data2, MathNet.Numerics.IntegralTransforms.FourierOptions.Default);
			
			for (int i = 0; i < interp.Count; i++)
			{
				// Y becomes the magnitude, while X keeps the sampling positions rather than
				// frequencies.
				interp.Y[i] = System.Math.Sqrt(System.Math.Pow(Data[i], 2) + System.Math.Pow(Data2[i], 2));
			}
			
			return (interp);
		}
		
		
		/// <summary>
		///   FFT gradient transformation.
		/// </summary>
		///
		/// <returns>
		///   Data sets
		/// </returns>
		public FftResult FftShift()
		{
			const int fft_size = 1024;
			
			var  x      = new double[fft_size];
			// Here the 1024 samples span exactly X[0]..X[last], without zero padding.
			var  delta  = (X[X.Count-1] - X[0]) / (fft_size-1);

			for (int i = 0; i < x.Length; i++)
			{
				x[i] = X[0] + i * delta;
			}
			
			var interp = this.Interpolate(x);
			var data   = interp.Y.ToArray();
			var data2  = new double[data.Length];
			
			MathNet.Numerics.IntegralTransforms.Fourier.Forward(data, data2, MathNet.Numerics.IntegralTransforms.FourierOptions.Default);
			
			return new FftResult(data, data2, delta);
		}
		
		
		/// <summary>
		///   Auto scale.
		/// </summary>
		///
		/// <param name="parameter">
		///   Auto scale parameter
		/// </param>
		public DataSet AutoScale(AutoScaleParameter parameter)
		{
			var normalized = new List<double>(this.Count);
			var mean_y     = parameter.Means .Interpolate(this.X).Y;
			var sigma_y    = parameter.Sigmas.Interpolate(this.X).Y;
			
			for (int i = 0; i < this.Count; i++)
			{
				// Per-point z-score against the parameter's means and sigmas, resampled at this X.
				// A zero sigma gives an infinite or NaN value.
				normalized.Add((this.Y[i] - mean_y[i]) / sigma_y[i]);
			}
			
			return new DataSet(this.X, normalized);
		}
		
		
		/// <summary>
		///   Corrects multiplicative scatter error.
		/// </summary>
		///
		/// <param name="parameter">
		///   Model transfer parameter
		/// </param>
		public DataSet MSC(MscParameter parameter)
		{
			var tollerance = 1.0;
			
			var coeffs = Math.LevenbergMarquardt.Fit(new MscFit(this, parameter.Means, tollerance)).Coefficients;
			
			// Subtracting and dividing by doubles touches only Y: (Y - coeffs[0]) / coeffs[1].
			return ((this - coeffs[0]) / coeffs[1]);
		}
		
		
		/// <summary>
		///   Detrends a baseline.
		/// </summary>
		///
		/// <returns>
		///   Detrended data set
		/// </returns>
		public DataSet Detrend()
		{
			var tollerance = 1.0;

			var coeffs = Math.LevenbergMarquardt.Fit(new QuadraticFit(this, tollerance)).Coefficients;
			
			var background = new List<double>(this.X.Count);

			foreach (var x in this.X)
			{
				// The quadratic background c0 + c1·x + c2·x² is evaluated at each X and subtracted
				// below.
				background.Add(coeffs[0] + coeffs[1] * x + coeffs[2] * System.Math.Pow(x, 2));
			}

			var background_ds = new DataSet(this.X, background);

			return this - background_ds;
		}


		/// <summary>
		///   Reverse dataset.
		/// </summary>
		public DataSet Reverse()
		{
			return new DataSet(X.AsEnumerable().Reverse(), Y.AsEnumerable().Reverse());
		}


		/// <summary>
		///   Data set multiplication operator for multiplying two operands with the same length.
		/// </summary>
		///
		/// <param name="lhs">
		///   Left-hand side operand (data set)
		/// </param>
		///
		/// <param name="rhs">
		///   Right-hand side operand (operand)
		/// </param>
		public static DataSet operator * (DataSet lhs, Operand rhs)
		{
			// Operand values act on X and Y separately, so scaling Y alone needs an X factor of 1,
			// and shifting Y alone needs an X term of 0.
			var new_ds = new DataSet(lhs.Count);

			for (int i = 0; i < lhs.Count; i++)
			{
				new_ds.Add(lhs.X[i] * rhs.XOperand, lhs.Y[i] * rhs.YOperand);
			}
			
			return new_ds;
		}


		/// <summary>
		///   Data set multiplication operator for multiplying two operands with the same length.
		/// </summary>
		///
		/// <param name="lhs">
		///   Left-hand side operand (data set)
		/// </param>
		///
		/// <param name="rhs">
		///   Right-hand side operand (data set)
		/// </param>
		public static DataSet operator * (DataSet lhs, DataSet rhs)
		{
			// Points are paired by index and X is taken from lhs; the X values of rhs are never
			// compared.
			if (lhs.Count != rhs.Count)
			{
				throw new ArgumentException(Catalog.GetString("Multiplied data sets must have the same length.") + string.Format("lhs.Count={0}, rhs.Count={1}", lhs.Count, rhs.Count));
			}

			var y_list = new List<double>(lhs.Count);

			for (int i = 0; i < lhs.Count; i++)
			{
				y_list.Add(lhs.Y[i] * rhs.Y[i]);
			}

			return new DataSet(new List<double>(lhs.X), y_list);
		}


		/// <summary>
		///   Data set division operator for dividing two operands with the same length.
		/// </summary>
		///
		/// <param name="lhs">
		///   Left-hand side operand (data set)
		/// </param>
		///
		/// <param name="rhs">
		///   Right-hand side operand (operand)
		/// </param>
		public static DataSet operator / (DataSet lhs, Operand rhs)
		{
			var new_ds = new DataSet(lhs.Count);

			for (int i = 0; i < lhs.Count; i++)
			{
				new_ds.Add(lhs.X[i] / rhs.XOperand, lhs.Y[i] / rhs.YOperand);
			}
			
			return new_ds;
		}


		/// <summary>
		///   Data set division operator for dividing two operands with the same length.
		/// </summary>
		///
		/// <param name="lhs">
		///   Left-hand side operand (data set)
		/// </param>
		///
		/// <param name="rhs">
		///   Right-hand side operand (data set)
		/// </param>
		public static DataSet operator / (DataSet lhs, DataSet rhs)
		{
			if (lhs.Count != rhs.Count)
			{
				throw new ArgumentException(Catalog.GetString("Divided data sets must have the same length."));
			}

			var y_list = new List<double>(lhs.Count);

			for (int i = 0; i < lhs.Count; i++)
			{
				y_list.Add(lhs.Y[i] / rhs.Y[i]);
			}

			return new DataSet(new List<double>(lhs.X), y_list);
		}


		/// <summary>
		///   Data set addition operator for adding two operands with the same length.
		/// </summary>
		///
		/// <param name="lhs">
		///   Left-hand side operand (data set)
		/// </param>
		///
		/// <param name="rhs">
		///   Right-hand side operand (operand)
		/// </param>
		public static DataSet operator + (DataSet lhs, Operand rhs)
		{
			var new_ds = new DataSet(lhs.Count);

			for (int i = 0; i < lhs.Count; i++)
			{
				new_ds.Add(lhs.X[i] + rhs.XOperand, lhs.Y[i] + rhs.YOperand);
			}
			
			return new_ds;
		}


		/// <summary>
		///   Data set addition operator for adding two operands with the same length.
		/// </summary>
		///
		/// <param name="lhs">
		///   Left-hand side operand (data set)
		/// </param>
		///
		/// <param name="rhs">
		///   Right-hand side operand (data set)
		/// </param>
		public static DataSet operator + (DataSet lhs, DataSet rhs)
		{
			if (lhs.Count != rhs.Count)
			{
				throw new ArgumentException(Catalog.GetString("Added data sets must have the same length."));
			}

			var y_list = new List<double>(lhs.Count);

			for (int i = 0; i < lhs.Count; i++)
			{
				y_list.Add(lhs.Y[i] + rhs.Y[i]);
			}

			return new DataSet(new List<double>(lhs.X), y_list);
		}


		/// <summary>
		///   Data set subtraction operator for subtracting two operands with the same length.
		/// </summary>
		///
		/// <param name="lhs">
		///   Left-hand side operand (data set)
		/// </param>
		///
		/// <param name="rhs">
		///   Right-hand side operand (operand)
		/// </param>
		public static DataSet operator - (DataSet lhs, Operand rhs)
		{
			var new_ds = new DataSet(lhs.Count);

			for (int i = 0; i < lhs.Count; i++)
			{
				new_ds.Add(lhs.X[i] - rhs.XOperand, lhs.Y[i] - rhs.YOperand);
			}
			
			return new_ds;
		}


		/// <summary>
		///   Data set subtraction operator for subtracting two operands with the same length.
		/// </summary>
		///
		/// <param name="lhs">
		///   Left-hand side operand (data set)
		/// </param>
		///
		/// <param name="rhs">
		///   Right-hand side operand (data set)
		/// </param>
		public static DataSet operator - (DataSet lhs, DataSet rhs)
		{
			if (lhs.Count != rhs.Count)
			{
				throw new ArgumentException(Catalog.GetString("Subtracted data sets must have the same length."));
			}

			var y_list = new List<double>(lhs.Count);

			for (int i = 0; i < lhs.Count; i++)
			{
				y_list.Add(lhs.Y[i] - rhs.Y[i]);
			}

			return new DataSet(new List<double>(lhs.X), y_list);
		}


		/// <summary>
		///   Data set addition operator for adding a double value.
		/// </summary>
		///
		/// <param name="lhs">
		///   Left-hand side operand (data set)
		/// </param>
		///
		/// <param name="rhs">
		///   Right-hand side operand (real)
		/// </param>
		public static DataSet operator + (DataSet lhs, double rhs)
		{
			return lhs + new Operand(0, rhs);
		}


		/// <summary>
		///   Data set addition operator for adding a double value.
		/// </summary>
		///
		/// <param name="lhs">
		///   Left-hand side operand (real)
		/// </param>
		///
		/// <param name="rhs">
		///   Right-hand side operand (data set)
		/// </param>
		public static DataSet operator + (double lhs, DataSet rhs)
		{
			return rhs + new Operand(0, lhs);
		}



		/// <summary>
		///   Data set subtraction operator for subtracting a double value.
		/// </summary>
		///
		/// <param name="lhs">
		///   Left-hand side operand (data set)
		/// </param>
		///
		/// <param name="rhs">
		///   Right-hand side operand (real)
		/// </param>
		public static DataSet operator - (DataSet lhs, double rhs)
		{
			return lhs - new Operand(0, rhs);
		}


		/// <summary>
		///   Data set subtraction operator for subtracting a double value.
		/// </summary>
		///
		/// <param name="lhs">
		///   Left-hand side operand (real)
		/// </param>
		///
		/// <param name="rhs">
		///   Right-hand side operand (data set)
		/// </param>
		public static DataSet operator - (double lhs, DataSet rhs)
		{
			// Computes lhs - Y as -Y + lhs, leaving X unchanged.
			return rhs * new Operand(1, -1) + new Operand(0, lhs);
		}



		/// <summary>
		///   Data set multiplication operator for multiplying a double value.
		/// </summary>
		///
		/// <param name="lhs">
		///   Left-hand side operand (data set)
		/// </param>
		///
		/// <param name="rhs">
		///   Right-hand side operand (real)
		/// </param>
		public static DataSet operator * (DataSet lhs, double rhs)
		{
			return lhs * new Operand(1, rhs);
		}


		/// <summary>
		///   Data set multiplication operator for multiplying a double value.
		/// </summary>
		///
		/// <param name="lhs">
		///   Left-hand side operand (real)
		/// </param>
		///
		/// <param name="rhs">
		///   Right-hand side operand (data set)
		/// </param>
		public static DataSet operator * (double lhs, DataSet rhs)
		{
			return rhs * new Operand(1, lhs);
		}


		/// <summary>
		///   Data set division operator for dividing a double value.
		/// </summary>
		///
		/// <param name="lhs">
		///   Left-hand side operand (data set)
		/// </param>
		///
		/// <param name="rhs">
		///   Right-hand side operand (real)
		/// </param>
		public static DataSet operator / (DataSet lhs, double rhs)
		{
			return lhs / new Operand(1, rhs);
		}


		/// <summary>
		///   Data set division operator for dividing a double value.
		/// </summary>
		///
		/// <param name="lhs">
		///   Left-hand side operand (real)
		/// </param>
		///
		/// <param name="rhs">
		///   Right-hand side operand (data set)
		/// </param>
		public static DataSet operator / (double lhs, DataSet rhs)
		{
			// There is no zero check, so a zero in rhs.Y gives an infinite or NaN value.
			var new_ds = new DataSet(rhs.Count);

			for (int i = 0; i < rhs.Count; i++)
			{
				new_ds.Add(rhs.X[i], lhs / rhs.Y[i]);
			}
			
			return new_ds;
		}


		/// <summary>
		///   Auto scale parameter.
		/// </summary>
		public class AutoScaleParameter
		{
			/// <summary>
			///   Means.
			/// </summary>
			public DataSet Means { get; private set; }


			/// <summary>
			///   Sigmas.
			/// </summary>
			public DataSet Sigmas { get; private set; }


			/// <summary>
			///   Constructor.
			/// </summary>
			///
			/// <param name="data_sets">
			///   Data sets
			/// </param>
			///
			/// <param name="wavelengths">
			///   Wavelengths
			/// </param>
			public AutoScaleParameter(DataSet [] data_sets, List<double> wavelengths)
			{
				if (data_sets == null || data_sets.Length < 1)
				{
					throw new ArgumentException(Catalog.GetString("Auto scale parameter must contain at least one data set."));
				}
				
				var means  = new List<double>(data_sets.Length);
				var sigmas = new List<double>(data_sets.Length);
				var y_vals = new List<List<double>>(data_sets.Length);

				foreach (var ds in data_sets)
				{
					// Each set is low-pass filtered with the default coefficients before being
					// resampled at the wavelengths.
					y_vals.Add(ds.FirLowpassFilter(GetDefaultSystemFunctionCorrectionCoefficients()).Interpolate(wavelengths).Y);
				}
				
				for (int i = 0; i < y_vals[0].Count; i++)
				{
					var list = new List<double>(y_vals.Count);

					for (int j = 0; j < y_vals.Count; j++)
					{
						list.Add(y_vals[j][i]);
					}
					
					// The column is passed as both X and Y only to reuse YMean and YSigma. The
					// constructor needs two or more values, so at least two data sets are
					// required.
					var tmp = new DataSet(list, list);
					
					means .Add(tmp.YMean());
					sigmas.Add(tmp.YSigma());
				}
				
				Means  = new DataSet(wavelengths, means);
				Sigmas = new DataSet(wavelengths, sigmas);
			}
		}


		/// <summary>
		///   Result of an extrema search.
		/// </summary>
		public class Extrema
		{
			internal Extrema(DataSet minima, DataSet maxima)
			{
				Minima = minima;
				Maxima = maxima;
			}


			/// <summary>
			///   Minima.
			/// </summary>
			public DataSet Minima { get; private set; }
			

			/// <summary>
			///   Maxima.
			/// </summary>
			public DataSet Maxima { get; private set; }
			

			/// <summary>
			///   Gets all findings in one data set.
			/// </summary>
			public DataSet All()
			{
				// Merges both lists and sorts them by X; IsContinuous false marks the result as
				// scattered points.
				var data_set = new DataSet(Minima.Count) { IsContinuous = false };

				data_set.AddRange(Minima);
				data_set.AddRange(Maxima);

				data_set.Sort();

				return data_set;
			}
			
			
			/// <summary>
			///   Removes a range.
			/// </summary>
			///
			/// <param name="index">
			///   Index
			/// </param>
			///
			/// <param name="count">
			///   Count
			/// </param>
			public void RemoveRange(int index, int count)
			{
				// index and count refer to positions in All()'s sorted order. Points are removed
				// by X value from whichever list holds them, from both if they share an X.
				// RemoveAt throws when a list is down to two points.
				foreach (var x in this.All().X.GetRange(index, count))
				{
					if (Minima.X.Contains(x))
					{
						int ix = Minima.X.IndexOf(x);
						Minima.RemoveAt(ix);
					}

					if (Maxima.X.Contains(x))
					{
						int ix = Maxima.X.IndexOf(x);
						Maxima.RemoveAt(ix);
					}
				}
			}
		}


		/// <summary>
		///   Result of an FFT transform.
		/// </summary>
		public class FftResult
		{
			public FftResult(double [] real, double [] imag, double delta)
			{
				if (real.Length != imag.Length)
				{
					throw new ArgumentException(Catalog.GetString("Real and Imag fields must have the same length."));
				}
				
				var  x      = new double[real.Length];
				var  start  = 0.0;
				// The axis step is 2/(delta*N). delta 0.5 and N 1024 give 4/1024 ≈ 0.0039, so the
				// axis runs from 0 to just under 4, twice 1/delta.
				var  end    = 1.0 / delta;

				for (int i = 0; i < x.Length; i++)
				{
					x[i] = start + i*(2.0 * end / real.Length);
				}
				
				var amplitude = new double[real.Length];
				var phase     = new double[real.Length];

				for (int i = 0; i < real.Length; i++)
				{
					var c    = new Complex(real[i], imag[i]);
					
					amplitude[i] = c.Magnitude;
					phase[i]     = c.Phase;
				}
				
				Real      = new DataSet(x, real);
				Imag      = new DataSet(x, imag);
				Amplitude = new DataSet(x, amplitude);
				Phase     = new DataSet(x, phase);
			}
			
			public DataSet Real { get; }
			public DataSet Imag { get; }
			public DataSet Amplitude { get; }
			public DataSet Phase { get; }
		}
		
		
		/// <summary>
		///   Result of an FWHM computation.
		/// </summary>
		public class FwhmResult
		{
			public FwhmResult(double x_peak, double y_peak, double fwhm)
			{
				XPeak = x_peak;
				YPeak = y_peak;
				FWHM  = fwhm;
			}


			/// <summary>
			///   Empty constructor.
			/// </summary>
			public FwhmResult() : this(0.0, 0.0, 0.0) { }
			
			
			public double XPeak { get; }
			public double YPeak { get; }

			public double FWHM  { get; }
		}


		/// <summary>
		///   Result of a linear regression.
		/// </summary>
		public class LinearRegressionResult
		{
			public LinearRegressionResult(double offset, double slope)
			{
				Offset   = offset;
				Slope    = slope;
			}
			
			
			/// <summary>
			///   Gets the value of the regression model at a given position x.
			/// </summary>
			///
			/// <param name="x">
			///   Position
			/// </param>
			public double GetRegressionValue(double x)
			{
				return x * this.Slope + this.Offset;
			}
			
			
			/// <summary>
			///   Gets the value of the regression model at specific positions x.
			/// </summary>
			///
			/// <param name="x">
			///   List of positions
			/// </param>
			public List<double> GetRegressionValues(List<double> x)
			{
				var values = new List<double>(x.Count);
				
				foreach (var val in x)
				{
					values.Add(val * this.Slope + this.Offset);
				}
				
				return values;
			}


			public double Offset { get; }
			public double Slope  { get; }


			/// <summary>
			///   Gets a string representation.
			/// </summary>
			public override string ToString()
			{
				return string.Format("[LinearRegressionResult: Offset={0}, Slope={1}]", this.Offset, this.Slope);
			}
			

			/// <summary>
			///   Gets a string for CSV output.
			/// </summary>
			public string ToCsvString()
			{
				return string.Format(System.Globalization.CultureInfo.InvariantCulture, "LinearRegressionResult:,Offset:,{0},Slope:,{1}", this.Offset, this.Slope);
			}
		}
		
	
		/// <summary>
		///   Multiplicative scatter correction (MSC) parameter.
		///   
		///   Used for the calculation of mean spectra of multiple lab spectra and the use of this parameter in MscFit.
		/// </summary>
		public class MscParameter
		{
			/// <summary>
			///   Means.
			/// </summary>
			public DataSet Means { get; private set; }


			/// <summary>
			///   Constructor.
			/// </summary>
			///
			/// <param name="wavelengths">
			///   Wavelengths
			/// </param>
			///
			/// <param name="means">
			///   Means for the given wavelengths
			/// </param>
			public MscParameter(List<double> wavelengths, List<double> means)
			{
				Means  = new DataSet(wavelengths, means);
			}
			
			
			/// <summary>
			///   Constructor.
			/// </summary>
			///
			/// <param name="data_sets">
			///   Data sets
			/// </param>
			public MscParameter(DataSet [] data_sets)
			{
				if (data_sets == null || data_sets.Length < 1)
				{
					throw new ArgumentException(Catalog.GetString("MSC parameter must contain at least one data set."));
				}

				// The first set's X is the grid that every set is resampled to.
				var wavelengths  = data_sets[0].X;
				var means        = new double[wavelengths.Count];
				var elements     = (double) data_sets.Length;

				foreach (var ds in data_sets)
				{
					var interp = ds.Interpolate(wavelengths);
					
					for (int i = 0; i < interp.Count; i++)
					{
						// Each term is pre-divided by the set count, so the sum is the mean: two
						// sets with values 2 and 4 give 1 + 2 = 3.
						means[i] += interp.Y[i] / elements;
					}
				}
				
				Means  = new DataSet(wavelengths.ToArray(), means);
			}


			/// <summary>
			///   Gets the hash code of this instance.
			/// </summary>
			public override int GetHashCode()
			{
				return Means.GetHashCode();
			}
		}


		/// <summary>
		///   Data set operand.
		/// </summary>
		public class Operand
		{
			/// <summary>
			///   X operand.
			/// </summary>
			internal double XOperand { get; set; }


			/// <summary>
			///   Y operand.
			/// </summary>
			internal double YOperand { get; set; }


			/// <summary>
			///   Constructor.
			/// </summary>
			///
			/// <param name="x_operand">
			///   X operand
			/// </param>
			///
			/// <param name="y_operand">
			///   Y operand
			/// </param>
			public Operand(double x_operand, double y_operand)
			{
				this.XOperand = x_operand;
				this.YOperand = y_operand;
			}
		}


		/// <summary>
		///   Constraints function for x content of data set. Should be used to implement interaction with GUI.
		///   
		///   Format: eg. 1300-1400,1500-1500,1600-1650
		/// </summary>
		public class XConstraints
		{
			/// <summary>
			///   Returns lower limits, which is compiled before hand.
			/// </summary>
			public List<double> LowerLimits { get; private set; }


			/// <summary>
			///   Returns upper limits, which is compiled before hand.
			/// </summary>
			public List<double> UpperLimits { get; private set; }


			/// <summary>
			///   Return the constraint, which is compiled before hand.
			/// </summary>
			public string Constraint { get; private set; }


			/// <summary>
			///   Returns whether any constraint is defined. If false no constraint is defined.
			/// </summary>
			public bool IsEmpty { get; private set; }


			/// <summary>
			///   Constructor, which is private since it is only called by Empty and CreateFromString.
			/// </summary>
			private XConstraints()
			{
				LowerLimits  = new List<double>();
				UpperLimits  = new List<double>();
				Constraint   = string.Empty;
				IsEmpty      = true;
			}
			
			
			/// <summary>
			///   Constructor, which is private since it is only called by Empty and CreateFromString.
			/// </summary>
			private XConstraints(string constraint, List<double> lower_limits, List<double> upper_limits)
			{
				if (lower_limits != null && upper_limits != null && lower_limits.Count != upper_limits.Count)
				{
					throw new ArgumentException(Catalog.GetString("Lower and upper limits of x-axis-constraints must have the same dimension."));
				}
				
				if (lower_limits == null || upper_limits == null || lower_limits.Count == 0)
				{
					LowerLimits  = new List<double>();
					UpperLimits  = new List<double>();
					Constraint   = string.Empty;
					IsEmpty      = true;
				}
				else 
				{
					// Always sort ascending.
					
					IsEmpty     = false;
					Constraint  = constraint;
					LowerLimits = new List<double>(lower_limits);
					UpperLimits = new List<double>(upper_limits);

					// Sorting each list on its own keeps the pairs aligned only because
					// CreateFromString demands ascending, non-overlapping ranges.
					LowerLimits.Sort();
					UpperLimits.Sort();
				}
			}
			
			
			/// <summary>
			///   Applies the x-constaint to a given data set.
			///   
			///   Returns a new data set with an appended gap count vector. Each gap marks an interruption of the original dataset.
			///   
			///   Example: For a given constrain 1000-1400,1600-1800, the resulting data set has the follwing properties:
			///   
			///    1) There is exactly one gap
			///    2) The data set contains exactly one point of index 999 
			///    3) The result contains exactly one point with constraint x = 1400
			///    4) The result contains no point with constraint 1400 < x < 1600
			///    5) The result contains exactly one point with constraint x = 1600
			///    6) The result contains exactly one point of index 1801
			///    
			///   Example: For a given constrain 1000-1800, the resulting data set has the follwing properties:
			///   
			///    1) There is exactly zero gaps
			///    2) The data set contains exactly one point of index 999 
			///    3) The result contains directly one point with constraint x = 1400
			///    4) The result contains directly one point with constraint 1400 < x < 1500
			///    5) The result contains exactly one point with constraint x = 1500
			///    6) The result contains exactly one point with constraint 1500 < x < 1800
			///    7) The result contains exactly one point with constraint x = 1800
			///    6) The result contains exactly one point of index 1801
			/// </summary>
			///
			/// <param name="ds">
			///   Data set
			/// </param>
			public DataSet Apply(DataSet ds)
			{
				if (ds == null)
				{
					return null;
				}
				
				// Returns the same instance, not a copy, when no constraint is set.
				if (this.IsEmpty)
				{
					return ds;
				}

				// Each range is widened by 0.1 on both sides, so points within 0.1 of a limit are
				// kept.
				var eps = 0.1;
				var ix  = new List<int>();
				
				for (int i = 0; i < LowerLimits.Count; i++)
				{
					// Indices are appended range by range, so the result follows the order of the
					// ranges.
					ix.AddRange(ds.Find('x', '>', LowerLimits[i] - eps, '<', UpperLimits[i] + eps));
				}
				
				var d = ds[ix];
				
				int j = 0;
				var gap = new List<int>();
				
				// A gap is the index in d of the first point at or beyond the current upper limit
				// plus eps, i.e. the first point of the next range. For 1000-1400,1600-1800 on 1
				// nm data, d holds 401 points and then 201, and the single gap is 401.
				for (int i = 0; i < d.Count && j < UpperLimits.Count-1; i++)
				{
					if (d.X[i] >= UpperLimits[j] + eps)
					{
						gap.Add(i);
						j++;
					}
				}
				
				// Gaps is assigned after CopyPropertiesFrom, which does not touch it.
				d.CopyPropertiesFrom(ds);
				d.Gaps = gap;
				
				return d;
			}
			
			
			/// <summary>
			///   Creates an instance from a given string.
			/// </summary>
			///
			/// <param name="constraint">
			///   Constraint, which is expected to fit in one of the following formats: 
			///    " " eg 1.[123]-4.[321]" (for german locale)
			///    or
			///    ",", eg "1.[123]-4.[321]" (for english locale)
			/// </param>
			public static XConstraints CreateFromString(string constraint)
			{
				// Returns null for null or empty input and for any rejected string; it never
				// returns the Empty instance.
				if (string.IsNullOrEmpty(constraint))
				{
					return null;
				}
				
				constraint = constraint.Replace(" ", string.Empty);
				
				string regex_pattern;

				// Only the two culture combinations checked here are accepted; all others return
				// null. Double.Parse below uses the same culture, so the decimal separator matches
				// the pattern.
				if (System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator == ";" && System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == ",")
				{
					// German: ;  ,
					
					regex_pattern = @"^[0-9,;\-]+$"; 
				}
				else if (System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator == "," && System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".") 
				{
					// English: ,  .
					
					regex_pattern = @"^[0-9\.,\-]+$"; 
				}
				else 
				{
					return null;
				}
				
				if (!Regex.IsMatch(constraint, regex_pattern))
				{
					return null;
				}
				
				// fill limit lists
				
				var lower_limits  = new List<double>();
				var upper_limits  = new List<double>();
				
				var strings_split = Regex.Split(constraint, System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator);
				
				foreach (var str in strings_split)
				{
					// Splitting on '-' means a negative number cannot be written: '-5-10' gives
					// three parts and returns null.
					var limits = Regex.Split(str, @"-");
					
					if (limits.Length != 2 || string.IsNullOrEmpty(limits[0]) ||  string.IsNullOrEmpty(limits[1]))
					{
						return null;
					}

					// The pattern admits strings such as '1.2.3', and Double.Parse throws a
					// FormatException on those instead of returning null.
					double lower = Double.Parse(limits[0]);
					double upper = Double.Parse(limits[1]);

					if (lower >= upper)
					{
						return null;
					}
					
					// Check for overlapping areas

					foreach (var ul in upper_limits)
					{
						// Each range must start above every earlier upper limit, so ranges must
						// come in ascending order: '10-20,5-8' returns null.
						if (ul >= lower)
						{
							return null;
						}
					}

					lower_limits.Add(lower);
					upper_limits.Add(upper);
				}
				
				return new XConstraints(constraint, lower_limits, upper_limits);
			}
			
			
			/// <summary>
			///   Gets an instance that represents no constraint.
			/// </summary>
			public static XConstraints Empty
			{
				get
				{
					return new XConstraints();
				}
			}
			
			
			/// <summary>
			///   Returns string representation.
			/// </summary>
			///
			/// <returns>
			///   String representation.
			/// </returns>
			public override string ToString()
			{
				return Constraint; 
			}
		}
	}
}
