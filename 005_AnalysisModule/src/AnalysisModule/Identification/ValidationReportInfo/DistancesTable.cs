namespace Obrinex.AnalysisModule.Identification.ValidationReportInfo
{
	using System.Collections.Generic;
	using System.Runtime.Serialization;

	/// <summary>
	/// Report information for a specific classification.
	/// In this table you will find the 20 nearest neighbors models used to demarcate a classification (e.g. Cannabis).
	/// </summary>
	[System.Serializable]
	[DataContract]
	public class DistancesTable
	{
		/// <summary>
		/// This is the specific (distances) entry class.
		/// </summary>
		[System.Serializable]
		[DataContract]
		public class DistanceEntry
		{
			/// <summary>
			/// Gets or sets the primary model (name).
			/// </summary>
			[DataMember(Order = 1)]
			public string MainModel { get; set; } = string.Empty;

			/// <summary>
			/// Gets or sets the secondary model (name).
			/// </summary>
			[DataMember(Order = 2)]
			public string SecondModel { get; set; } = string.Empty;
		}

		/// <summary>
		/// Gets or sets the distances entry table.
		/// </summary>
		/// <value>The distances.</value>
		[DataMember(Order = 1)]
		public Dictionary<string, DistanceEntry> Distances { get; private set; } = new Dictionary<string, DistanceEntry>();
	}
}
