/*
 * Keeps pairs of sample ids written as "lhs:=rhs", mapping a left-hand id to a right-hand one. Add
 * stores the entry through the base class and mirrors the pair into Identities. Check rejects
 * pairs whose sides are equal or whose left side is already mapped. Sort orders by right-hand id,
 * then left-hand id, and rebuilds Identities to match.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Obrinex.Unix;

using Obrinex.Common.RegularExpressions;

namespace Obrinex.Chemometrics.IO.ModelStructure
{
	public class IdentityList : IdList
	{
		#region Identitiy Comparer Class
		/// <summary>
		/// Right-hand ids are compared first and left-hand ids only on a tie, so pairs sharing a
		/// target sit together.
		/// </summary>
		private class IdentityComparer : IComparer<string>
		{
			private SampleIdComparer SampleIdComarer { get; set; } = new SampleIdComparer();

			int IComparer<string>.Compare(string x, string y)
			{
				string[] split_x = x.Split(ASSINGMENT_SEPARATORS, StringSplitOptions.RemoveEmptyEntries);
				string[] split_y = y.Split(ASSINGMENT_SEPARATORS, StringSplitOptions.RemoveEmptyEntries);

				int nRes = SampleIdComarer.Compare(split_x[1], split_y[1]);
				if (nRes != 0)
				{
					return nRes;
				}

				return SampleIdComarer.Compare(split_x[0], split_y[0]);
			}
		}
		#endregion

		#region Public Identity List Fields
		/// <summary>
		/// Maps lhs to rhs; Add and Sort keep it in step with Entries.
		/// </summary>
		public Dictionary<string, string> Identities { get; private set; } = new Dictionary<string, string>();
		#endregion
		#region Private Identity List Regular Expressions
		private static Regex IdentityRegex { get; set; } = new Regex(GlobalRegex.xComplete(GlobalRegex.SpectrumRegex.Identity));
		#endregion

		#region Private & Protected Identity List Constructors

		public IdentityList() : base(new IdentityComparer())
		{
		}

		protected IdentityList(string file, bool force = false, Encoding encoding = null)
			: base(file, new IdentityComparer(), force, encoding)
		{
		}
		#endregion

		#region Public Identity List Constructors
		/// <summary>
		/// Each key becomes lhs and its value rhs, with no comment.
		/// </summary>
		public IdentityList(Dictionary<string, string> identities, bool force = false)
            : base(new IdentityComparer())
		{
			foreach (string key in identities.Keys)
			{
				this.Add(key, identities[key], null, force);
			}
		}
		#endregion

		#region Public Identity List Methods
		public void Merge(IdentityList identity_list, bool force = false)
		{
			base.Merge(identity_list, force);
		}

		public bool Add(string lhs_sample_id,
						string rhs_sample_id,
						string comment,
						bool force = false)
		{
			// "A1" and "B2" give "A1:=B2".
			string entry = lhs_sample_id + IdList.ASSINGMENT_SEPARATOR + rhs_sample_id;

			return this.Add(entry, comment, force);
		}

		public override bool Add(string entry, string comment, bool force = false)
		{

			// The pair is mirrored only when the base stored the entry.
			if (base.Add(entry, comment, force) == false)
			{
				return false;
			}

			string[] split = entry.Split(ASSINGMENT_SEPARATORS, StringSplitOptions.RemoveEmptyEntries);

			// Check has already ensured lhs is not yet a key here.
			this.Identities.Add(split[0], split[1]);

			return true;
		}

		protected override void Check(string entry)
		{
			if (Entries.ContainsKey(entry))
			{
				return;
			}

			if (IdentityRegex.Match(entry).Success)
			{
				string[] ids = entry.Split(ASSINGMENT_SEPARATORS, StringSplitOptions.RemoveEmptyEntries);
				// For example, "A1:=A1" is refused.
				if (ids[0] == ids[1])
				{
					throw new FormatException(string.Format(Catalog.GetString("Left hand side and right hand side ID must be different: {0}"), entry));
				}

				string test_id = ids[0];
				// A left-hand id may map to only one right-hand id.
				if (Identities.ContainsKey(test_id))
				{
					throw new FormatException(string.Format(Catalog.GetString("Left hand side ID '{0}' is not unique."), entry));
				}

				return;
			}

			throw new FormatException(String.Format(Unix.Catalog.GetString("Identity '{0}' has invalid format"), entry));
		}

		/// <summary>
		/// Identities is rebuilt in the new entry order.
		/// </summary>
		public override void Sort()
		{
			base.Sort();

			// keep identities dict in sync
			Identities.Clear();
			foreach (var key in Entries.Keys)
			{
				string[] split = key.Split(ASSINGMENT_SEPARATORS, StringSplitOptions.RemoveEmptyEntries);
				Identities.Add(split[0], split[1]);
			}
		}
		#endregion

		#region Public Identity List Read & Write Methods
		public static IdentityList Read(string file_name, bool force = false)
		{
			return new IdentityList(file_name, force);
		}

		public static void Write(IdentityList identity_list, string file_name)
		{
			identity_list.Write(file_name);
		}
		#endregion
	}
}
