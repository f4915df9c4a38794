/*
 * Applies an affine map result = B + x·F to spectral data and stores the map's parts as CSV text.
 * A LinearTransformation holds a square matrix F, an offset vector B of the same order and
 * optional wavelength limits; every public Transform overload narrows its input to a wavelength
 * window, turns the y values in that window into a vector and rebuilds a DataSet or Spectrum from
 * the result. The static helpers convert between plain arrays, banded "diagonal" arrays, CSV
 * dictionaries from PlainCSV and MathNet sparse types. The FromCsvFile and ToCsvFile pairs are
 * built so that the diagonal layout written by one is the layout read back by the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using Obrinex.Spectroscopy.IO;
using Obrinex.Unix;

namespace Obrinex.Spectroscopy.Math
{
	/// <summary>
	/// Affine map of fixed order. The order is the length of B and the side length of F, and it
	/// must equal the number of samples inside whatever window a spectrum is cut to.
	/// </summary>
	public class
	LinearTransformation : ICloneable
	{
		/// <summary>
		/// Primary constructor; every other constructor chains here. It rejects a non-square F and
		/// a B whose length differs from F's size, so Order is valid for every built instance. B
		/// and F are stored as given, not copied.
		/// </summary>
		public LinearTransformation(MathNet.Numerics.LinearAlgebra.Double.Vector b,
		                            MathNet.Numerics.LinearAlgebra.Double.Matrix f,
		                            WavelengthLimits wavelength_limits = null)
		{
			if(f.ColumnCount != f.RowCount)
				throw (new Exception(Catalog.GetString("Matrix F is not quadratic.")));

			if(f.ColumnCount != b.Count)
				throw (new Exception(Catalog.GetString("Vector b does not have the same order as matrix F.")));

			this.B = b;
			this.F = f;
			this.WavelengthLimits = wavelength_limits;
		}

		/// <summary>
		/// Uses a zero sparse offset of F's column count, so the map is the pure matrix product
		/// x·F.
		/// </summary>
		public LinearTransformation(MathNet.Numerics.LinearAlgebra.Double.Matrix f,
		                            WavelengthLimits wavelength_limits = null) :
			this(new MathNet.Numerics.LinearAlgebra.Double.SparseVector(f.ColumnCount), f, wavelength_limits)
		{
		}

		public LinearTransformation(Double[,] quadratic_f, WavelengthLimits wavelength_limits = null) :
			this(ConvertFromArrayToMatrix(quadratic_f), wavelength_limits)
		{
		}

		/// <summary>
		/// diagonal_f is the banded layout decoded by ConvertFromDiagonalArrayToMatrix, not a full
		/// matrix.
		/// </summary>
		public LinearTransformation(Double[][] diagonal_f, WavelengthLimits wavelength_limits = null) :
			this(ConvertFromDiagonalArrayToMatrix(diagonal_f), wavelength_limits)
		{
		}

		public LinearTransformation(Double[] b,
		                            Double[,] quadratic_f,
		                            WavelengthLimits wavelength_limits = null) :
			this(ConvertFromArraytoVector(b), ConvertFromArrayToMatrix(quadratic_f), wavelength_limits)
		{
		}

		public LinearTransformation(Double[] b,
		                            Double[][] diagonal_f,
		                            WavelengthLimits wavelength_limits = null) :
			this(ConvertFromArraytoVector(b), ConvertFromDiagonalArrayToMatrix(diagonal_f), wavelength_limits)
		{
		}

		public MathNet.Numerics.LinearAlgebra.Double.Matrix F
		{
			get;
			private set;
		}

		public MathNet.Numerics.LinearAlgebra.Double.Vector B
		{
			get;
			private set;
		}

		public Int32 Order
		{
			get { return (B.Count); }
		}

		/// <summary>
		/// Cache for IsNeutral; null means it has not been computed yet.
		/// </summary>
		Boolean? is_neutral =
			     null;

		/// <summary>
		/// Computed on first read by comparing against the identity map of the same order within
		/// Double.Epsilon, then cached. F and B cannot be reassigned, so the cached value refers to
		/// the instances held at that first read.
		/// </summary>
		public Boolean IsNeutral
		{
			get
			{
				if(is_neutral.HasValue == false)
					is_neutral = Equals(GetNeutralLinearTransformation(Order));

				return (is_neutral.Value);
			}
		}

		/// <summary>
		/// When set, Transform overloads without explicit bounds use these limits instead of the
		/// input's full x range.
		/// </summary>
		public WavelengthLimits WavelengthLimits
		{
			get;
			set;
		}

		public Boolean HasWavelengthLimits
		{
			get
			{
				return (WavelengthLimits != null);
			}
		}

		/// <summary>
		/// Builds a sparse matrix from a 2-D array and throws when the row and column counts
		/// differ, e.g. for a 3×4 array.
		/// </summary>
		public static MathNet.Numerics.LinearAlgebra.Double.Matrix ConvertFromArrayToMatrix(Double[,] array)
		{
			var row_count    = array.GetLength(0);
			var column_count = array.GetLength(1);

			if(row_count != column_count)
				throw (new Exception(Catalog.GetString("Cannot create symmetrical transformation matrix with different column and row count.")));

			return (MathNet.Numerics.LinearAlgebra.Double.SparseMatrix.OfArray(array));
		}

		/// <summary>
		/// Decodes a band of diagonals. The middle row of the jagged array is the main diagonal,
		/// the rows before it are upper diagonals and the rows after it are lower diagonals, and
		/// each row lies `offset` entries away from the middle and must be `offset` entries
		/// shorter. Example with 3 rows and a centre of length 4: row 0 fills (0,1),(1,2),(2,3) and
		/// row 2 fills (1,0),(2,1),(3,2). With 5 rows, row 0 is the outermost upper diagonal at
		/// offset 2.
		/// </summary>
		public static MathNet.Numerics.LinearAlgebra.Double.Matrix ConvertFromDiagonalArrayToMatrix(Double[][] array)
		{
			var      center_row   = array.Length;

			// An even row count has no single centre row, so it cannot describe a symmetric band.
			if(center_row % 2 == 0)
				throw (new Exception("Cannot convert from diagonal array to Matrix with even row count."));

			var      center_index = center_row / 2;

			var      center_count = array[center_index].Length;

			// The matrix size comes from the centre row's length, and the remaining rows only fill
			// off-diagonal cells.
			var      matrix       = MathNet.Numerics.LinearAlgebra.Double.SparseMatrix.OfDiagonalArray(array[center_index]);

			for(var row = 0; row < center_row; row++)
			{
				if(row == center_index)
					continue;

				var row_count = array[row].Length;
				var offset    = System.Math.Abs(row - center_index);

				// The length check makes every off-diagonal cell written below stay inside the
				// matrix.
				if(center_count - offset != row_count)
					throw (new Exception(string.Format(Catalog.GetString("Column count in row at position {0} ({1}) has to be {2} less than center row at position {3} ({4})."),
					                                    row, row_count, offset, center_index, center_count)));

				if(row < center_index)
					for(var i = 0; i < row_count; i++)
						matrix[i, i + offset] = array[row][i];
				else if(row > center_index)
					for(var i = 0; i < row_count; i++)
						matrix[i + offset, i] = array[row][i];
			}

			return (matrix);
		}

		public static MathNet.Numerics.LinearAlgebra.Double.Vector ConvertFromArraytoVector(Double[] array)
		{
			return (MathNet.Numerics.LinearAlgebra.Double.SparseVector.OfEnumerable(array));
		}

		/// <summary>
		/// Uses the data set's full x range, so the vector length is the total number of points.
		/// </summary>
		public static MathNet.Numerics.LinearAlgebra.Double.Vector DataSetToVector(DataSet data_set)
		{
			return (DataSetToVector(data_set, data_set.XMin(), data_set.XMax()));
		}

		public static MathNet.Numerics.LinearAlgebra.Double.Vector DataSetToVector(DataSet data_set,
		                                                                           Double lower_bound,
		                                                                           Double upper_bound)
		{
			// Only the y values between the inclusive bounds go into the vector, and x is dropped.
			// Its length must match Order before Transform accepts it.
			return (MathNet.Numerics.LinearAlgebra.Double.SparseVector.OfEnumerable(data_set.GetRange(lower_bound, upper_bound).Y));
		}

		public static DataSet VectorToDataSet(MathNet.Numerics.LinearAlgebra.Double.Vector vector,
		                                      IEnumerable<Double>                    x_values)
		{
			return (new DataSet(x_values, vector.AsEnumerable()));
		}

		/// <summary>
		/// MathNet treats x as a row vector here, so element j of the result is B[j] + Σi
		/// x[i]·F[i,j]. With a diagonal F this scales each sample, and off-diagonal entries mix
		/// neighbouring samples.
		/// </summary>
		public MathNet.Numerics.LinearAlgebra.Double.Vector
		Transform(MathNet.Numerics.LinearAlgebra.Double.Vector x)
		{
			if(x.Count != Order)
				throw (new Exception(Catalog.GetString("Input vector does not have the same order as the transformation function.")));

			return ((MathNet.Numerics.LinearAlgebra.Double.Vector)(B + x * F));
		}

		public IEnumerable<Double> Transform(IEnumerable<Double> values)
		{
			return (Transform(MathNet.Numerics.LinearAlgebra.Double.SparseVector.OfEnumerable(values)).AsEnumerable());
		}

		/// <summary>
		/// Falls back to the data set's own min and max x when no wavelength limits are set, so
		/// then the whole data set must have exactly Order points.
		/// </summary>
		public DataSet Transform(DataSet data_set,
		                         Boolean new_instance = true)
		{
			WavelengthLimits limits = null;

			if(HasWavelengthLimits)
				limits = WavelengthLimits;
			else
				limits = new WavelengthLimits(data_set.XMin(), data_set.XMax());

			return (Transform(data_set, limits, new_instance));
		}

		public DataSet Transform(DataSet data_set,
		                         WavelengthLimits limits,
		                         Boolean new_instance = true)
		{
			return (Transform(data_set, limits.Minimum, limits.Maximum, new_instance));
		}

		/// <summary>
		/// The result is always a new DataSet built by VectorToDataSet. The x values are filtered
		/// with the same inclusive bounds used for the y vector, so x and the transformed y line up
		/// one to one.
		/// </summary>
		public DataSet Transform(DataSet data_set,
		                         Double lower_bound,
		                         Double upper_bound,
		                         Boolean new_instance = true)
		{
			var  dataset = new_instance ? new DataSet(data_set) : data_set;
			var  vector  = Transform(DataSetToVector(dataset, lower_bound, upper_bound));

			return (VectorToDataSet(vector, dataset.X.Where(x => x >= lower_bound && x <= upper_bound)));
		}

		/// <summary>
		/// As with the DataSet overload, the fallback range comes from the raw intensity's x span.
		/// </summary>
		public Spectrum Transform(Spectrum spectrum,
		                          Boolean absorbance_transformation,
		                          Boolean new_instance = true)
		{
			WavelengthLimits limits = null;

			if(HasWavelengthLimits)
				limits = WavelengthLimits;
			else
				limits = new WavelengthLimits(spectrum.RawIntensity.XMin(), spectrum.RawIntensity.XMax());

			return (Transform(spectrum, absorbance_transformation, limits, new_instance));
		}

		public Spectrum Transform(Spectrum spectrum,
		                          Boolean absorbance_transformation,
		                          WavelengthLimits limits,
		                          Boolean new_instance = true)
		{
			return (Transform(spectrum, absorbance_transformation, limits.Minimum, limits.Maximum, new_instance));
		}

		/// <summary>
		/// Two modes. The absorbance mode changes intensities so that the spectrum's absorbance
		/// becomes the transformed absorbance. The other mode transforms the raw intensity and the
		/// reference intensity directly. In both modes only the window between the bounds survives.
		/// </summary>
		public Spectrum Transform(Spectrum spectrum,
		                          Boolean absorbance_transformation,
		                          Double lower_bound,
		                          Double upper_bound,
		                          Boolean new_instance = true)
		{
			var transformed_spectrum = new_instance ? spectrum.Clone() : spectrum;

			// This mode needs a clean absorbance. Dark intensity, wavelength corrections or a
			// linear distortion other than factor 1 and offset 0 would also shape the absorbance,
			// so each is rejected.
			if(absorbance_transformation == true)
			{
				if(transformed_spectrum.HasAbsorbance == false)
					throw (new Exception("Cannot transform absorbance without reference spectrum."));

				if(transformed_spectrum.HasDarkIntensity && transformed_spectrum.DarkIntensity.Intensity > Double.Epsilon)
					throw (new Exception("Cannot transform absorbance spectrum with dark intensity greater epsilon."));

				if(transformed_spectrum.HasWavelengthCorrection && transformed_spectrum.WavelengthCorrection.Corrections.Any(x => System.Math.Abs(x) > Double.Epsilon))
					throw (new Exception("Cannot transform absorbance spectrum with wavelength corrections."));

				if(transformed_spectrum.HasLinearDistortion && (System.Math.Abs(transformed_spectrum.LinearDistortion.Factor - 1) > Double.Epsilon || System.Math.Abs(transformed_spectrum.LinearDistortion.Offset) > Double.Epsilon))
					throw (new Exception("Cannot transform absorbance spectrum with linear distortion."));

				// corr_ref is the pointwise ratio of transformed to original absorbance in the
				// window. For example, an absorbance of 0.4 mapped to 0.6 gives 1.5 at that point.
				var corr_ref       = Transform(transformed_spectrum.Absorbance, lower_bound, upper_bound, true) / transformed_spectrum.Absorbance.GetRange(lower_bound, upper_bound);
				// Scaling the logarithm of both sample and reference intensity by the same ratio
				// before raising 10 to the result rebuilds intensities whose absorbance has
				// changed by that ratio.
				var new_intensity  = DataSet.Log(transformed_spectrum.Intensity.GetRange(lower_bound, upper_bound)) * corr_ref;
				var ref_intensity  = DataSet.Log(transformed_spectrum.Reference.Intensity.GetRange(lower_bound, upper_bound)) * corr_ref;

				transformed_spectrum.RawIntensity           = DataSet.Pow(10, new_intensity);
				transformed_spectrum.Reference.RawIntensity = DataSet.Pow(10, ref_intensity);
			}
			else
			{
				// new_instance is false because transformed_spectrum is already the clone or the
				// caller's instance, and the DataSet overload returns a fresh object in any case.
				transformed_spectrum.RawIntensity = Transform(transformed_spectrum.RawIntensity, lower_bound, upper_bound, false);

				if(spectrum.HasReference)
				{
					// The reference is cloned so that a reference object the clone may share with
					// the input spectrum is not trimmed in place. It is cut to the same window
					// before being transformed, so its point count matches Order.
					var sample = transformed_spectrum.Reference.Clone();

					sample.RawIntensity = sample.RawIntensity.GetRange(lower_bound, upper_bound);
					sample.RawIntensity = Transform(sample.RawIntensity, lower_bound, upper_bound, false);

					transformed_spectrum.Reference = sample;
				}
			}

			return (transformed_spectrum);
		}

		/// <summary>
		/// Returns a vector of `order` entries, each equal to `value`. An order of 0 gives an empty
		/// vector.
		/// </summary>
		public
		static MathNet.Numerics.LinearAlgebra.Double.Vector GetVector(Int32  order,
		                                                              Double value)
		{
			return (MathNet.Numerics.LinearAlgebra.Double.SparseVector.OfEnumerable(new Double[order].Select(x => value)));
		}

		public
		static MathNet.Numerics.LinearAlgebra.Double.Matrix GetMatrix(Int32  order,
		                                                              Double diagonal_value)
		{
			// Builds a square matrix with `diagonal_value` on the main diagonal and zero
			// elsewhere.
			return (MathNet.Numerics.LinearAlgebra.Double.SparseMatrix.OfDiagonalVector(GetVector(order, diagonal_value)));
		}

		public
		static MathNet.Numerics.LinearAlgebra.Double.Vector GetNeutralVector(Int32 order)
		{
			return (new MathNet.Numerics.LinearAlgebra.Double.SparseVector(order));
		}

		public
		static MathNet.Numerics.LinearAlgebra.Double.Matrix GetNeutralMatrix(Int32 order)
		{
			// Identity matrix. Together with the zero vector from GetNeutralVector it makes a map
			// that returns its input unchanged.
			return (GetMatrix(order, 1));
		}

		public
		static LinearTransformation GetNeutralLinearTransformation(Int32 order)
		{
			// IsNeutral compares against this zero-offset identity map.
			return (new LinearTransformation(GetNeutralMatrix(order)));
		}

		/// <summary>
		/// Keeps the square block of F and the slice of B covering indices start_index to
		/// start_index + count − 1. The wavelength limits object is passed on as it is, not
		/// narrowed.
		/// </summary>
		public LinearTransformation Trim(Int32 start_index,
		                                 Int32 count)
		{
			return (new LinearTransformation((MathNet.Numerics.LinearAlgebra.Double.Vector)B.SubVector(start_index, count),
			                                 (MathNet.Numerics.LinearAlgebra.Double.Matrix)F.SubMatrix(start_index, count, start_index, count),
			                                 WavelengthLimits));
		}

		public LinearTransformation TrimSides(Int32 left_count,
		                                      Int32 right_count)
		{
			// For example, order 10 with TrimSides(2, 3) calls Trim(2, 5) and keeps indices 2 to
			// 6.
			return (Trim(left_count, Order - left_count - right_count));
		}

		public LinearTransformation TrimSides(Int32 both_count)
		{
			return (TrimSides(both_count, both_count));
		}

		public static Double[,] ReadQuadraticArrayFromCsv(string filename)
		{
			return (ReadQuadraticArrayFromCsv(PlainCSV.Read(filename)));
		}
		/// <summary>
		/// Every row must have as many cells as there are rows. Cells are parsed with the invariant
		/// culture, so a decimal comma fails to parse, and an empty dictionary gives a 0×0 array.
		/// </summary>
		public static Double[,] ReadQuadraticArrayFromCsv(Dictionary<Int32, List<string>> csv_data)
		{
			var data  = csv_data.Values.AsEnumerable();
			var rows  = data.Count();
			var array = new Double[rows, rows];

			var _row  = 0;
			var _col  = 0;

			foreach(var row in data)
			{
				if(rows != row.Count())
					throw (new Exception(Catalog.GetString("The array defined in the CSV file is not quadratic.")));

				_col = 0;

				foreach(var cell in row)
					array[_row, _col++] = double.Parse(cell, System.Globalization.CultureInfo.InvariantCulture);

				_row++;
			}

			return (array);
		}

		public static Double[][] ReadDiagonalArrayFromCsv(string filename)
		{
			return (ReadDiagonalArrayFromCsv(PlainCSV.Read(filename)));
		}

		/// <summary>
		/// No shape check here, because ConvertFromDiagonalArrayToMatrix checks the band layout
		/// when the array is converted.
		/// </summary>
		public static Double[][] ReadDiagonalArrayFromCsv(Dictionary<Int32, List<string>> csv_data)
		{
			var data  = csv_data.Values.AsEnumerable();
			var array = new Double[data.Count()][];

			var _row  = 0;

			foreach(var row in data)
				array[_row++] = row.Select(x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();

			return (array);
		}

		/// <summary>
		/// Rows are stored under keys 1 to N, one row of F per line, written with the invariant
		/// culture.
		/// </summary>
		public static void WriteQuadraticMatrixToCsv(MathNet.Numerics.LinearAlgebra.Double.Matrix matrix, string filename, Boolean append = false)
		{
			if(matrix.RowCount != matrix.ColumnCount)
				throw (new Exception("Matrix is not quadratic."));

			var csv_data = new Dictionary<Int32, List<string>>();

			for(var i = 0; i < matrix.RowCount; i++)
			{
				var row = new List<string>(matrix.Row(i).Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)));

				csv_data.Add(i + 1, row);
			}

			PlainCSV.Write(csv_data, filename, append, false, false);
		}

		/// <summary>
		/// Writes the band in the layout ConvertFromDiagonalArrayToMatrix reads: the main diagonal
		/// in the middle, each upper diagonal pushed to the front and each lower diagonal appended
		/// at the end.
		/// </summary>
		public static void WriteDiagonalMatrixToCsv(MathNet.Numerics.LinearAlgebra.Double.Matrix matrix, string filename, Boolean append = false)
		{
			if(matrix.RowCount != matrix.ColumnCount)
				throw (new Exception("Matrix is not quadratic."));

			var data = new List<IEnumerable<Double>>();

			data.Add(matrix.Diagonal());

			for(var o = 1; o < matrix.ColumnCount; o++)
			{
				var upper_diag = new List<Double>();
				var lower_diag = new List<Double>();

				for(var i = 0; i < matrix.RowCount - o; i++)
				{
					upper_diag.Add(matrix[i,     i + o]);
					lower_diag.Add(matrix[i + o, i]);
				}

				// Writing stops at the first offset where both diagonals are within Double.Epsilon
				// of zero. The upper and lower rows are added in pairs, so the row count stays
				// odd.
				if(!upper_diag.Any(x => System.Math.Abs(x) >= Double.Epsilon))
					if(!lower_diag.Any(x => System.Math.Abs(x) >= Double.Epsilon))
						break;

				data.Insert(0, upper_diag);
				data.Add(lower_diag);
			}

			var csv_data = new Dictionary<Int32, List<string>>();

			for(var l = 0; l < data.Count(); l++)
				csv_data.Add(l, data[l].Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList());

			PlainCSV.Write(csv_data, filename, append, false, false);
		}

		public static double[] ReadArrayFromCsv(string filename)
		{
			return (ReadArrayFromCsv(PlainCSV.Read(filename)));
		}

		/// <summary>
		/// Only a single row is accepted. An empty dictionary makes ElementAt(0) throw.
		/// </summary>
		public static Double[] ReadArrayFromCsv(Dictionary<Int32, List<string>> csv_data)
		{
			var data  = csv_data.Values;

			if(data.Count() > 1)
				throw (new Exception(Catalog.GetString("The array defined in the CSV file may not have more than one row")));

			return (data.ElementAt(0).Select(x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray());
		}

		public static void WriteVectorToCsv(MathNet.Numerics.LinearAlgebra.Double.Vector vector, string filename, Boolean append = false)
		{
			var row      = vector.Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList();
			var csv_data = new Dictionary<Int32, List<string>>() { { 0, row } };

			PlainCSV.Write(csv_data, filename, append, false, false);
		}

		/// <summary>
		/// Picks the layout from the shape. If the row count equals the first row's cell count, the
		/// data is read as a full square matrix; otherwise it is read as a band, e.g. 3 rows whose
		/// first row has 2 cells.
		/// </summary>
		public static LinearTransformation FromCsvFile(Dictionary<Int32, List<string>> csv_data_b_vector, Dictionary<Int32, List<string>> csv_data_f_matrix)
		{
			var diagonal_matrix = csv_data_f_matrix.Count() == csv_data_f_matrix.First().Value.Count();

			return (FromCsvFile(csv_data_b_vector, csv_data_f_matrix, !diagonal_matrix));
		}

		public static LinearTransformation FromCsvFile(string filename_b_vector, string filename_f_matrix)
		{
			// An empty or null B filename leaves B data null, and the overload that receives it
			// then uses a zero offset.
			var csv_data_b_vector = string.IsNullOrEmpty(filename_b_vector) ? null : PlainCSV.Read(filename_b_vector);
			var csv_data_f_matrix = PlainCSV.Read(filename_f_matrix);

			return (FromCsvFile(csv_data_b_vector, csv_data_f_matrix));
		}

		public static LinearTransformation FromCsvFile(string filename_f_matrix)
		{
			return (FromCsvFile((string)null, filename_f_matrix));
		}

		public static LinearTransformation FromCsvFile(Dictionary<Int32, List<string>> csv_data_b_vector, Dictionary<Int32, List<string>> csv_data_f_matrix, Boolean diagonal_matrix)
		{
			MathNet.Numerics.LinearAlgebra.Double.Matrix matrix = null;

			if(diagonal_matrix)
			{
				var f_matrix = ReadDiagonalArrayFromCsv(csv_data_f_matrix);
				matrix = ConvertFromDiagonalArrayToMatrix(f_matrix);
			}
			else
			{
				var f_matrix = ReadQuadraticArrayFromCsv(csv_data_f_matrix);
				matrix = ConvertFromArrayToMatrix(f_matrix);
			}

			MathNet.Numerics.LinearAlgebra.Double.Vector b_vector = null;

			// Without usable B data the offset is a zero vector sized to the matrix. Given B data
			// must match F's order, or the constructor throws.
			if(csv_data_b_vector != null && csv_data_b_vector.Count > 0)
			{
				var array = ReadArrayFromCsv(csv_data_b_vector);
				b_vector  = ConvertFromArraytoVector(array);
			}
			else
				b_vector = new MathNet.Numerics.LinearAlgebra.Double.SparseVector(matrix.ColumnCount);

			// Maps read from CSV never carry wavelength limits.
			return (new LinearTransformation(b_vector, matrix));
		}

		public static LinearTransformation FromCsvFile(string filename_b_vector, string filename_f_matrix, Boolean diagonal_matrix)
		{
			var csv_data_b_vector = string.IsNullOrEmpty(filename_b_vector) ? null : PlainCSV.Read(filename_b_vector);
			var csv_data_f_matrix = PlainCSV.Read(filename_f_matrix);

			return (FromCsvFile(csv_data_b_vector, csv_data_f_matrix, diagonal_matrix));
		}

		public static LinearTransformation FromCsvFile(string filename_f_matrix, Boolean diagonal_matrix)
		{
			return (FromCsvFile((string)null, filename_f_matrix, diagonal_matrix));
		}

		/// <summary>
		/// B is written only when a filename is given. The matrix defaults to the banded layout.
		/// </summary>
		public static void ToCsvFile(LinearTransformation linear_transformation, string filename_b_vector, string filename_f_matrix, Boolean diagonal_matrix = true)
		{
			if(string.IsNullOrEmpty(filename_b_vector) == false)
				WriteVectorToCsv(linear_transformation.B, filename_b_vector);

			if(diagonal_matrix)
				WriteDiagonalMatrixToCsv(linear_transformation.F, filename_f_matrix);
			else
				WriteQuadraticMatrixToCsv(linear_transformation.F, filename_f_matrix);
		}

		public static void ToCsvFile(LinearTransformation linear_transformation, string filename_f_matrix, Boolean diagonal_matrix)
		{
			ToCsvFile(linear_transformation, (string)null, filename_f_matrix, diagonal_matrix);
		}

		public void ToCsvFile(string filename_b_vector, string filename_f_matrix, Boolean diagoinal_matrix = true)
		{
			ToCsvFile(this, filename_b_vector, filename_f_matrix, diagoinal_matrix);
		}

		public void ToCsvFile(string filename_f_matrix, Boolean diagonal_matrix = true)
		{
			ToCsvFile(this, (string)null, filename_f_matrix, diagonal_matrix);
		}

		/// <summary>
		/// Two maps are equal when they have the same order and every element of B and F differs by
		/// less than Double.Epsilon. Wavelength limits are not compared.
		/// </summary>
		public override Boolean Equals(Object obj)
		{
			if((obj is LinearTransformation) == false)
				return (false);

			var transform = ((LinearTransformation)obj);

			if(Order != transform.Order)
				return (false);

			if((B - transform.B).ForAll(x => System.Math.Abs(x) < Double.Epsilon) == false)
				return (false);

			if((F - transform.F).ForAll(x => System.Math.Abs(x) < Double.Epsilon) == false)
				return (false);

			return (true);
		}

		public override int GetHashCode()
		{
			return (base.GetHashCode());
		}

		/// <summary>
		/// B and F are cloned, so the copy's matrices are independent of the original's, while the
		/// WavelengthLimits reference is shared.
		/// </summary>
		public Object Clone()
		{
			return (new LinearTransformation(B.Clone() as MathNet.Numerics.LinearAlgebra.Double.Vector,
			                                 F.Clone() as MathNet.Numerics.LinearAlgebra.Double.Matrix,
			                                 WavelengthLimits));
		}

		public LinearTransformation CreateCopy()
		{
			return ((LinearTransformation)Clone());
		}

		/// <summary>
		/// Both Spectrum operators use the absorbance mode on a clone, so the spectrum must carry
		/// an absorbance. The operand order does not change the result.
		/// </summary>
		public static Spectrum operator*(Spectrum spectrum, LinearTransformation linear_transformation)
		{
			return (linear_transformation.Transform(spectrum, true, true));
		}

		public static Spectrum operator*(LinearTransformation linear_transformation, Spectrum spectrum)
		{
			return (linear_transformation.Transform(spectrum, true, true));
		}

		/// <summary>
		/// Uses the limits from the map or the data set's full x range, and returns a new DataSet.
		/// </summary>
		public static DataSet operator*(DataSet dataset, LinearTransformation linear_transformation)
		{
			return (linear_transformation.Transform(dataset, true));
		}

		public static DataSet operator*(LinearTransformation linear_transformation, DataSet dataset)
		{
			return (linear_transformation.Transform(dataset, true));
		}

		/// <summary>
		/// Operand order does not matter here: both orders compute B + vector·F.
		/// </summary>
		public static MathNet.Numerics.LinearAlgebra.Double.Vector operator*(MathNet.Numerics.LinearAlgebra.Double.Vector vector, LinearTransformation linear_transformation)
		{
			return (linear_transformation.Transform(vector));
		}

		public static MathNet.Numerics.LinearAlgebra.Double.Vector operator*(LinearTransformation linear_transformation, MathNet.Numerics.LinearAlgebra.Double.Vector vector)
		{
			return (linear_transformation.Transform(vector));
		}

		public static IEnumerable<Double> operator*(LinearTransformation linear_transformation, IEnumerable<Double> values)
		{
			return (linear_transformation.Transform(values));
		}

		public static IEnumerable<Double> operator*(IEnumerable<Double> values, LinearTransformation linear_transformation)
		{
			return (linear_transformation.Transform(values));
		}
	}
}
