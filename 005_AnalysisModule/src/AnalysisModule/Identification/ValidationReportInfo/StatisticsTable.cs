namespace Obrinex.AnalysisModule.Identification.ValidationReportInfo
{
	using System.Runtime.Serialization;

	/// <summary>
	/// Report information for a specific classification.
	/// In this table you will find the statistic calculated from the validation data (e.g. Cannabis).
	/// </summary>
	[System.Serializable]
	[DataContract]
	public class StatisticsTable
	{
		/// <summary>
		/// Gets the specificity values.
		/// </summary>
		/// <value>The specifities.</value>
		[DataMember(Order = 1, Name = "Specifities")] // Sorry, due ciompatibility reasons...
		public ValidationTypeStringEntries Specificities { get; private set; } = new ValidationTypeStringEntries(true);

		/// <summary>
		/// Gets the detection rate.
		/// </summary>
		/// <value>The detection rate.</value>
		[DataMember(Order = 2)]
		public ValidationTypeStringEntries DetectionRates { get; private set; } = new ValidationTypeStringEntries(true);
	}
}
