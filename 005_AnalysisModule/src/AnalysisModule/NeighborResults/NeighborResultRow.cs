namespace Obrinex.AnalysisModule.NeighborResults
{
	using Obrinex.Unix;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.Serialization;
	using System.Text;

	/// <summary>
	/// Represents a result row.
	/// </summary>
	[System.Serializable]
	[DataContract]
	public class NeighborResultRow
	{
		/// <summary>
		/// Gets or sets the single results.
		/// </summary>
		[DataMember(Order = 1)]
		public HashSet<NeighborClassifierResultUnit> SingleResults { get; set; } = new HashSet<NeighborClassifierResultUnit>();

		/// <summary>
		/// Gets a single result by its name.
		/// </summary>
		/// <param name="name">The name of the single result.</param>
		/// <returns>The result unit.</returns>
		public NeighborClassifierResultUnit GetSingleResult(string name)
		{
			// Single throws InvalidOperationException when no unit has the name, or when more than
			// one does. The match is exact and case-sensitive.
			return SingleResults
				.Where(s => s.Name == name)
				.Single();
		}

		/// <summary>
		/// Gets or sets the weighted score for this result.
		/// </summary>
		[DataMember(Order = 2)]
		public double Rating { get; set; }

		/// <summary>
		/// Gets or sets the result id.
		/// </summary>
		[DataMember(Order = 3)]
		public string ResponseId { get; set; } = string.Empty;

		/// <summary>
		/// Gets or sets the name of the in-model casssified substance.
		/// </summary>
		[DataMember(Order = 4)]
		public string IMClassificationName { get; set; } = string.Empty;

		/// <summary>
		/// Gets the evaluation name of the in-model casssified substance.
		/// </summary>
		public string EvaluationIMClassificationName
		{
			get
			{
				// The "NOID" marker is shown as the localized rejection-area label. Any other name
				// is returned unchanged.
				if (IMClassificationName == "NOID")
				{
					return Catalog.GetString("Rejection area");
				}

				return IMClassificationName;
			}
		}
	}
}
