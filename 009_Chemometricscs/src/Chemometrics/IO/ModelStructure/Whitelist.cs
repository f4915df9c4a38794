/*
 * Holds whitelist ids in the inherited entry table, ordered by WhitelistComparer, plus a separate
 * set used for Contains checks. Add puts each accepted entry into that set with any trailing .csv
 * removed, and Sort rebuilds the set from the entry keys. Check tests entries against sample,
 * sequence, spectrum and two customer file-name forms. Other lists can be merged in; an identity
 * list is first copied into a temporary whitelist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using Obrinex.Common.RegularExpressions;
using Obrinex.Unix;

namespace Obrinex.Chemometrics.IO.ModelStructure;

// List of sample ids which are considered for calibration/validation during the
// training phase
public class Whitelist : IdList
{
    #region public API

    public Whitelist() : base(new WhitelistComparer())
    {
    }

    public void Merge(NoIdList no_id_list, bool force = false)
    {
        base.Merge(no_id_list, force);
    }

    public void Merge(Whitelist white_list, bool force = false)
    {
        base.Merge(white_list, force);
    }

    public void Merge(IdentityList identity_list, bool force = false)
    {
        var white_list = new Whitelist();
        foreach (var id in identity_list.Identities.Keys)
        {
            // Copying the keys into a Whitelist first lets them be merged through the Whitelist
            // overload, each with the same fixed comment.
            white_list.Add(id, Catalog.GetString("Merged from identity list"));
        }

        this.Merge(white_list, force);
    }

    public override bool Add(string entry, string comment, bool force = false)
    {
        var was_added = base.Add(entry, comment, force);
        if (!was_added)
        {
            return false;
        }

        // Example: an entry A1_02.csv is stored here as A1_02, so Contains matches the bare id.
        this.whitelist_ids.Add(entry.EndsWith(".csv", StringComparison.InvariantCulture) ? entry[..^4] : entry);
        return true;
    }

    public override void Sort()
    {
        base.Sort();
        // The set is rebuilt from the keys as they are stored in Entries, replacing what Add put
        // there.
        this.whitelist_ids = new HashSet<string>(this.Entries.Keys);
    }

    public static Whitelist Read(string file_name, bool force = false)
    {
        return new Whitelist(file_name, force);
    }

    public static void Write(Whitelist white_list, string file_name)
    {
        white_list.Write(file_name);
    }

    public bool Contains(string sample_id)
    {
        return this.whitelist_ids.Contains(sample_id);
    }

    /// <summary>
    /// Returns the live set rather than a copy, so changes made by a caller also change what
    /// Contains reports.
    /// </summary>
    public HashSet<string> GetEntries()
    {
        return this.whitelist_ids;
    }

    public bool IsTypeC
    {
        get
        {
            // The result depends only on the first entry in Entries order and is cached; it is
            // computed once and not refreshed when entries change later.
            if (this.is_type_c == null)
            {
                this.is_type_c = Regex.IsMatch(this.Entries.First().Key, GlobalRegex.xComplete(GlobalRegex.SpectrumRegex.CustomerValidationFilename));
            }

            return this.is_type_c.Value;
        }
    }

    #endregion
    #region implementation

    protected Whitelist(string file_path, bool force = false, Encoding? encoding = null) : base(file_path, new WhitelistComparer(), force, encoding)
    {
    }

    public Whitelist(IEnumerable<string> whitelist, bool force = false) : base(new WhitelistComparer())
    {
        foreach (var id in whitelist)
        {
            this.Add(id, force);
        }
    }

    /// <summary>
    /// An entry is accepted if it matches any of the five patterns below; anything else throws a
    /// FormatException that names the entry.
    /// </summary>
    protected override void Check(string entry)
    {
        if (this.SampleIdRegex.Match(entry).Success)
        {
            return;
        }

        if (this.SequenceIdRegex.Match(entry).Success)
        {
            return;
        }

        if (this.SpectrumIdRegex.Match(entry).Success)
        {
            return;
        }

        if (this.CustomerValidationRegex.Match(entry).Success)
        {
            return;
        }

        if (this.CustomerFilenameRegex.Match(entry).Success)
        {
            return;
        }

        throw new FormatException(string.Format(Catalog.GetString("Whitelist entry '{0}' has invalid format"), entry));
    }
    #endregion
    #region properties

    private bool? is_type_c;

    private HashSet<string> whitelist_ids = new();

    /// <summary>
    /// Customer file names are three or more non-empty parts joined by double underscores, for
    /// example a__b__c.
    /// </summary>
    private Regex CustomerFilenameRegex { get; set; } = new(GlobalRegex.xComplete(".+__.+__.+"));

    private Regex SampleIdRegex { get; set; } = new(GlobalRegex.xComplete("[0-9A-Z]+"));

    private Regex CustomerValidationRegex { get; set; } = new(GlobalRegex.xComplete(GlobalRegex.SpectrumRegex.CustomerValidationFilename));

    private Regex SequenceIdRegex { get; set; } = new(GlobalRegex.xComplete(GlobalRegex.SpectrumRegex.SequenceId));

    private Regex SpectrumIdRegex { get; set; } = new(GlobalRegex.xComplete(GlobalRegex.SpectrumRegex.SpectrumId));

    #endregion
    #region class WhitelistComparer

    /// <summary>
    /// Sorts all non-customer names before customer file names, which compare among themselves as
    /// plain invariant-culture text. Other names are split on underscores and compared part by
    /// part. The first part uses SampleIdComparer. Customer validation names then go after the
    /// rest, then fewer parts come first, then the second part is compared as text, then the third
    /// part with SampleIdComparer again.
    /// </summary>
    private class WhitelistComparer() : IComparer<string>
    {
        public int Compare(string? x, string? y)
        {
            var x_is_customer = CustomerFileNameRegex.Match(x!).Success;
            var y_is_customer = CustomerFileNameRegex.Match(y!).Success;

            if (!x_is_customer && y_is_customer)
            {
                return -1;
            }

            if (x_is_customer && !y_is_customer)
            {
                return 1;
            }

            if (x_is_customer)
            {
                return string.Compare(x, y, StringComparison.InvariantCulture);
            }

            var x_split = x!.Split('_');
            var y_split = y!.Split('_');

            var comparison = this.SampleIdComparer.Compare(x_split[0], y_split[0]);
            if (comparison != 0)
            {
                return comparison;
            }

            var x_is_customer_validation = CustomerValidationNameRegex.Match(x).Success;
            var y_is_customer_validation = CustomerValidationNameRegex.Match(y).Success;

            if (!x_is_customer_validation && y_is_customer_validation)
            {
                return -1;
            }

            if (x_is_customer_validation && !y_is_customer_validation)
            {
                return 1;
            }

            if (x_is_customer_validation)
            {
                return string.Compare(x, y, StringComparison.InvariantCulture);
            }

            // Example: A1 sorts before A1_02, and A1_02 before A1_02_5.
            if (x_split.Length == 1 && y_split.Length > 1)
            {
                return -1;
            }

            if (x_split.Length > 1 && y_split.Length == 1)
            {
                return 1;
            }

            if (x_split.Length == 1)
            {
                return 0;
            }

            comparison = string.Compare(x_split[1], y_split[1], StringComparison.InvariantCulture);
            if (comparison != 0)
            {
                return comparison;
            }

            if (x_split.Length == 2 && y_split.Length > 2)
            {
                return -1;
            }

            if (x_split.Length > 2 && y_split.Length == 2)
            {
                return 1;
            }

            if (x_split.Length == 2)
            {
                return 0;
            }

            // Example: with equal first two parts, A1_02_9 sorts before A1_02_10 because
            // SampleIdComparer puts the shorter 9 first, when neither part has a sample insert;
            // parts after the third are ignored.
            return this.SampleIdComparer.Compare(x_split[2], y_split[2]);
        }

        private SampleIdComparer SampleIdComparer { get; set; } = new();

        private Regex CustomerValidationNameRegex { get; set; } = new(GlobalRegex.xComplete(GlobalRegex.SpectrumRegex.CustomerValidationFilename));

        private Regex CustomerFileNameRegex { get; set; } = new(GlobalRegex.xComplete(".+__.+__.+"));
    }
    #endregion
}
