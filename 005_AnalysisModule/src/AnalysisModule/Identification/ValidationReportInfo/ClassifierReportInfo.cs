namespace Obrinex.AnalysisModule.Identification.ValidationReportInfo
{
	using Common.IO;

	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Runtime.Serialization;

	/// <summary>
	/// Holds the validation report information/tables for a classifier model class (e.g. Cannabis 100-300).
	/// </summary>
	/// <remarks>
	/// A classifier may hold one or more <see cref="ClassificationReportInfo"/>'s, which holds the report
	/// information for a specific classification (e.g. Cannabis) in more detail.
	/// </remarks>
	[System.Serializable]
	[DataContract]
	public class ClassifierReportInfo
	{
		#region Serialization

		/// <summary>
		/// The file extension for classifier report info files.
		/// </summary>
		public const string FILE_EXTENSION = "cri";

		/// <summary>
		/// Writes to a specific file.
		/// </summary>
		/// <param name="classifier_report_info">The <see cref="ClassifierReportInfo"/>
		/// to be written (serialized) to the corresponding file.</param>
		/// <param name="file_path">The file (including directory path) to be used to serialize the classifier report info.</param>
		public static void Write(ClassifierReportInfo classifier_report_info, string file_path)
		{
			DataSerializer.Write(classifier_report_info, file_path);
		}

		/// <summary>
		/// Reads from a specific file.
		/// </summary>
		/// <param name="file_path">The file to be read (including directory path).</param>
		public static ClassifierReportInfo Read(string file_path)
		{
			return DataSerializer.Read<ClassifierReportInfo>(file_path);
		}

		/// <summary>
		/// Reads from a stream.
		/// </summary>
		/// <param name="stream">The stream to be read.</param>
		public static ClassifierReportInfo Read(Stream stream)
		{
			return DataSerializer.Read<ClassifierReportInfo>(stream);
		}
		#endregion Serialization

		#region ValidationReportInfo checks

		/// <summary>
		/// The exceptions collected by the check methods
		/// </summary>
		[IgnoreDataMember] public List<string> Criticals { get; private set; } = new List<string>();

		/// <summary>
		/// Checks the correctness of this instance.
		/// </summary>
		/// <returns>A value indicating if all checks were successful.</returns>
		public bool Check()
		{
			// Every classification is checked, even after one fails, so Criticals collects every
			// problem. An empty dictionary passes.
			var result = true;
			foreach (var classification in Classifications.Values)
			{
				if (!CheckValidationEntries(classification))
				{
					result = false;
				}
			}

			return result;
		}

		/// <summary>
		/// Checks same specific entry the the classifications validation report info table.
		/// </summary>
		/// <param name="classification">The classification.</param>
		/// <returns>A value indicating if all checks were successful.</returns>
		private bool CheckValidationEntries(ClassificationReportInfo classification)
		{
			var result = true;

			var table = classification.ValidationsTable;

			// Every value of ValidationTypes is checked. A new enum value therefore makes Check
			// fail unless each table holds a number for it.
			foreach (ValidationTypes type in Enum.GetValues(typeof(ValidationTypes)))
			{
				// Each count is checked in its own try, so one bad entry does not hide the others.
				// Any exception from the lookup or from int.Parse (null, not a number, or outside
				// the int range) is reported as not a number.
				try
				{
					// ReSharper disable once UnusedVariable
					var _ = int.Parse(table.TruePositive[type]);
				}
				catch (Exception)
				{
					var message = string.Format(Unix.Catalog.GetString("Classification {0} (Id = {1} -> ValidationTable -> Validationtype {2} -> TruePositive is not a number"), classification.ClassificationName, classification.ClassificationId, type);
					// Nothing here clears Criticals, so running Check again appends the same
					// messages again.
					this.Criticals.Add(message);
					result = false;
				}

				try
				{
					// ReSharper disable once UnusedVariable
					var _ = int.Parse(table.TrueNegative[type]);
				}
				catch (Exception)
				{
					var message = string.Format(Unix.Catalog.GetString("Classification {0} (Id = {1} -> ValidationTable -> Validationtype {2} -> TrueNegative is not a number"), classification.ClassificationName, classification.ClassificationId, type);
					this.Criticals.Add(message);
					result = false;
				}

				try
				{
					// ReSharper disable once UnusedVariable
					var _ = int.Parse(table.FalsePositive[type]);
				}
				catch (Exception)
				{
					var message = string.Format(Unix.Catalog.GetString("Classification {0} (Id = {1} -> ValidationTable -> Validationtype {2} -> FalsePositive is not a number"), classification.ClassificationName, classification.ClassificationId, type);
					this.Criticals.Add(message);
					result = false;
				}

				try
				{
					// ReSharper disable once UnusedVariable
					var _ = int.Parse(table.FalseNegative[type]);
				}
				catch (Exception)
				{
					var message = string.Format(Unix.Catalog.GetString("Classification {0} (Id = {1} -> ValidationTable -> Validationtype {2} -> FalseNegative is not a number"), classification.ClassificationName, classification.ClassificationId, type);
					this.Criticals.Add(message);
					result = false;
				}
			}

			return result;
		}

		#endregion ValidationReportInfo checks

		/// <summary>
		/// Gets or sets the name of the classifier (default language).
		/// </summary>
		/// <value>The name of the classifier.</value>
		[DataMember]
		public string ClassifierName { get; set; } = string.Empty;

		/// <summary>
		/// Gets or sets the classifier unique id.
		/// </summary>
		/// <value>The classifier id.</value>
		[DataMember]
		public string ClassifierId { get; set; } = string.Empty;

		/// <summary>
		/// Gets or sets the reference guid. This guid will be created whehever the classifier will be trained.
		/// So it is simple to check if a table has changed. This is only a very very simple safety precation.
		/// </summary>
		/// <value>The guid.</value>
		[DataMember]
		public Guid Guid { get; set; } = Guid.Empty;

		/// <summary>
		/// Gets or sets the report information/tables for a specific classification (e.g. Cannabis).
		/// </summary>
		/// <value>The classifications.</value>
		[DataMember]
		public Dictionary<string, ClassificationReportInfo> Classifications { get; private set; } = new Dictionary<string, ClassificationReportInfo>();
	}
}
