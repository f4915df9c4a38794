/*
 * Keeps a list of excluded spectrum identifiers and answers whether a spectrum file is excluded.
 * Each entry added through Add is classified inside Check, either by GetEntryType or as an
 * anchored regular expression. Check leaves the result in Type, and Add reads it straight away to
 * file the entry into one of several sets, while the comment goes into the base Entries
 * dictionary. Sample, sequence and spectrum ids nest by '_'-separated prefix, so Add reports an
 * entry that covers, or is covered by, one already present, using the CheckSampleIds and
 * CheckSequenceIds prefix sets. Contains later splits a file name into those prefixes and tests
 * each set and every stored expression.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Obrinex.Unix;

using Obrinex.Common.RegularExpressions;

namespace Obrinex.Chemometrics.IO.ModelStructure
{
	public class Blacklist : IdList
	{
		#region Entry Type
		/// <summary>
		/// None means no id pattern matched; Check turns that into Regex if the text is a valid
		/// anchored expression.
		/// </summary>
		private enum BlacklistType
		{
			None,
			SampleId,
			SequenceId,
			SpectrumId,
			CustomerValidationName,
			CustomerSpectrumName,
			Regex,
		}
		#endregion
		#region Blacklist Comparer Class
		/// <summary>
		/// Sort order used by IdList.Sort and so by Write. Expressions (type None) come first and
		/// customer spectrum names last. The rest are grouped by their first '_' segment. Within a
		/// group, validation names follow the ids, a sample id precedes sequence and spectrum ids,
		/// the second segment then decides, and a sequence id precedes its spectra. With equal
		/// first parts this gives "A1" &lt; "A1_2" &lt; "A1_2_3".
		/// </summary>
		private class BlacklistComparer : IComparer<string>
		{
            private SampleIdComparer SampleIdComparer = new SampleIdComparer();

			int IComparer<string>.Compare(string x, string y)
			{
				BlacklistType typeX = GetEntryType(x);
				BlacklistType typeY = GetEntryType(y);

				if (typeX == BlacklistType.None && typeY != BlacklistType.None)
				{
					return -1;
				}
				else if (typeX != BlacklistType.None && typeY == BlacklistType.None)
				{
					return 1;
				}
				else if (typeX == BlacklistType.None)
				{
					// Two expressions are compared as culture-invariant text.
					return string.Compare(x, y, StringComparison.InvariantCulture);
				}
				else
				{
					if (typeX != BlacklistType.CustomerSpectrumName &&
						typeY == BlacklistType.CustomerSpectrumName)
					{
						return -1;
					}
					else if (typeX == BlacklistType.CustomerSpectrumName &&
						typeY != BlacklistType.CustomerSpectrumName)
					{
						return 1;
					}
					else if (typeX == BlacklistType.CustomerSpectrumName)
					{
						return string.Compare(x, y, StringComparison.InvariantCulture);
					}

					string[] split_x = x.Split(ID_SEPARATOR);
					string[] split_y = y.Split(ID_SEPARATOR);

					int result = SampleIdComparer.Compare(split_x[0], split_y[0]);
					if (result != 0)
					{
						return result;
					}

					if (typeX != BlacklistType.CustomerValidationName &&
						typeY == BlacklistType.CustomerValidationName)
					{
						return -1;
					}
					else if (typeX == BlacklistType.CustomerValidationName &&
						typeY != BlacklistType.CustomerValidationName)
					{
						return 1;
					}
					else if (typeX == BlacklistType.CustomerValidationName)
					{
						return string.Compare(x, y, StringComparison.InvariantCulture);
					}

					if (typeX == BlacklistType.SampleId &&
						typeY != BlacklistType.SampleId)
					{
						return -1;
					}
					else if (typeX != BlacklistType.SampleId &&
						typeY == BlacklistType.SampleId)
					{
						return 1;
					}
					else if (typeX == BlacklistType.SampleId)
					{
						// Two sample ids whose first segments compare equal are treated as equal.
						return 0;
					}

                    // Reached only when both are sequence or spectrum ids, so a second segment
                    // exists.
                    result = string.Compare(split_x[1], split_y[1], StringComparison.InvariantCulture);
					if (result != 0)
					{
						return result;
					}

					if (typeX == BlacklistType.SequenceId &&
						typeY != BlacklistType.SequenceId)
					{
						return -1;
					}
					else if (typeX != BlacklistType.SequenceId &&
						typeY == BlacklistType.SequenceId)
					{
						return 1;
					}
					else if (typeX == BlacklistType.SequenceId)
					{
						return 0;
					}

                    // Reached only when both are spectrum ids, so the third segment decides.
                    return SampleIdComparer.Compare(split_x[2], split_y[2]);
				}
			}
		}
		#endregion

		#region Private Blacklist Fields
		/// <summary>
		/// Entries of each id kind, used by Contains for exact lookups.
		/// </summary>
		private HashSet<string> SampleIds     { get; set; }      = new HashSet<string>();
        private HashSet<string> SequenceIds   { get; set; }      = new HashSet<string>();
        private HashSet<string> SpectrumIds   { get; set; }      = new HashSet<string>();

        /// <summary>
        /// These hold prefixes, not entries: a sequence id adds its sample part, and a spectrum id
        /// adds its sample and sequence parts. This lets a later broader id be told that it covers
        /// them.
        /// </summary>
        private HashSet<string> CheckSampleIds    { get; set; }  = new HashSet<string>();
        private HashSet<string> CheckSequenceIds  { get; set; }  = new HashSet<string>();

        private HashSet<string> ValidationNames { get; set; }    = new HashSet<string>();
        private HashSet<string> CustomerNames   { get; set; }    = new HashSet<string>();

        /// <summary>
        /// Compiled Regex entries; each pattern's text is also its key in Entries, so
        /// regex.ToString() finds its comment.
        /// </summary>
        private List<Regex> RegexNames { get; set; }             = new List<Regex>();
		#endregion

		#region Private Blacklist Regular Expressions
		/// <summary>
		/// Classifiers shared by GetEntryType and Contains; the customer spectrum pattern needs two
		/// double-underscore separators, as in "a__b__c".
		/// </summary>
		private static Regex SampleIdRegex                { get; set; } = new Regex(GlobalRegex.xComplete("[0-9A-Z]+"));
		private static Regex SequenceIdRegex              { get; set; } = new Regex(GlobalRegex.xComplete(GlobalRegex.SpectrumRegex.SequenceId));
		private static Regex SpectrumIdRegex			  { get; set; } = new Regex(GlobalRegex.xComplete(GlobalRegex.SpectrumRegex.SpectrumId));
		private static Regex CustomerValidationFileNameRegex { get; set; } = new Regex(GlobalRegex.xComplete(GlobalRegex.SpectrumRegex.CustomerValidationFilename));
		private static Regex CustomerSpectrumNameRegex       { get; set; } = new Regex(GlobalRegex.xComplete(".+__.+__.+"));
		#endregion

		#region Private & Protected Blacklist Constructors
		public Blacklist() : base(new BlacklistComparer())
		{
		}

		/// <summary>
		/// Derived field initializers run before the base constructor, so the sets exist when
		/// ReadList calls the overridden Add.
		/// </summary>
		protected Blacklist(string file, bool force = false, Encoding encoding = null)
			: base(file, new BlacklistComparer(), force, encoding)
		{
		}
		#endregion

		#region Public Blacklist Constructors
		public Blacklist(IEnumerable<string> blacklist, bool force = false)
			: base(new BlacklistComparer())
		{
			foreach (string entry in blacklist)
			{
				this.Add(entry, force);
			}
		}
		#endregion

		#region Public Blacklist Methods
		/// <summary>
		/// Every entry of the other list goes through Add with its comment, so classification and
		/// masking checks apply again.
		/// </summary>
		public void Merge(Blacklist black_list, bool force = false)
		{
			base.Merge(black_list, force);
		}

		/// <summary>
		/// A trailing ".csv" is removed before the duplicate test, so "A1_2_3.csv" and "A1_2_3"
		/// collide. Only a duplicate makes Add return false; under force, masking conflicts are
		/// logged in Errors and the entry is still stored.
		/// </summary>
		public override bool Add(string entry, string comment, bool force = false)
		{
			if (entry.EndsWith(".csv", StringComparison.InvariantCulture))
			{
				entry = entry.Substring(0, entry.Length - 4);
			}

			if (this.Entries.ContainsKey(entry))
			{
				string error = string.Format(Catalog.GetString("ID '{0}' already exists"), entry);

				if (force)
				{
					this.Errors.Add(error);
					return false;
				}
				else
				{
					throw new Exception(error);
				}
			}

			// Sets Type, or throws FormatException; the switch below depends on it.
			this.Check(entry);

			string[] split = null;
			if (this.Type == BlacklistType.SequenceId || this.Type == BlacklistType.SpectrumId)
			{
				// For "A1_2_3", split is ["A1","2","3"], giving sample "A1" and sequence "A1_2".
				split = entry.Split('_');
			}

			switch (this.Type)
			{
				case BlacklistType.SampleId:
					{
						// The sample id would cover sequence or spectrum entries already added
						// under it.
						if (this.CheckSampleIds.Contains(entry))
						{
							string error = string.Format(Catalog.GetString("ID {0} masks other IDs."), entry);

							if (force)
							{
								this.Errors.Add(error);
							}
							else
							{
								throw new Exception(error);
							}
						}
						ExpressionIsMaskingId(entry, force);
						this.SampleIds.Add(entry);
					}
					break;

				case BlacklistType.SequenceId:
					{
						if (this.SampleIds.Contains(split[0]))
						{
							string error = string.Format(Catalog.GetString("ID {0} is masked by other IDs."), entry);

							if (force)
							{
								this.Errors.Add(error);
							}
							else
							{
								throw new Exception(error);
							}
						}

						// Spectrum entries of this sequence already exist.
						if (this.CheckSequenceIds.Contains(entry))
						{
							string error = string.Format(Catalog.GetString("ID {0} masks other IDs."), entry);

							if (force)
							{
								this.Errors.Add(error);
							}
							else
							{
								throw new Exception(error);
							}
						}
						ExpressionIsMaskingId(entry, force);
						this.SequenceIds.Add(entry);
						// Recording "A1" here lets a later sample id "A1" be reported as covering
						// "A1_2".
						this.CheckSampleIds.Add(split[0]);
					}
					break;

				case BlacklistType.SpectrumId:
					{
						if (this.SampleIds.Contains(split[0]))
						{
							if (!force)
							{
								string error = string.Format(Catalog.GetString("ID {0} is masked by other IDs."), entry);

								if (force)
								{
									this.Errors.Add(error);
								}
								else
								{
									throw new Exception(error);
								}
							}
						}

						if (this.SequenceIds.Contains(split[0] + "_" + split[1]))
						{
							string error = string.Format(Catalog.GetString("ID {0} is masked by other IDs."), entry);

							if (force)
							{
								this.Errors.Add(error);
							}
							else
							{
								throw new Exception(error);
							}
						}
						ExpressionIsMaskingId(entry, force);
						this.SpectrumIds.Add(entry);
						this.CheckSampleIds.Add(split[0]);
						this.CheckSequenceIds.Add(split[0] + "_" + split[1]);
					}
					break;

				// Validation and customer spectrum names get no masking checks and are only looked
				// up exactly.
				case BlacklistType.CustomerValidationName:
					this.ValidationNames.Add(entry);
					break;

				case BlacklistType.CustomerSpectrumName:
					this.CustomerNames.Add(entry);
					break;

				case BlacklistType.Regex:
					{
						// Runs before the expression is stored, so it tests only the existing ids.
						this.ExpressionIsMaskingOtherIds(entry, force);

						Regex regex = new Regex(entry);
						this.RegexNames.Add(regex);
					}
					break;
			}

			this.Entries.Add(entry, comment);

			return true;
		}

		/// <summary>
		/// Without force, the first matching expression throws; with force, each match adds its own
		/// message.
		/// </summary>
		protected void ExpressionIsMaskingId(string id, bool force)
		{
			foreach (Regex regex in this.RegexNames)
			{
				if (regex.Match(id).Success)
				{
					string error = string.Format(Catalog.GetString("Expression '{0}' masks ID {1}."), regex, id);

					if (force)
					{
						this.Errors.Add(error);
					}
					else
					{
						throw new Exception(error);
					}
				}
			}
		}

		/// <summary>
		/// Gathers every sample, sequence, spectrum id and validation name the expression matches
		/// into one message, e.g. "A1, A1_2". Customer spectrum names are not tested.
		/// </summary>
		private void ExpressionIsMaskingOtherIds(string regex_id, bool force)
		{
			Regex regex = new Regex(regex_id);

			List<string> masked_ids = new List<string>();

			foreach (string id in this.SampleIds)
			{
				if (regex.Match(id).Success)
				{
					masked_ids.Add(id);
				}
			}

			foreach (string id in this.SequenceIds)
			{
				if (regex.Match(id).Success)
				{
					masked_ids.Add(id);
				}
			}

			foreach (string id in this.SpectrumIds)
			{
				if (regex.Match(id).Success)
				{
					masked_ids.Add(id);
				}
			}

			foreach (string id in this.ValidationNames)
			{
				if (regex.Match(id).Success)
				{
					masked_ids.Add(id);
				}
			}

			if (masked_ids.Count > 0)
			{
				string error = string.Format( Catalog.GetString("Expression '{0}' masks following IDs: {1}."),
						regex_id,
						string.Join(", ", masked_ids.ToArray()));

				if (force)
				{
					this.Errors.Add(error);
				}
				else
				{
					throw new Exception(error);
				}
			}
		}

		/// <summary>
		/// The first kind that GetEntryType matches wins. Text matching none must pass CheckRegex,
		/// which throws FormatException unless it starts with '^', ends with '$' and compiles.
		/// </summary>
		protected override void Check(string id)
		{
			this.Type = GetEntryType(id);

			if (this.Type != BlacklistType.None)
			{
				return;
			}

			if (this.CheckRegex(id) == true)
			{
				this.Type = BlacklistType.Regex;
				return;
			}

			throw new FormatException(string.Format(Catalog.GetString("Blacklist entry '{0}' has invalid format"), id));
		}

		public bool Contains(string file)
		{
			return this.Contains(file, out _);
		}

		/// <summary>
		/// Uses the file name without directory or extension. Returns true with "[key] comment" for
		/// the first entry that excludes it; a name of no known shape throws.
		/// </summary>
		public bool Contains(string file, out string message)
		{
			message = null;

			var file_name = Path.GetFileNameWithoutExtension(file);

			if (CustomerValidationFileNameRegex.Match(file_name).Success)
			{
				if (this.ValidationNames.Contains(file_name))
				{
					message = "[" + file_name + "] " + this.Entries[file_name];
					return true;
				}
			}
			else if (CustomerSpectrumNameRegex.Match(file_name).Success)
			{
				if (this.CustomerNames.Contains(file_name))
				{
					message = "[" + file_name + "] " + this.Entries[file_name];
					return true;
				}
			}
			else if (SpectrumIdRegex.Match(file_name).Success)
			{
				// "A1_2_3" gives sample "A1", sequence "A1_2" and spectrum "A1_2_3", tested
				// broadest first, so the message names the widest matching entry.
				string[] file_splits = file_name.Split('_');

				string spectrum_id = file_name;
				string sequence_id = file_splits[0] + "_" + file_splits[1];
				string sample_id = file_splits[0];

				if (this.SampleIds.Contains(sample_id))
				{
					message = "[" + sample_id + "] " + this.Entries[sample_id];
					return true;
				}

				if (this.SequenceIds.Contains(sequence_id))
				{
					message = "[" + sequence_id + "] " + this.Entries[sequence_id];
					return true;
				}

				if (this.SpectrumIds.Contains(spectrum_id))
				{
					message = "[" + spectrum_id + "] " + this.Entries[spectrum_id];
					return true;
				}

				// Each expression is tried on all three forms; its pattern text is the key for the
				// comment.
				foreach (Regex regex in this.RegexNames)
				{
					if (regex.Match(sample_id).Success)
					{
						message = "[" + regex.ToString() + "] " + this.Entries[regex.ToString()];
						return true;
					}

					if (regex.Match(sequence_id).Success)
					{
						message = "[" + regex.ToString() + "] " + this.Entries[regex.ToString()];
						return true;
					}

					if (regex.Match(spectrum_id).Success)
					{
						message = "[" + regex.ToString() + "] " + this.Entries[regex.ToString()];
						return true;
					}
				}
			}
			else
			{
				throw new Exception(string.Format(Catalog.GetString("Spectrum has invalid filename {0}."), file));
			}

			return false;
		}

		/// <summary>
		/// Only meaningful right after Check; Add reads it immediately.
		/// </summary>
		private BlacklistType Type { get; set; }
		#endregion

		#region Public Properties
		/// <summary>
		/// The live dictionary; Sort, run by Write, replaces it, so a reference taken earlier stops
		/// tracking the list.
		/// </summary>
		public Dictionary<string, string> BlackListEntries
		{
			get { return this.Entries; }
		}
		#endregion

		#region Private Blacklist Methods

		/// <summary>
		/// Order matters when a string fits several patterns: sample id is tried first and customer
		/// spectrum name last.
		/// </summary>
		private static BlacklistType GetEntryType(string id)
		{
			if (SampleIdRegex.Match(id).Success)
			{
				return BlacklistType.SampleId;
			}

			if (SequenceIdRegex.Match(id).Success)
			{
				return BlacklistType.SequenceId;
			}

			if (SpectrumIdRegex.Match(id).Success)
			{
				return BlacklistType.SpectrumId;
			}

			if (CustomerValidationFileNameRegex.Match(id).Success)
			{
				return BlacklistType.CustomerValidationName;
			}

			if (CustomerSpectrumNameRegex.Match(id).Success)
			{
				return BlacklistType.CustomerSpectrumName;
			}

			return BlacklistType.None;
		}
		#endregion

		#region Public Blacklist Methods
		public static Blacklist Read(string filename, bool force = false, Encoding encoding = null)
		{
			return new Blacklist(filename, force, encoding);
		}

		public static void Write(Blacklist blacklist, string file_name)
		{
			blacklist.Write(file_name);
		}
		#endregion
	}
}
