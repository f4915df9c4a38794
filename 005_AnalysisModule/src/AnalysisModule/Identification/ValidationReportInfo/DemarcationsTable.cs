namespace Obrinex.AnalysisModule.Identification.ValidationReportInfo
{
	using System.Collections.Generic;
	using System.Runtime.Serialization;

	/// <summary>
	/// Report information for a specific classification.
	/// In this table you will find all model classes used to demarcate a classification (e.g. Cannabis).
	/// </summary>
	[System.Serializable]
	[DataContract]
	public class DemarcationsTable
	{
		/// <summary>
		/// Gets or sets the demarcation entries. This table maps the model class it's used file name to its corresponding name.
		/// </summary>
		/// <value>The entries.</value>
		[DataMember(Order = 1)]
		public Dictionary<string, string> Entries { get; private set; } = new Dictionary<string, string>();
	}
}
