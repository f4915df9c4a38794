/*
 * Keeps sample ids that must each match the pattern built from "[0-9A-Z]+". Membership is answered
 * from no_ids, a HashSet copy of the Entries keys that Add and Sort keep in step.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using Obrinex.Unix;

namespace Obrinex.Chemometrics.IO.ModelStructure
{
	public class NoIdList : IdList
	{
		private HashSet<string> no_ids = new HashSet<string>();

		#region Public Id List Fields
		private Regex SampleIdRegex { get; set; } = new Regex( Common.RegularExpressions.GlobalRegex.xComplete("[0-9A-Z]+") );
		#endregion

		#region Private & Protected No-Id List Constructors
		public NoIdList() : base(new SampleIdComparer())
		{
		}

		protected NoIdList(string file_path, bool force = false, Encoding encoding = null)
			: base(file_path, new SampleIdComparer(), force, encoding)
		{
		}
		#endregion

		#region Public No-Id List Constructors
		public NoIdList(IEnumerable<string> noids, bool force = false) : base(new SampleIdComparer())
		{
			foreach (string noid in noids)
			{
				this.Add(noid, force);
			}
		}
		#endregion

		#region Public No-Id List Methods
		public void Merge(NoIdList no_id_list, bool force = false)
		{
			base.Merge(no_id_list, force);
		}

		public override bool Add(string id, string comment, bool force = false)
		{
			if (base.Add(id, comment, force) == false)
			{
				return false;
			}

			// Strips ".csv" the same way the base does, so "A1.csv" is stored as "A1" in both
			// collections.
			this.no_ids.Add(id.EndsWith(".csv", StringComparison.InvariantCulture) ? id[..^4] : id);

			return true;
		}

		protected override void Check(string entry)
		{
			if (SampleIdRegex.Match(entry).Success)
			{
				return;
			}

			throw new FormatException(string.Format(Catalog.GetString("No-id '{0}' has invalid format"), entry));
		}

		public override void Sort()
		{
			// The set is rebuilt from the sorted keys.
			base.Sort();

			// keep no_ids list in sync
			this.no_ids = new HashSet<string>(this.Entries.Keys);
		}
		#endregion

		#region Public No-Id List Read & Write Methods
		public static NoIdList Read(string file_name, bool force = false)
		{
			return new NoIdList(file_name, force, null);
		}

		public static void Write(NoIdList no_id_list, string file_name)
		{
			no_id_list.Write(file_name);
		}
		#endregion

		/// <summary>
		/// Exact match only; a ".csv" suffix on the query is not stripped.
		/// </summary>
		public bool Contains(string entry)
		{
			return this.no_ids.Contains(entry);
		}
	}
}
