namespace Obrinex.AnalysisModule.NeighborResults
{
	using System;
	using System.Runtime.Serialization;

	/// <summary>
	/// Represents a neutral or negative value of a given risk.
	/// </summary>
	[System.Serializable]
	[DataContract]
	public class NeighborClassifierResultUnit
	{
		/// <summary>
		/// Gets or sets the unique id. This is the PrimaryDefaultName without whitespace and camel case.
		/// </summary>
		[DataMember(Order = 1)]
		public string Id { get; set; } = string.Empty;

		/// <summary>
		/// Gets or sets the name shown in the results.
		/// </summary>
		[DataMember(Order = 2)]
		public string Name { get; set; } = string.Empty;

		/// <summary>
		/// Gets or sets the classification name shown in the results.
		/// </summary>
		[DataMember(Order = 5)]
		public string ClassificationName { get; set; } = string.Empty;

		#region Comparable

		/// <summary>
		/// Gets the hashcode of the class name.
		/// </summary>
		/// <returns>The hashcode.</returns>
		public override int GetHashCode()
		{
			// Equality and the hash code use Name only. A HashSet therefore keeps one unit per
			// Name, and Id, Probability and the other values play no part. Name must not be null.
			// It must also not change while the unit sits in a hash set, or lookups miss it.
			return Name.GetHashCode();
		}

		/// <summary>
		/// Checks if the class name identifies a similar item.
		/// </summary>
		/// <param name="obj">The object to be compared.</param>
		/// <returns>True if the compared object bears the same class name.</returns>
		public override bool Equals(object obj)
		{
			// ReSharper disable once PossibleNullReferenceException
			// ReSharper disable once SuspiciousTypeConversion.Global
			return Name == (obj as NeighborClassifierResultUnit).Name;
		}

		#endregion

		/// <summary>
		/// The probability of the classification result.
		/// </summary>
		[DataMember(Order = 3)]
		public double Probability { get; set; }

		/// <summary>
		/// The result type (neutral or negative).
		/// </summary>
		/// <seealso cref="NeighborClassifierResultType"/>
		[DataMember(Order = 4)]
		public NeighborClassifierResultType ResultType { get; set; }

		/// <summary>
		/// The classification threshold which is used to decide whether a spectrum
		/// is classified as member of the corresponding classification or not.
		/// </summary>
		[DataMember(Order = 6)]
		public double Threshold { get; set; }
	}
}
