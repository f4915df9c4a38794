namespace Obrinex.AnalysisModule.NeighborResults
{
	using Obrinex.Unix;

	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.Serialization;

	/// <summary>
	/// Represents a neighbor classifier result.
	/// </summary>
	/// <remarks>
	/// A neighbor classifier result contains a collection of result rows.
	/// Each result row will contain a collection of neutral or negative values, showing
	/// the result along to the given risk values.
	/// In general, the total number of columns will contain the total number of given risk values.
	/// </remarks>
	[System.Serializable]
	[DataContract]
	public class NeighborClassifierResult
	{
		//////////////////////////////////////////////////////////////////////////////////////////

		#region Constructors

		//////////////////////////////////////////////////////////////////////////////////////////

		/// <summary>
		/// Standard constructor.
		/// </summary>
		public NeighborClassifierResult()
		{
		}

		#endregion

		//////////////////////////////////////////////////////////////////////////////////////////

		#region Public Properties

		//////////////////////////////////////////////////////////////////////////////////////////

		/// <summary>
		/// Checks if the first row is a positive identified one.
		/// </summary>
		/// <returns>True if the first row is positive identfied material.</returns>
		/// <remarks>
		/// Rows with a third value and of all fields are negative are treated as unknwon or negative as well.
		/// </remarks>
		public bool IsFirstRowPositiveIdentified
		{
			get
			{
				// A neutral value outweighs everything else. Without one, the row counts as
				// positive as soon as any value is not negative. A row with no single results
				// counts as negative, because All is true on an empty set.
				if (HasFirstRowNeutralValues)
				{
					return false;
				}

				return !IsFirstRowNegative;
			}
		}

		/// <summary>
		/// Checks if the the first row has neutral values.
		/// </summary>
		/// <remarks>Rows with neutral values are treats as unknown.</remarks>
		public bool HasFirstRowNeutralValues
		{
			get
			{
				// First() throws when no row has been added, so check Count before using these
				// properties.
				return ResultRows
					.First()
					.SingleResults
					.Any(s => s.ResultType == NeighborClassifierResultType.Neutral);
			}
		}

		/// <summary>
		/// Checks if the first row is negative identified.
		/// </summary>
		/// <remarks>Negative identified results are all fields with negative values.</remarks>
		public bool IsFirstRowNegative
		{
			get
			{
				return ResultRows
					.First()
					.SingleResults
					.All(s => s.ResultType == NeighborClassifierResultType.Negative);
			}
		}

		#endregion

		//////////////////////////////////////////////////////////////////////////////////////////

		#region Private Properties

		//////////////////////////////////////////////////////////////////////////////////////////

		/// <summary>
		/// Gets or sets the result rows.
		/// </summary>
		[DataMember(Order = 1)]
		private List<NeighborResultRow> ResultRows { get; set; } = new List<NeighborResultRow>();

		/// <summary>
		/// Gets or sets the total number of columns.
		/// </summary>
		[DataMember(Order = 2)]
		private int Columns { get; set; }

		#endregion

		//////////////////////////////////////////////////////////////////////////////////////////

		#region Public Methods

		//////////////////////////////////////////////////////////////////////////////////////////

		/// <summary>
		/// Adds a result to the list of results.
		/// </summary>
		/// <param name="result_row">The result row.</param>
		public void AddResult(NeighborResultRow result_row)
		{
			// Both checks run before the row is stored, so a rejected row leaves the result
			// unchanged. Order matters here, because both checks rely on Count still excluding the
			// new row.
			CheckColumns(result_row);
			CheckDataConsistence(result_row);

			result_row.SingleResults = result_row
				.SingleResults
				.OrderBy(s => s.Name)
				.ToHashSet();

			ResultRows.Add(result_row);
		}

		#endregion

		//////////////////////////////////////////////////////////////////////////////////////////

		#region Private Methods

		//////////////////////////////////////////////////////////////////////////////////////////

		/// <summary>
		/// Checks if the total number of columns is consistent.
		/// </summary>
		private void CheckColumns(NeighborResultRow result_row)
		{
			// Count is zero only for the first row, which sets Columns instead of being checked
			// against it.
			if (Count != 0)
			{
				int columns = result_row
					.SingleResults
					.Count;

				if (Columns != columns)
				{
					throw new System.Exception(Catalog.GetString("Number of columns is not consistent."));
				}
			}
			else
			{
				// The first row fixes the column count for every later row. A first row with no
				// results means only empty rows are accepted afterwards.
				Columns = result_row.SingleResults.Count;
			}
		}

		/// <summary>
		/// Checks if the data is consistent.
		/// </summary>
		/// <remarks>
		/// Data contains a collection of risk values (single result), which is shown in each row.
		/// This risk values should be the same for each result row. Consequently, names, which are
		/// used to identify a risk value, should be identical for each entry.
		/// </remarks>
		private void CheckDataConsistence(NeighborResultRow result_row)
		{
			if (Count == 0)
			{
				return;
			}

			// Rows are compared only against the first row. Every name in the new row must appear
			// there. For example, with a first row {A, B}, a new row {A, C} is rejected and the
			// message names C.
			var exemplary_row = ResultRows.First().SingleResults;

			foreach (var single_unit in result_row.SingleResults)
			{
				if (!exemplary_row.Any(s => s.Name == single_unit.Name))
				{
					throw new System.Exception(
						string.Format(Catalog.GetString(
							"Data are not consistent. Name {0} is not known in the preview rows."),
							single_unit.Name));
				}
			}
		}
		#endregion

		//////////////////////////////////////////////////////////////////////////////////////////

		#region Public Indexer

		//////////////////////////////////////////////////////////////////////////////////////////

		/// <summary>
		/// Gets a result row.
		/// </summary>
		/// <param name="index">The index of the row.</param>
		/// <returns>The result row.</returns>
		public NeighborResultRow this[int index] => ResultRows[index];

		#endregion

		//////////////////////////////////////////////////////////////////////////////////////////

		#region Public Properties

		//////////////////////////////////////////////////////////////////////////////////////////

		/// <summary>
		/// Gets the total number of rows stored by the result.
		/// </summary>
		public int Count => ResultRows.Count;

		#endregion

		//////////////////////////////////////////////////////////////////////////////////////////
	}
}
