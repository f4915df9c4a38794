// ReSharper disable CommentTypo
namespace Obrinex.AnalysisModule.Identification.ValidationReportInfo
{
	using System.Collections.Generic;
	using System.Runtime.Serialization;

	/// <summary>
	/// Report information for a specific classification.
	/// In this table you will find all substances used to demarcate/validate a classification (e.g. Cannabis).
	/// </summary>
	// ReSharper restore CommentTypo
	[System.Serializable]
	[DataContract]
	public class UsedBatchesTable
	{
		/// <summary>
		/// This is a table of the substances used to create a classification (e.g. Cannabis) and the sample count for this substance.
		/// substance_name => sample_count.
		/// </summary>
		[DataMember(Order = 1)]
		public Dictionary<string, ValidationTypeStringEntries> Substances = new Dictionary<string, ValidationTypeStringEntries>();
	}
}
