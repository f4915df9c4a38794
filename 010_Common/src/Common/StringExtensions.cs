/*
 * Extension methods that clean text and return new strings. xRemoveDiacritics decomposes the text,
 * drops the accent marks and recomposes it. xRemoveControlChars keeps every character except
 * control characters.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Obrinex.Common
{
    public static class StringExtensions
    {
        /// <summary>
        /// Removes accents and other combining marks ("é" becomes "e").
        /// </summary>
        public static string xRemoveDiacritics(this string text)
        {
            // FormD splits a precomposed letter into a base letter plus combining marks, so "é"
            // becomes "e" followed by U+0301 and the mark can be dropped on its own.
            string decomposed = text.Normalize(NormalizationForm.FormD);
            var    builder    = new StringBuilder(decomposed.Length);

            foreach (char c in decomposed)
            {
                // Only NonSpacingMark is dropped; spacing and enclosing marks are kept.
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    builder.Append(c);
                }
            }

            // FormC puts back together what FormD split but the loop kept, such as Hangul
            // syllables that were broken into jamo.
            return builder.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Removes control characters (carriage returns, tabs, ...).
        /// </summary>
        public static string xRemoveControlChars(this string text)
        {
            // char.IsControl matches C0 and C1 controls such as \r, \n and \t; spaces and other
            // whitespace stay.
            return new string(text.Where(c => !char.IsControl(c)).ToArray());
        }
    }
}
