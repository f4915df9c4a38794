/*
 * Two source-generated patterns for raw-text parsing: one matches "##" at any line start after at
 * most one space, the other matches "$$" through the end of its line.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using static Obrinex.Spectroscopy.I18N;

namespace Obrinex.Spectroscopy
{
    public partial class Regex1
    {
        [GeneratedRegex(@"^ {0,1}\#\#", RegexOptions.Multiline)]
        private static partial Regex OneHashAtLineStart();

        public static Regex Regex = OneHashAtLineStart();
    }

    public partial class Regex2
    {
        [GeneratedRegex(@"\$\$.*")]
        private static partial Regex DoubleDollarToEoL();

        public static Regex Regex = DoubleDollarToEoL();
    }
}
