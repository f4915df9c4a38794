/*
 * Base for files that list one id per line with an optional '#' comment, keeping each id's comment
 * in Entries. Subclasses supply a comparer for Sort and a Check that validates an entry. Add
 * serves the constructors, ReadList and Merge: it strips a ".csv" suffix, rejects duplicates,
 * calls Check and stores the entry. Under force, duplicates are logged in Errors and skipped
 * instead of throwing. Write sorts the list and writes it in the format ReadList reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Obrinex.Unix;

namespace Obrinex.Chemometrics.IO.ModelStructure
{
	public abstract class IdList
	{
		#region Public Id List Constants
		public const string COMMENT_CHAR = "#";
		public const char ID_SEPARATOR = '_';
		public const string ASSINGMENT_SEPARATOR = ":=";
		/// <summary>
		/// Splitting on either character with empty pieces removed turns "A1:=B2" into two parts.
		/// </summary>
		public static readonly string[] ASSINGMENT_SEPARATORS = new string[]
		{
			":",
			"="
		};
		#endregion

		/// <summary>
		/// Receives messages instead of exceptions when force is true; nothing here clears it.
		/// </summary>
		public List<string> Errors { get; protected set; } = new List<string>();

		#region Private Id List Fields
		/// <summary>
		/// Set true for the duration of Merge and ReadList.
		/// </summary>
		private volatile bool __is_merging = false; // access through IsMerging
		#endregion

		#region Protected Id List Constructors
		protected IdList(IComparer<string> comparer)
		{
			this.Entries = new Dictionary<string, string>();
			this.Comparer = comparer;
            this.IsMerging = false;
		}

		protected IdList(string file,
						 IComparer<string> comparer,
						 bool force = false,
						 Encoding encoding = null)
			: this(comparer)
		{
            ReadList(file, force, encoding);
		}
		#endregion
		#region Protected Id List Methods

		/// <summary>
		/// Goes through the virtual Add, so a subclass's checks and extra collections apply.
		/// </summary>
		protected void Merge(IdList id_list, bool force = false)
		{
            IsMerging = true;

			foreach (string entry in id_list.Entries.Keys)
			{
				this.Add(entry, id_list.Entries[entry], force);
			}

            IsMerging = false;
		}

		public virtual bool Add(string id, bool force = false)
		{
			return this.Add(id, null, force);
		}

		public virtual bool Add(string entry , string comment, bool force = false)
		{
			if (entry.EndsWith(".csv", StringComparison.InvariantCulture))
			{
				entry = entry.Substring(0, entry.Length - 4);
			}

			// Check if ID already exists
			if (this.Entries.ContainsKey(entry))
			{
				string error = string.Format(Catalog.GetString("ID '{0}' already exists"), entry);

				if (force == false)
				{
					throw new Exception(error);
				}
				else
				{
					this.Errors.Add(error);
					return false;
				}
			}

			this.Check(entry);

			this.Entries.Add(entry, comment);

			return true;
		}

		/// <summary>
		/// Builds a new dictionary in comparer order rather than reordering the old one. Write
		/// relies on the new dictionary enumerating keys in insertion order.
		/// </summary>
		public virtual void Sort()
		{
			List<string> keys = new List<string>(this.Entries.Keys);

			if (this.Comparer != null)
			{
				keys.Sort(this.Comparer);
			}
			else
			{
				keys.Sort();
			}

			Dictionary<string, string> sorted_dictionary = new Dictionary<string, string>();

			foreach (string entry in keys)
			{
				sorted_dictionary.Add(entry, this.Entries[entry]);
			}

			this.Entries = sorted_dictionary;
		}

		abstract protected void Check(string entry);

		/// <summary>
		/// Encoding defaults to ASCII. Lines are split on '\n' and trimmed of '\r', tab and space;
		/// blank lines and lines starting with '#' are skipped.
		/// </summary>
		protected void ReadList(string file, bool force, Encoding encoding)
		{
			if (encoding == null)
			{
				encoding = Encoding.ASCII;
			}

			this.IsMerging = true;

			char[] LineTrim = new char[] { '\r', '\t', ' ' };
			using (var reader = new StreamReader(file, encoding))
			{
				string[] lines = reader.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
				foreach (string line_with_ws in lines)
				{
					string line = line_with_ws.Trim(LineTrim);
					if (!string.IsNullOrEmpty(line) == true &&
						line.StartsWith(IdList.COMMENT_CHAR, StringComparison.InvariantCulture) == false)
					{
						// "A1_2 # bad run" gives id "A1_2" and comment "bad run"; text after a
						// second '#' is dropped.
						string[] split = line.Split(new[] { IdList.COMMENT_CHAR }, StringSplitOptions.RemoveEmptyEntries);

						string Id = split[0].Trim(LineTrim);
						string comment = null;
						if (split.Length > 1)
						{
							comment = split[1].Trim(LineTrim);
						}

						this.Add(Id, comment, force);
					}
				}
			}

			this.IsMerging = false;
		}

		protected void Write(string file_path, Encoding encoding = null)
		{
			if (encoding == null)
			{
				encoding = Encoding.ASCII;
			}

			// Sorting first makes output follow the comparer; an empty list yields an empty file.
			this.Sort();

			using (StreamWriter writer = new StreamWriter(file_path, false, encoding))
			{
				if (this.IsEmpty)
				{
					writer.Write(string.Empty);
				}
				else
				{
					foreach (string entry in this.Entries.Keys)
					{
						if (!string.IsNullOrEmpty(this.Entries[entry]))
						{
							// An "id # comment" line reads back through ReadList as the same id
							// and comment.
							writer.WriteLine("{0} {1} {2}", entry, IdList.COMMENT_CHAR, this.Entries[entry]);
						}
						else
						{
							writer.WriteLine(entry);
						}
					}
				}
			}
		}

		/// <summary>
		/// All failures go into one FormatException; for example, "A1.*" fails both anchor checks.
		/// Matching against the empty string compiles the pattern, and a compile error becomes the
		/// inner exception. The method either throws or returns true.
		/// </summary>
		protected bool CheckRegex(string expression)
		{
			string error = string.Empty;

			bool starts_with_caret = expression.StartsWith("^", StringComparison.InvariantCulture);
			bool ends_with_dollar = expression.EndsWith("$", StringComparison.InvariantCulture);

			if (!starts_with_caret)
				error = Catalog.GetString("Regular expression has to start with '^'. ");
			if (!ends_with_dollar)
				error += Catalog.GetString("Regular expression has to end with '$'. ");

			Exception inner_exception = null;
			try
			{
				Regex.Match(String.Empty, expression);
			}
			catch (ArgumentException e)
			{
				inner_exception = e;
				error += String.Format(Catalog.GetString("Invalid expression: {0}"), e.Message);
			}

			if (!string.IsNullOrEmpty(error))
			{
				throw new FormatException(error, inner_exception);
			}

			return true;
		}
		#endregion

		#region Protected Id List Properties
		public bool IsEmpty
		{
			get
			{
				return !this.Entries.Any();
			}
		}

		protected bool IsMerging
		{
			get
			{
				lock (this)
					return __is_merging;
			}
			set
			{
				lock (this)
					__is_merging = value;
			}
		}

		protected Dictionary<string, string> Entries { get; set; }

		protected IComparer<string> Comparer { get; set; }
		#endregion
	}
}
