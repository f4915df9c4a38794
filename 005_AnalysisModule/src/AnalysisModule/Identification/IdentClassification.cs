namespace Obrinex.AnalysisModule.Identification
{
	using Obrinex.AnalysisModule.Identification.ValidationReportInfo;

	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.Serialization;

	/// <summary>
	/// Identification (classification) record data and methods used on the file system (serialization, etc.).
	/// </summary>
	[System.Serializable]
	[DataContract]
	public class IdentClassification
	{
		/// <summary>
		/// Gets or sets the identification ID.
		/// </summary>
		/// <value>The identification id.</value>
		[DataMember(Order = 1)]
		public string Id { get; set; }

		/// <summary>
		/// Gets or sets the name of the classification (defalt language name).
		/// </summary>
		/// <value>The name.</value>
		[DataMember(Order = 2)]
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets the type of the classification.
		/// </summary>
		/// <value>The type of the classification.</value>
		[DataMember(Order = 3)]
		public ClassificationType ClassificationType { get; set; }

		/// <summary>
		/// Gets or sets the report info for this subclassification.
		/// </summary>
		/// <value>The report info.</value>
		[DataMember(Order = 4)]
		public ClassificationReportInfo ReportInfo { get; set; }

		/// <summary>
		/// Gets or sets a list of allowed substances.
		/// </summary>
		/// <value>The substances.</value>
		[DataMember(Order = 5)]
		public List<IdentSubstance> Substances { get; set; } = new List<IdentSubstance>();

		/// <summary>
		/// Clones all substances and creates a new IdentClassification class.
		/// </summary>
		/// <returns>A cloned IdentClassification class.</returns>
		public IdentClassification Clone()
		{
			// Substances are cloned one by one, but the clone and the original share the same
			// ReportInfo instance.
			return new IdentClassification
			{
				Id = Id,
				Name = Name,
				ClassificationType = ClassificationType,
				Substances = Substances.Select(s => s.Clone()).ToList(),
				ReportInfo = ReportInfo,
			};
		}

		/// <summary>
		/// Gets the substance names, but only from the model classes that are visible.
		/// </summary>
		/// <value>The substance names.</value>
		public Dictionary<string, string> GetSubstanceNames(IdentSubstance exclude_substance = null)
		{
			// Keys are PrimaryDefaultName. The first visible substance with a given name wins, and
			// later duplicates are dropped without notice.
			var results = new Dictionary<string, string>();
			foreach (var subst in Substances)
			{
				// Invisible substances are never returned, even when they are not the excluded
				// one.
				if (subst.IsVisible)
				{
					// The exclusion compares Id, not the reference, so a cloned substance also
					// excludes its original.
					if ((exclude_substance == null || exclude_substance.Id != subst.Id) && !results.ContainsKey(subst.PrimaryDefaultName))
					{
						results.Add(subst.PrimaryDefaultName, subst.PrimaryLatinName);
					}
				}
			}
			return results;
		}

		/// <summary>
		/// Gets a value indicating whether this instance class is user defined.
		/// </summary>
		/// <value><c>true</c> if this instance is user defined; otherwise, <c>false</c>.</value>
		public bool IsUserDefined => ClassificationType == ClassificationType.UserDefined;

		/// <summary>
		/// Return true if the classification can be identified by Obrinex system.
		/// </summary>
		public bool IsNirMeasurable => ClassificationType != ClassificationType.UserDefined
									   && ClassificationType != ClassificationType.NotMeasurable;
	}
}
