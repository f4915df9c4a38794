/*
 * Models a command-line option. Option<T> holds the names, help text, parse priority and a
 * ParameterHandler delegate that turns raw values into a typed Value; Option is the flag form with
 * no parameter. Parse consumes every occurrence of the option from a shared token list, then
 * passes all collected values and the occurrence count to the handler. Removing those tokens means
 * later options and the final leftover check see only what remains. PredefinedOption is one token
 * as prepared by Parser, flagged when it came from bundled short switches.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Obrinex.Common.CommandLineArgsParser
{
    public class Option: Option<object>
    {
        public Option()
        {
            HasParameter = false;
        }
    }

    public class Option<T> : IOption
    {
        public string                  ShortName                  { get; set; }
        public string                  LongName                   { get; set; }
        public string                  ParameterName              { get; set; }
        public string                  Explanation                { get; set; }
        /// <summary>
        /// Options parse in ascending order, so the default -1 runs after Parser's built-in
        /// options, whose priorities are near int.MinValue.
        /// </summary>
        public int                     ParsePriority              { get; set; } = -1;
        public ParameterHandler        Parser                     { get; set; }
        public bool                    CloseProgramAfterParsing   { get; set; }
        public string                  LongNameWithParameter
        {
            get
            {
                if(string.IsNullOrEmpty(ParameterName) == false)
                {
                    return LongName + " " + ParameterName;
                }
                return LongName;
            }
        }
        public bool                    Undocumented { get; set; }
        public string                  Identifier   { get; set; }
        
        public bool HasParameter { get; set; } = true;
        
        public bool Disabled { get; set; }
        
        public T Value { get; set; }
        
        /// <summary>
        /// Lets an option stand wherever a T is expected, yielding its parsed Value.
        /// </summary>
        public static implicit operator T(Option<T> arg)
        {
            return arg.Value;
        }
        
        /// <summary>
        /// Statics are per closed generic type, and Parse always exits with
        /// Option&lt;object&gt;.ExitCode, which Option.ExitCode also names.
        /// </summary>
        public static int ExitCode { get; set; } = 0;
        
        public List<string> PredefinedValues { get; set; } = new List<string>();
        
        public void Parse(List<PredefinedOption> args)
        {
            List<string> option_values  = new List<string>();
            List<int>    option_indices = new List<int>();
            string       option_name    = null;

            // Example with HasParameter: the tokens -l a.log --log "b, c" x give indices 0,1,2,3,
            // values a.log, b and c, and two calls; after removal only x remains.
            for(int i = 0 ; i < args.Count ; ++i)
            {
                if(args[i].Value == ShortName || args[i].Value == LongName)
                {
                    // The option is the last token but needs a parameter.
                    if(i >= args.Count - 1 && HasParameter == true)
                    {
                        throw new ArgumentException(string.Format(Unix.Catalog.GetString("Option {0} has no parameter."), args[i].Value));
                    }                    
                    else if(args[i].NoParametersAllowed == true && HasParameter == true)
                    {
                        throw new ArgumentException(string.Format(Unix.Catalog.GetString("Option {0} requires a parameter and may not be combined with other options ('{1}')."), args[i].Value, args[i].Violation));
                    }

                    option_indices.Add(i);
                    option_name = args[i].Value;

                    if(HasParameter == true)
                    {
                        // The parameter is the next token; stepping past it with ++i keeps it from
                        // being matched as an option name.
                        option_indices.Add(++i);

                        // A following token that begins with '-' is treated as another option, so
                        // such values cannot be passed as parameters.
                        if(args[i].Value.StartsWith("-", StringComparison.InvariantCulture) == true)
                        {
                            throw new ArgumentException(string.Format(Unix.Catalog.GetString("Option {0} has invalid parameter {1}."), option_name, args[i].Value));
                        }

                        // One parameter may hold a comma-separated list; empty entries are dropped
                        // before trimming.
                        string[] values = args[i].Value.Split(new[]{','}, StringSplitOptions.RemoveEmptyEntries);
                        for(int j = 0 ; j < values.Length ; ++j)
                        {
                            values[j] = values[j].Trim();
                        }

                        option_values.AddRange(values);
                    }
                    else
                    {
                        // A null keeps one value per occurrence for flags.
                        option_values.Add(null);
                    }
                }
            }

            if(string.IsNullOrEmpty(option_name) == false)
            {
                int number_of_calls = HasParameter ? option_indices.Count / 2 : option_indices.Count;

                // Removing from the highest index down keeps the remaining indices valid.
                option_indices.Reverse();
                foreach(int index in option_indices)
                {
                    args.RemoveAt(index);
                }
                
                try
                {
                    // Any handler failure, including a failed cast of its result to T, is
                    // rewrapped with the option name.
                    Value = (T)Parser(option_values, GetValueType(), number_of_calls);
                }
                catch (Exception ex)
                {
                    throw new ArgumentException(string.Format(Unix.Catalog.GetString("Cannot parse option {0}: {1}"), option_name, ex.Message), ex);
                }

                // Exits during parsing, before options of later priority and the unknown-option
                // check run.
                if(CloseProgramAfterParsing == true)
                {
                    Environment.Exit(Option<object>.ExitCode);
                }
            }
        }

        Type GetValueType()
        {
            // Returns the declared type of Value, i.e. T (object for Option), which handlers such
            // as EnumParser need.
            PropertyInfo[] properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            foreach(PropertyInfo property in properties)
            {
                if(property.Name == nameof(Value))
                {
                    return property.PropertyType;
                }
            }
            
            return null;
        }
        
        public void AddEnumerationToPredefinedValues(Type type)
        {
            // The enum names become completion candidates in the bash script.
            PredefinedValues.AddRange(Enum.GetNames(type));
        }
    }

    public class PredefinedOption
    {
        public string Value                  { get; set; }
        public bool   NoParametersAllowed    { get; set; }
        public string Violation              { get; set; }
    }
}
