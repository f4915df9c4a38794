/*
 * Generates a bash completion script for the program. It reads a template embedded in the
 * executing assembly and substitutes three things into it: the program name, a space-separated
 * list of documented option names, and a block of bash tests that offer predefined values. The
 * result is written to a file named after the program inside the given directory. GetArgs and
 * GetPredefinedValues both walk the options collected by the parser's OptionSection and skip
 * Undocumented ones, so hidden options are neither completed nor offered values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Reflection;

namespace Obrinex.Common.CommandLineArgsParser
{
    public static class AutoCompletion
    {
        const string PROGRAM_NAME_PLACE_HOLDER       = "PROGRAM_NAME";
        
        const string ALL_ARGS_PLACE_HOLDER           = "ALL_ARGS";
        const string PRE_DEFINED_VALUES_PLACE_HOLDER = "PRE_DEFINED_VALUES";
        

        public static void CreateAutoCompletionFile(Parser parser, string dir_path)
        {
            Console.WriteLine("Creating auto completion file...");
            
            // Also creates missing parent directories and does nothing if the directory exists, so
            // the writer below gets a valid path.
            Directory.CreateDirectory(dir_path);
            
            // Both template and output use ASCII, so non-ASCII characters in predefined values do
            // not survive.
            using(StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("auto_completion_template.txt"), Encoding.ASCII))
            {
                string                  txt    = reader.ReadToEnd();
                string                  all_args = GetArgs(parser.OptionSection.Parameters);
                string                  values   = GetPredefinedValues(parser.OptionSection.Parameters);
                
                // Parser limits ProgramName to lowercase letters, digits and hyphens, so
                // substituting it first cannot introduce either uppercase placeholder.
                txt = txt.Replace(PROGRAM_NAME_PLACE_HOLDER, Parser.ProgramName);
                
                txt = txt.Replace(ALL_ARGS_PLACE_HOLDER, all_args);
                txt = txt.Replace(PRE_DEFINED_VALUES_PLACE_HOLDER, values);
                
                using(StreamWriter writer = new StreamWriter(Path.Combine(dir_path, Parser.ProgramName), false, Encoding.ASCII))
                {
                    writer.Write(txt);

                    Console.WriteLine("Done.");
                }
            }
        }
        
        
        /// <summary>
        /// Collects each documented option's long name and then its short name, skipping empty
        /// ones, joined by single spaces; e.g. --log/-l and --quiet/-q give "--log -l --quiet -q".
        /// </summary>
        static string GetArgs(List<IOption> items)
        {
            List<string>        arg_names = new List<string>();
            List<IOption>.Enumerator iter      = items.GetEnumerator();
            
            while(iter.MoveNext() == true)
            {
                if(iter.Current.Undocumented == true)
                {
                    continue;
                }
                
                if(string.IsNullOrEmpty(iter.Current.LongName) == false)
                {   
                    arg_names.Add(iter.Current.LongName);
                }
                
                if(string.IsNullOrEmpty(iter.Current.ShortName) == false)
                {
                    arg_names.Add(iter.Current.ShortName);
                }
            }
            
            return string.Join(" ", arg_names.ToArray());
        }
        
        
        /// <summary>
        /// Builds one bash if-block per documented option that has predefined values. When the
        /// previous word equals one of the option's names, compgen fills COMPREPLY from those
        /// values and the function returns. E.g. --mode/-m with fast and slow yields a test for
        /// "--mode" joined by || to a test for "-m", then a compgen line with "fast slow", return 0
        /// and fi.
        /// </summary>
        static string GetPredefinedValues(List<IOption> items)
        {
            string                  txt  = string.Empty;
            List<IOption>.Enumerator iter = items.GetEnumerator();

            while(iter.MoveNext() == true)
            {
                if(iter.Current.PredefinedValues.Count == 0 || iter.Current.Undocumented == true)
                {
                    continue;
                }

                bool long_name_set = string.IsNullOrEmpty(iter.Current.LongName) == false;

                if(long_name_set == true)
                {
                    txt += string.Format("    if [[  \"$prev\" == \"{0}\" ]]", iter.Current.LongName);
                }

                // The opener depends on which names exist: long only closes with "; then", short
                // only opens its own if, and both join with "||".
                if(string.IsNullOrEmpty(iter.Current.ShortName))
                {
                    txt += " ; then\n";
                }
                else
                {
                    if(long_name_set == false)
                    {
                        txt += string.Format("    if [[  \"$prev\" == \"{0}\" ]] ; then\n", iter.Current.ShortName);
                    }
                    else
                    {
                        txt += string.Format(" || [[  \"$prev\" == \"{0}\" ]] ; then\n", iter.Current.ShortName);
                    }
                }

                txt += string.Format("        COMPREPLY=( $( compgen -W \"{0}\" -- \"$cur\" ) )\n", string.Join(" ", iter.Current.PredefinedValues.ToArray()));
                txt += "        return 0\n";
                txt += "    fi\n\n";
            }

            return txt;
        }
    }
}
