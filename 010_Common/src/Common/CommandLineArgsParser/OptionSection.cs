/*
 * Finds every enabled option property of a Parser through reflection, validates their names,
 * parses the command line with them and prints them as the aligned "Options:" block of the help
 * menu. The constructor must run SearchArguments before CheckArguments, since every check walks
 * Parameters. Parse sorts the options by priority and lets each one remove its own tokens from the
 * shared list. ShowMenu orders them with MenuComparer instead and lays out three columns through
 * IndentTextWriter.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text;
using System.Linq;
using System.Reflection;

namespace Obrinex.Common.CommandLineArgsParser
{
    public class OptionSection : Section
    {
        public List<IOption>    Parameters   { get; private set; } 
        
        /// <summary>
        /// Empty only when there is neither a description nor any option.
        /// </summary>
        protected override bool IsEmpty
        {
            get
            {
                return base.IsEmpty && Parameters.Count == 0;
            }
        }

        public OptionSection(Parser parser)
        {
            SearchArguments(parser);
            CheckArguments();
            Description = Unix.Catalog.GetString("Options:");
        }

        public void Parse(List<PredefinedOption> args)
        {
            // Sorts Parameters in place; List.Sort is not stable, so options with equal
            // ParsePriority, such as two left at -1, have no fixed relative order.
            Parameters.Sort(new PriorityComparer());
            foreach(IOption arg in Parameters)
            {
                arg.Parse(args);
            }
        }

        public override void ShowMenu()
        {
            if(IsEmpty == true)
            {
                return;
            }
            
            if(string.IsNullOrEmpty(Description) == false)
            {
                Console.WriteLine(Description + "\n");
            }

            // Undocumented options are hidden and also left out of the width calculation below.
            var sorted = Parameters.Where(option => !option.Undocumented).OrderBy(option => option, new MenuComparer()).ToList();

            // start_position_explanations becomes the long-name column and
            // start_position_parameters the explanation column. E.g. with Indent 2, widest short
            // name "-l" (2) and widest "--log FILE" (10), long names start at 2+2+2=6 and
            // explanations at 10+6+2=18.
            int start_position_explanations = 0;
            int start_position_parameters   = 0;
            foreach(IOption option in sorted)
            {
                if(string.IsNullOrEmpty(option.ShortName) == false)
                {
                    start_position_explanations = Math.Max(option.ShortName.Length, start_position_explanations);
                }
                start_position_parameters = Math.Max(option.LongNameWithParameter.Length, start_position_parameters);
            }
            start_position_explanations += IndentTextWriter.Indent;
            start_position_explanations += IndentTextWriter.Indent;

            start_position_parameters += start_position_explanations;
            start_position_parameters += IndentTextWriter.Indent;

            // Each Write moves to a new line when the cursor is past its start column, so every
            // option begins a fresh row after the previous explanation.
            foreach(IOption option in sorted)
            {
                if(string.IsNullOrEmpty(option.ShortName) == false)
                {
                    IndentTextWriter.Write(IndentTextWriter.Indent, option.ShortName);
                }
                IndentTextWriter.Write(start_position_explanations, option.LongNameWithParameter);
                IndentTextWriter.Write(start_position_parameters, option.Explanation);
            }
            
            Console.WriteLine();
            Console.WriteLine();
        }

        protected void CheckArguments()
        {
            // CheckSetNames runs first, so later checks can rely on at least one name being set.
            CheckSetNames();
            CheckLongNames();
            CheckShortNames();
            CheckUniqueNames();
            CheckParamerName();
        }

        void CheckSetNames()
        {
            foreach(IOption arg in Parameters)
            {
                bool short_is_set = string.IsNullOrEmpty(arg.ShortName) == false;
                bool long_is_set  = string.IsNullOrEmpty(arg.LongName)  == false;

                if(short_is_set == false && long_is_set == false)
                {
                    throw new Exception(string.Format(Unix.Catalog.GetString("For property {0}: 'ShortName' and 'LongName' are not set"), arg.Identifier));
                }
            }
        }

        void CheckShortNames()
        {
            // A hyphen plus exactly one letter, digit or '?': -q and -? pass, -ab and --q fail.
            Regex regex = new Regex("^-([a-zA-Z0-9]|\\?){1}$");

            foreach(IOption arg in Parameters)
            {
                if(string.IsNullOrEmpty(arg.ShortName) == false && regex.Match(arg.ShortName).Success == false)
                {
                    throw new Exception(string.Format(Unix.Catalog.GetString("For property {0}: 'ShortName' has invalid format"), arg.Identifier));
                }
            }
        }

        void CheckLongNames()
        {
            // Two hyphens, then lowercase letters and digits in groups joined by single hyphens:
            // --log and --create-auto-completion pass; --Log, --a--b and --log- fail.
            Regex regex = new Regex("^--[a-z0-9]+(-[a-z0-9]+)*$");

            foreach(IOption arg in Parameters)
            {
                if(string.IsNullOrEmpty(arg.LongName) == false && regex.Match(arg.LongName).Success == false)
                {
                    throw new Exception(string.Format(Unix.Catalog.GetString("For property {0}: 'LongName' has invalid format"), arg.Identifier));
                }
            }
        }

        void CheckUniqueNames()
        {
            // Short and long names share one dictionary that maps each name to the Identifier of
            // its first user, for the error text.
            Dictionary<string, string> used_names   = new Dictionary<string, string>();

            foreach(IOption arg in Parameters)
            {
                if(string.IsNullOrEmpty(arg.ShortName) == false)
                {
                    if(used_names.ContainsKey(arg.ShortName) == false)
                    {
                        used_names.Add(arg.ShortName, arg.Identifier);
                    }
                    else
                    {
                        throw new Exception(string.Format(Unix.Catalog.GetString("For property {0}: 'ShortName' is already used by property {1}"), arg.Identifier, used_names[arg.ShortName]));
                    }
                }

                if(string.IsNullOrEmpty(arg.LongName) == false)
                {
                    if(used_names.ContainsKey(arg.LongName) == false)
                    {
                        used_names.Add(arg.LongName, arg.Identifier);
                    }
                    else
                    {
                        throw new Exception(string.Format(Unix.Catalog.GetString("For property {0}: 'LongName' is already used by property {1}"), arg.Identifier, used_names[arg.LongName]));
                    }
                }
            }
        }

        void CheckParamerName()
        {
            // Must start with an ASCII capital, so localized parameter names such as Parser's DIR
            // and FILE texts must begin with A–Z or construction throws.
            Regex regex = new Regex("^[A-Z]+.*$");

            foreach(IOption arg in Parameters)
            {
                if(arg.HasParameter == true)
                {
                    if(string.IsNullOrEmpty(arg.ParameterName) == true)
                    {
                        throw new Exception(string.Format(Unix.Catalog.GetString("For property {0}: 'ShortName' and 'LongName' are not set"), arg.Identifier));
                    }
                    else if(regex.Match(arg.ParameterName).Success == false)
                    {
                        throw new Exception(string.Format(Unix.Catalog.GetString("For property {0}: 'ShortName' and 'LongName' are not set"), arg.Identifier));
                    }
                }
            }
        }

        void CheckExplanations()
        {
            foreach(IOption arg in Parameters)
            {
                if(string.IsNullOrEmpty(arg.Explanation) == true)
                {
                    throw new Exception(string.Format(Unix.Catalog.GetString("For property {0}: 'ShortName' and 'LongName' are not set"), arg.Identifier));
                }
            }
        }

        void SearchArguments(Parser parser)
        {
            // Collection happens once per instance; Parameters is null until then.
            if(Parameters == null)
            {
                Parameters = new List<IOption>();

                // NonPublic lets protected option properties such as HelpOption and Version be
                // found alongside public ones.
                PropertyInfo[] properties = parser.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

                foreach(PropertyInfo property in properties)
                {
                    if(property.PropertyType.GetInterface(typeof(IOption).ToString()) != null) // Interface must be tested by string 
                    {
                        IOption arg = (IOption)property.GetValue(parser, null);
                        // Every option property must be assigned before OptionSection is built;
                        // Parser does this by calling InitPredefinedOptions and InitializeOptions
                        // first.
                        if(arg == null)
                        {
                            throw new NullReferenceException(string.Format(Unix.Catalog.GetString("Argument {0} is not set."), property.Name));
                        }

                        // Disabled options are neither validated, parsed nor shown, so their
                        // tokens later count as unknown options if they start with '-'.
                        if(arg.Disabled == false)
                        {
                            // The property name becomes the Identifier used in validation
                            // messages.
                            arg.Identifier = property.Name;
                            Parameters.Add(arg);
                        }
                    }
                }
            }
        }
    }
}
