namespace Obrinex.AnalysisModule.Identification
{
	using Obrinex.Unix;

	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.Serialization;

	/// <summary>
	/// Classify substance.
	/// </summary>
	[System.Serializable]
	[DataContract]
	public class IdentSubstance : IComparable<IdentSubstance>, IIdentSubstance
	{
		/// <summary>
		/// The fuzzy score threshhold used by high and low fuzzy items.
		/// </summary>
		// Not 0.75, because low fuzzy substances would only contains shifted tokens.
		// (We want some typed errors too)
		// Not 0.5, because low fuzzy substances would contains too much results.
		// (To avoid too many results)
		public const double FUZZY_SCORE_THRESHOLD = 0.71;

		/// <summary>
		/// The text shown for a value that is not available.
		/// </summary>
		public static readonly string NOT_AVAILABLE = Catalog.GetString("n/a");

		/// <summary>
		/// A trivial implementation of a Sorting method for use with sorting lists of simple objects
		/// </summary>
		/// <param name="other">Object to compare with.</param>
		/// <returns>The compare result.</returns>
		public int CompareTo(IdentSubstance other)
		{
			// A null other sorts before this instance. string.Compare orders a null
			// PrimaryDefaultName before any non-null name, so sorting never throws on missing
			// names.
			if (other == null)
			{
				return 1;
			}

			return string.Compare(PrimaryDefaultName, other.PrimaryDefaultName, StringComparison.InvariantCulture);
		}

		#region Primary Identifiers

		/// <summary>
		/// Gets or sets the unique id. This is the PrimaryDefaultName without whitespace and camel case.
		/// </summary>
		[DataMember(Order = 1)]
		public string Id { get; set; }

		/// <summary>
		/// Gets or sets the name of the primary default (UI language).
		/// </summary>
		/// <value>The name of the primary default.</value>
		[DataMember(Order = 2)]
		public string PrimaryDefaultName { get; set; }

		/// <summary>
		/// Gets or sets the other default names (secondary UI language), optional.
		/// </summary>
		/// <value>The other default names.</value>
		[DataMember(Order = 4)]
		public List<string> OtherDefaultNames { get; set; } = new List<string>();

		/// <summary>
		/// Gets or sets the primary name of the latin.
		/// </summary>
		/// <value>The name of the primary latin.</value>
		[DataMember(Order = 3)]
		public string PrimaryLatinName { get; set; }

		/// <summary>
		/// Gets or sets the other latin names, optional.
		/// </summary>
		/// <value>The other latin names.</value>
		[DataMember(Order = 5)]
		public List<string> OtherLatinNames { get; set; } = new List<string>();

		/// <summary>
		/// Gets the all substance names.
		/// </summary>
		/// <value>All substance names.</value>
		public HashSet<string> AllSubstanceNames
		{
			get
			{
				// The set drops duplicate spellings. PrimaryDefaultName is added even when null,
				// since a HashSet accepts one null entry.
				HashSet<string> res = new HashSet<string>();

				res.Add(PrimaryDefaultName);

				foreach (string other in OtherDefaultNames)
				{
					res.Add(other);
				}
				// Other Latin names are included only when a primary Latin name exists. Without
				// one they are left out, even if the list is filled.
				if (!string.IsNullOrEmpty(PrimaryLatinName))
				{
					res.Add(PrimaryLatinName);
					foreach (string other in OtherLatinNames)
					{
						res.Add(other);
					}
				}

				return res;
			}
		}

		/// <summary>
		/// Gets the list of synonyms and exclude given names.
		/// </summary>
		/// <param name="without_names">Names to exclude from result (optional).</param>
		/// <returns>A list of strings.</returns>
		public HashSet<string> GetSynonyms(HashSet<string> without_names)
		{
			// A null exclusion set means nothing is excluded. Exclusion is by exact,
			// case-sensitive string match.
			if (without_names == null)
			{
				without_names = new HashSet<string>();
			}

			return AllSubstanceNames.Where(n => !without_names.Contains(n)).ToHashSet();
		}

		#endregion Primary Identifiers

		#region Spectral Values

		/// <summary>
		/// Gets or sets the list of spectral values that represents the specific absorption spectrum of this substance.
		/// </summary>
		/// <value>The spec.</value>
		[DataMember(Order = 6)]
		public List<IdentSample> Samples { get; set; } = new List<IdentSample>();

		#endregion Spectral Values

		#region Other Properties

		/// <summary>
		/// Gets or sets the additional substance info. E.g notes.
		/// </summary>
		/// <value>The additional substance info.</value>
		[DataMember(Order = 7)]
		public string AdditionalSubstanceInfo { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this substance can inserted manually.
		/// </summary>
		/// <value><c>true</c> if this substance can insert; otherwise, <c>false</c>.</value>
		[DataMember(Order = 8)]
		public bool CanInsert { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this instance is visible.
		/// </summary>
		/// <value><c>true</c> if this instance is visible; otherwise, <c>false</c>.</value>
		[DataMember(Order = 9)]
		public bool IsVisible { get; set; }

		/// <summary>
		/// Gets or sets this PDF link for the three-factor test documentation.
		/// </summary>
		[DataMember(Order = 10)]
		public string PdfLinkAdditionalTest { get; set; }

		/// <summary>
		/// Gets or sets the bak marking state.
		/// </summary>
		[DataMember(Order = 11)]
		public BAKMarkingState BAKMarking { get; set; }

		/// <summary>
		/// A value indicating whether this substance is used as a reference subtance.
		/// </summary>
		[IgnoreDataMember]
		public bool FromUserSelected { get; set; }

		#endregion Other Properties

		#region References

		/// <summary>
		/// Gets or sets the substance type.
		/// </summary>
		/// <value>The substance type.</value>
		[IgnoreDataMember]
		public IdentClassification Classification { get; set; }

		/// <summary>
		/// Gets or sets the reference to the model class.
		/// </summary>
		/// <value>The model class.</value>
		[IgnoreDataMember]
		public IdentModelClass ModelClass { get; set; }

		/// <summary>
		/// Gets the analysis type of the model class database, or none if no model class is assigned.
		/// </summary>
		public AnalysisType AnalysisType
		{
			get
			{
				// Without a model class there is no database to ask, so None is returned instead
				// of throwing.
				if (ModelClass != null)
				{
					return ModelClass.DatabaseInfo.AnyalysisType;
				}

				return AnalysisType.None;
			}
		}

		#endregion References

		/// <summary>
		/// Clones the <see cref="IdentSubstance"/> instance.
		/// </summary>
		/// <returns>A cloned <see cref="IdentSubstance"/> instance.</returns>
		public IdentSubstance Clone()
		{
			// Lists and samples are copied so the clone can be edited on its own. Classification
			// and ModelClass are not copied. The clone's fuzzy score starts at 0 and its best
			// reference name is empty.
			return new IdentSubstance
			{
				Id = Id,
				PrimaryDefaultName = PrimaryDefaultName,
				OtherDefaultNames = OtherDefaultNames.ToList(),
				PrimaryLatinName = PrimaryLatinName,
				OtherLatinNames = OtherLatinNames.ToList(),
				Samples = Samples.Select(s => s.Clone()).ToList(),
				AdditionalSubstanceInfo = AdditionalSubstanceInfo,
				CanInsert = CanInsert,
				IsVisible = IsVisible,
				BAKMarking = BAKMarking,
				PdfLinkAdditionalTest = PdfLinkAdditionalTest,
				FromUserSelected = FromUserSelected,
			};
		}

		/// <summary>
		/// Gets a value indicating whether this instance has other alternative named.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance has alternative names; otherwise, <c>false</c>.
		/// </value>
		public bool HasAlternativeNames => OtherLatinNames.Count > 0 || OtherDefaultNames.Count > 0;

		#region Fuzzy Parameters

		/// <summary>
		/// This is the fuzzy score of the best reference name. Based on special rules fuzzy score could be set
		/// in a special way to always create match, even if the string similarity score is not high.
		/// </summary>
		[NonSerialized] private double fuzzy_score;

		/// <summary>
		/// This stays empty until FindFuzzyParameters finds a name that scores above 0.
		/// </summary>
		[NonSerialized] private string best_reference_name = string.Empty;

		/// <summary>
		/// Gets a list of tokens, which can indicates a special logic to score a FuzzyScore.
		/// </summary>
		private static HashSet<string> SpecialSearchTokens { get; set; }

		/// <summary>
		/// Initializes the special search tokens.
		/// </summary>
		private void InitSpecialSearchToken()
		{
			// The token set is static. The first call from any instance builds it, and all
			// instances then share it.
			if (SpecialSearchTokens == null)
			{
				SpecialSearchTokens = new HashSet<string>();

				// Cannabis is a special one, because alternative names such as "Cannabis sativa", etc.
				// are named after Cannabis. This means the search algorithm could not find a best fuzzy reference name.
				// Because it doesn't match the result item, it doesn't match the special search tokens below.
				// For example, search names "Cannabis sativa FUZZY" could match the result, but "Cannabis FUZZY" not.
				SpecialSearchTokens.Add(Catalog.GetString("Cannabis"));

				// Make list lower cased.
				SpecialSearchTokens = SpecialSearchTokens
					.Select(s => s.ToLower())
					.ToHashSet();
			}
		}

		/// <summary>
		/// Gets the fuzzy score of the best reference name. This search is startet with a
		/// reference search and that methodt Instance.FindFuzzyParameters() must performed to calc this value.
		/// The threshold for a high fuzzy item is defined within FUZZY_SCORE_THRESHOLD.
		/// </summary>
		public double FuzzyScore => fuzzy_score;

		/// <summary>
		/// Gets the substance name which matched the reference best. This search is startet with a
		/// reference search and that methodt Instance.FindFuzzyParameters() must performed to calc this value.
		/// </summary>
		public string BestReferenceName => best_reference_name;

		/// <summary>
		/// Finds the fuzzy parameters for this instance.
		/// </summary>
		/// <param name="reference_substance_name">Name of the reference substance.</param>
		public void FindFuzzyParameters(string reference_substance_name)
		{
			// The tokens must exist before FindSpecialTokens reads them.
			InitSpecialSearchToken();

			// Results of an earlier search are cleared first, so a search with no match leaves a
			// score of 0 and an empty name. The reference name must not be null, because ToLower
			// is called on it.
			fuzzy_score = 0;
			best_reference_name = string.Empty;
			FromUserSelected = false;

			string reference_name = reference_substance_name.ToLower();

			foreach (var name in AllSubstanceNames)
			{
				// A special token match wins outright with a score of 1 and ends the search. Names
				// that would be enumerated later are not scored.
				if (FindSpecialTokens(reference_name, name))
				{
					fuzzy_score = 1;
					best_reference_name = name;
					return;
				}

				var temp_score = CalcJaroScore(reference_substance_name, name);

				// The strict comparison keeps the first name reached on a tie. HashSet order is
				// not defined, so which of several tied names wins is not fixed.
				if (temp_score > fuzzy_score)
				{
					fuzzy_score = temp_score;
					best_reference_name = name;
				}
			}
		}

		/// <summary>
		/// A special search algorithm which creates a fuzzy score of 1, if a special tokens
		/// within the reference name and substance name matches.
		/// </summary>
		/// <param name="reference_name">Name of the reference substance.</param>
		/// <param name="substance_name">The substance name to be checked.</param>
		/// <returns>True if a special token was found.</returns>
		private bool FindSpecialTokens(string reference_name, string substance_name)
		{
			// Both the reference and the substance name must contain a special token, though not
			// necessarily the same one. The tokens are lower case, so both sides are compared
			// lower-cased.
			if (!SpecialSearchTokens.Any(s => reference_name.Contains(s)))
			{
				return false;
			}

			return SpecialSearchTokens.Any(s => substance_name.ToLower().Contains(s));
		}

		/// <summary>
		/// This are the metric values needed to calculate the Jaro score.
		/// </summary>
		private class JaroMetrics
		{
			/// <summary>
			/// The number of matches. This could be := 0
			/// </summary>
			public int NumberOfMatches { get; set; }

			/// <summary>
			/// The number of transpositions.
			/// </summary>
			public int Transpositions { get; set; }
		}

		/// <summary>
		/// This method calculated the metric values used for the Jaro score.
		/// </summary>
		/// <param name="string1">The string 1.</param>
		/// <param name="string2">The string 2.</param>
		/// <returns>The number of matched and transpositions.</returns>
		private JaroMetrics JaroMatches(string string1, string string2)
		{
			string string_max;
			string string_min;

			if (string1.Length > string2.Length)
			{
				string_max = string1;
				string_min = string2;
			}
			else
			{
				string_max = string2;
				string_min = string1;
			}

			// Characters only count as matching within this distance. Example: a longer string of
			// 8 characters gives a range of 3, so index 2 of the shorter string is searched at
			// indexes 0 to 5. For longer strings of up to 3 characters the range is clamped to 0,
			// so only the same index can match.
			int range = Math.Max((string_max.Length / 2) - 1, 0);

			// -1 marks a character of the shorter string that has no match.
			int[] previous_match_indexes = new int[string_min.Length];

			for (int pmi = 0; pmi < previous_match_indexes.Length; pmi++)
			{
				previous_match_indexes[pmi] = -1;
			}

			bool[] is_matched_index = new bool[string_max.Length];
			int number_of_matches = 0;

			for (int smin = 0; smin < string_min.Length; smin++)
			{
				char chr1 = string_min[smin];

				int start = Math.Max(smin - range, 0);
				int end = Math.Min(smin + range + 1, string_max.Length);

				for (int smax = start; smax < end; smax++)
				{
					// Each character of the longer string can be matched only once. The first free
					// match inside the window is taken.
					if (!is_matched_index[smax] && chr1 == string_max[smax])
					{
						previous_match_indexes[smin] = smax;
						is_matched_index[smax] = true;
						number_of_matches++;
						break;
					}
				}
			}

			// Matched characters are collected in each string's own order. Positions where the two
			// sequences differ therefore show transpositions.
			char[] chr_min = new char[number_of_matches];
			char[] chr_max = new char[number_of_matches];

			int j = 0;

			for (int x = 0; x < string_min.Length; x++)
			{
				int i_match = previous_match_indexes[x];
				if (i_match != -1)
				{
					chr_min[j] = string_min[x];
					j++;
				}
			}

			j = 0;

			for (int i = 0; i < string_max.Length; i++)
			{
				if (is_matched_index[i])
				{
					chr_max[j] = string_max[i];
					j++;
				}
			}

			// Each swapped pair shows up as two mismatches, hence the halving. Example: "martha"
			// against "marhta" gives 6 matches and 2 mismatches (t/h and h/t), which makes 1
			// transposition.
			int transpositions = chr_min.Where((t, mi) => t != chr_max[mi]).Count();

			return new JaroMetrics
			{
				NumberOfMatches = number_of_matches,
				Transpositions = transpositions / 2,
			};
		}

		/// <summary>
		/// Calculates the Jaro similarity score of two strings.
		/// The result will be a score 0..1 where 1 means equals and 0 means a complete miss.
		/// </summary>
		/// <param name="s1">Reference string to be compared :: s1.</param>
		/// <param name="s2">Main string to be compared :: s2.</param>
		/// <returns>Jaro similarity score.</returns>
		private float CalcJaroScore(string s1, string s2)
		{
			var metrics = JaroMatches(s1, s2);

			float matches = metrics.NumberOfMatches;
			int transopsitions = metrics.Transpositions;

			float result;

			// No matches gives a score of 0. This also avoids dividing by zero matches. It
			// likewise avoids dividing by a zero length, since an empty string yields no matches.
			if (matches < 0.01f)
			{
				result = 0f;
			}
			else
			{
				// Example: "martha" against "marhta" gives (6/6 + 6/6 + (6-1)/6) / 3 ≈ 0.944.
				result = ((matches / s1.Length) + (matches / s2.Length) + ((matches - transopsitions) / matches)) / 3f;
			}

			return result;
		}

		#endregion Fuzzy Parameters
	}
}
