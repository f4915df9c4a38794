/*
 * Keeps each accepted entry both in the inherited entry table, with its comment, and as a compiled
 * Regex, and answers whether a CSV path matches any of them. Add compiles a pattern only after the
 * base list accepts the entry, which keeps the two collections in step. Check hands entry
 * validation to CheckRegex. Read and Write go through the file-based constructor and the inherited
 * Write.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

using Obrinex.Common.RegularExpressions;

namespace Obrinex.Chemometrics.IO.ModelStructure;

// List of regular expressions which are checked against CSV file names during
// model training and validation. If a file name matches one of the regular expressions,
// the file is assumed to represent a validation file for the regarding substance or
// deactivation spectrum. Therefore, the file is not part of the calibration set and
// is not evaluated for substance identification.
public class ValidationExpressionList : IdList
{
    #region public API

    public ValidationExpressionList() : base(null)
    {
    }

    public void MergeList(ValidationExpressionList expression_list, bool force = false)
    {
        this.Merge(expression_list, force);
    }

    public override bool Add(string entry, string comment, bool force = false)
    {
        var was_added = base.Add(entry, comment, force);
        if (!was_added)
        {
            return false;
        }

        this.Regexs.Add(new Regex(entry));
        return true;
    }

    public bool Contains(string csv_filename)
    {
        return this.Contains(csv_filename, out _);
    }

    public bool Contains(string csv_filename, out string? message)
    {
        message = null;

        var spectrum_mandatory_id        = string.Empty;
        var spectrum_extended_expression = string.Empty;

        // Example: for /d/X1_02_03.csv the key is X1_02_03 and the file name is X1_02_03.csv; if
        // the key has the spectrum-id form, the mandatory id becomes X1 and the extended
        // expression X1_02.
        var key       = Path.GetFileNameWithoutExtension(csv_filename);
        var file_name = Path.GetFileName(csv_filename);

        if (this.SpectrumIdExpression.Match(key).Success)
        {
            var split = key.Split('_');
            spectrum_mandatory_id        = split[0];
            spectrum_extended_expression = split[0] + "_" + split[1];
        }

        // Each pattern is tried in turn against the full file name (only when the key is not a
        // spectrum id), then the mandatory id, the extended expression and the key; the first hit
        // wins. Patterns are compiled as entered, so unless a pattern anchors itself, a match on
        // any substring counts.
        foreach (var regex in this.Regexs)
        {
            if (string.IsNullOrEmpty(spectrum_mandatory_id) && regex.Match(file_name).Success)
            {
                // The reported message is the entry's comment, or the pattern text when no comment
                // was stored.
                message = this.Entries[regex.ToString()] ?? regex.ToString();
                return true;
            }

            if (regex.Match(spectrum_mandatory_id).Success)
            {
                message = this.Entries[regex.ToString()] ?? regex.ToString();
                return true;
            }

            if (regex.Match(spectrum_extended_expression).Success)
            {
                message = this.Entries[regex.ToString()] ?? regex.ToString();
                return true;
            }

            if (regex.Match(key).Success)
            {
                message = this.Entries[regex.ToString()] ?? regex.ToString();
                return true;
            }
        }

        return false;
    }

    public static ValidationExpressionList Read(string file_name, bool force = false)
    {
        return new ValidationExpressionList(file_name, force);
    }

    public static void Write(ValidationExpressionList expression_list, string file_name)
    {
        expression_list.Write(file_name);
    }

    #endregion
    #region implementation

    protected ValidationExpressionList(string file, bool force = false, Encoding? encoding = null) : base(file, null, force, encoding)
    {
    }

    protected override void Check(string entry)
    {
        this.CheckRegex(entry);
    }

    #endregion
    #region properties

    private HashSet<Regex> Regexs { get; set; } = new();

    private Regex SpectrumIdExpression { get; set; } = new(GlobalRegex.xComplete(GlobalRegex.SpectrumRegex.SpectrumId));

    #endregion
}
