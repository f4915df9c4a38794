/*
 * Orders id strings for sorted id lists: null counts as empty, length is compared before content,
 * and ties go to the string without a sample insert. Example: when neither has a sample insert, B2
 * sorts before A10 because it is shorter.
 */
using System;
using System.Collections.Generic;
using Obrinex.Spectroscopy;

namespace Obrinex.Chemometrics.IO.ModelStructure;

public class SampleIdComparer : IComparer<string>
{
    #region public API

    public int Compare(string x, string y)
    {
        //
        // Comparisons are done pairwise. Priorities:
        //
        // 1. shorter strings first
        // 2. compare strings alphabetically
        // 3. strings without sample insert first
        //

        x ??= string.Empty;
        y ??= string.Empty;

        var x_is_sample_insert = SpectrumId.IsSampleInsert(x);
        var y_is_sample_insert = SpectrumId.IsSampleInsert(y);

        // Length and text are compared after the sample insert is removed, so an id and its insert
        // variant differ only by the final rule.
        x = SpectrumId.RemoveSampleInsert(x);
        y = SpectrumId.RemoveSampleInsert(y);

        // shorter strings first
        if (x.Length < y.Length)
        {
            return -1;
        }

        if (x.Length > y.Length)
        {
            return 1;
        }

        var comparison = string.Compare(x, y, StringComparison.InvariantCulture);
        if (comparison != 0)
        {
            return comparison;
        }

        if (x_is_sample_insert && !y_is_sample_insert)
        {
            return 1;
        }

        if (!x_is_sample_insert && y_is_sample_insert)
        {
            return -1;
        }

        return 0;
    }

    #endregion
}
