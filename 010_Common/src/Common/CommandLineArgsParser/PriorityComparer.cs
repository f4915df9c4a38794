/*
 * Orders options by ascending ParsePriority; OptionSection.Parse sorts with it, so lower values
 * parse first.
 */
using System.Collections.Generic;

namespace Obrinex.Common.CommandLineArgsParser
{
    public class PriorityComparer : IComparer<IOption>
    {
        public int Compare(IOption x, IOption y)
        {
            return x.ParsePriority.CompareTo(y.ParsePriority);
        }
    }
}
