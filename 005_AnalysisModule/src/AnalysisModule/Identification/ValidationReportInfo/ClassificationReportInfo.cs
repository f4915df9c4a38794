namespace Obrinex.AnalysisModule.Identification.ValidationReportInfo
{
	using System.Runtime.Serialization;

	/// <summary>
	/// Holds the validation report information/tables for a specific classification (e.g. Cannabis).
	/// </summary>
	[System.Serializable]
	[DataContract]
	public class ClassificationReportInfo
	{
		/// <summary>
		/// Gets or sets the classification unique id.
		/// </summary>
		[DataMember(Order = 1)]
		public string ClassificationId { get; set; } = string.Empty;

		/// <summary>
		/// Gets or sets the classification name.
		/// </summary>
		[DataMember(Order = 2)]
		public string ClassificationName { get; set; } = string.Empty;

		/// <summary>
		/// Gets or sets the used batches table.
		/// </summary>
		[DataMember(Order = 3)]
		public UsedBatchesTable UsedBatchesTable { get; private set; } = new UsedBatchesTable();

		/// <summary>
		/// Gets or sets the demarcations table.
		/// </summary>
		[DataMember(Order = 4)]
		public DemarcationsTable DemarcationsTable { get; private set; } = new DemarcationsTable();

		/// <summary>
		/// Gets or sets the validations table.
		/// </summary>
		[DataMember(Order = 5)]
		public ValidationsTable ValidationsTable { get; private set; } = new ValidationsTable();

		/// <summary>
		/// Gets or sets the statistics table.
		/// </summary>
		[DataMember(Order = 6)]
		public StatisticsTable StatisticsTable { get; private set; } = new StatisticsTable();

		/// <summary>
		/// Gets or sets the distances table.
		/// </summary>
		[DataMember(Order = 7)]
		public DistancesTable DistancesTable { get; private set; } = new DistancesTable();
	}
}
