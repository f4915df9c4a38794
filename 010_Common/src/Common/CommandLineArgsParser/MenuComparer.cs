/*
 * Orders options for the help menu alphabetically, ignoring case. It uses the short name, or the
 * long name when the short name is missing or is the help switch "-?", so help sorts under
 * "--help".
 */
using System;
using System.Collections.Generic;

namespace Obrinex.Common.CommandLineArgsParser
{
    public class MenuComparer : IComparer<IOption>
    {
        public int Compare(IOption x, IOption y)
        {
            if(x != null && y != null)
            {
                string x_smallest_name = x.ShortName;
                if(string.IsNullOrEmpty(x_smallest_name) || x_smallest_name== Parser.SHORT_HELP_OPTION)
                {
                    x_smallest_name = x.LongName;
                }
                
                string y_smallest_name = y.ShortName;
                if(string.IsNullOrEmpty(y_smallest_name) || y_smallest_name == Parser.SHORT_HELP_OPTION)
                {
                    y_smallest_name = y.LongName;
                }
                
                return string.Compare(x_smallest_name.ToLower(), y_smallest_name.ToLower(), StringComparison.InvariantCulture);
            }
            
            return x.ParsePriority.CompareTo(y.ParsePriority);
        }
    }
}
