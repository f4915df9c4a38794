/*
 * Normalizes text before matching so that spelling differences in case, German umlauts, sharp s,
 * spaces and punctuation do not affect exclusion. Both the configured bounds and each tested value
 * go through PrepareValue, so the base comparison always sees the same folded form.
 */
using System;
using System.Collections.Generic;

namespace Obrinex.Chemometrics.IO.ApoIdent.CSpectraFilter
{
    public class ExcludeStringCondition : ExcludeCondition<String>
    {

        public ExcludeStringCondition(String condition) : base(condition, true)
        {
        }
        
        public override Boolean Exclude(String value)
        {
            
            // The tested value is folded here because ParseValues folded the bounds; without this,
            // "Müller" would not match a bound written as "mueller".
            value = PrepareValue(value);
            return base.Exclude(value);
        }

        protected override void ParseValues(List<String> values)
        {
            // Modifies the list in place, so the caller's list holds the folded strings
            // afterwards; an empty list makes values[0] throw.
            for (Int32 i = 0; i < values.Count; i++)
            {
                values[i] = PrepareValue(values[i]);
            }
            StartValue = values[0];
            if (values.Count == 2)
            {
                EndValue = values[1];
            }            
            
        }

        /// <summary>
        /// For example, "Müller-Co. 2" becomes "muellerco2": lowercase first, then umlauts and ß
        /// become two letters, then everything outside a-z and 0-9 is dropped; null becomes the
        /// empty string.
        /// </summary>
        protected String PrepareValue(String value)
        {
            value = (value ?? String.Empty).ToLower();
            value = value.Replace("ä", "ae");
            value = value.Replace("ü", "ue");
            value = value.Replace("ö", "oe");
            value = value.Replace("ß", "ss");

            String temp = String.Empty;
            foreach (Char c in value)
            {
                if (AllowedChars.Contains(c))
                    temp += c;
            }

            return temp;

        }


        HashSet<Char> allowed_values = null;
        /// <summary>
        /// Built on first use and reused afterwards; holds the 26 lowercase letters and 10 digits.
        /// </summary>
        private HashSet<Char> AllowedChars
        {
            get
            {
                if (allowed_values == null)
                {
                    allowed_values = new HashSet<char>();
                    for (Char c = 'a'; c <= 'z'; ++c)
                    {
                        allowed_values.Add(c);
                    }
                    for (Char c = '0'; c <= '9'; ++c)
                    {
                        allowed_values.Add(c);
                    }
                }

                return allowed_values;
            }
        }
    }
}
