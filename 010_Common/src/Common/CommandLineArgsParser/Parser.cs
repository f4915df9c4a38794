/*
 * Abstract base for a program's command-line handling: a derived class declares Option properties
 * and help sections, and the constructor does all the work in a fixed order. It expands the raw
 * arguments into tokens and creates the built-in and derived options. OptionSection then collects
 * those options through reflection and parses them by priority. Whatever tokens remain must be
 * operands placed after every option. Built-in options cover help, version, completion-script
 * creation, debug, quiet and a log file; the help, version and completion handlers produce output
 * and then make Option.Parse exit.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace Obrinex.Common.CommandLineArgsParser
{
    public abstract class Parser
    {
        public const string SHORT_HELP_OPTION = "-?";
        public const string LONG_HELP_OPTION  = "--help";
        /// <summary>
        /// Static, so the last constructed parser sets it; AutoCompletion reads it for both the
        /// script and its file name.
        /// </summary>
        public static string ProgramName { get; private set; }

        protected          TextSection               ProgramCallSection          { get; set; }
        public             OptionSection             OptionSection               { get; protected set; }
        protected          TextSection               ExampleSection              { get; set; }

        protected          Option                    HelpOption                  { get; set; }
        public             Option<string>            AutoCompletionDir           { get; private set; }
        public             Option<bool>              Debug                       { get; private set; }
        protected          Option                    Version                     { get; set; }
        public             Option<bool>              Quiet                       { get; private set; }
        public             Option<string>            LogFile                     { get; private set; }

        public             List<string>              AllArgs        { get; private set; }
        /// <summary>
        /// Tokens not yet consumed; each option removes its own during parsing.
        /// </summary>
        List<PredefinedOption>    PredefinedArgs { get; set; }
        public             List<string>              UnhandledArgs  { get; private set; }

        protected abstract void      InitializeSections();
        protected abstract void      InitializeOptions();

        protected Parser(string program_name, string[] args)
        {
            ProgramName = program_name;

            CheckProgramName();

            AllArgs        = new List<string>(args);
            PredefinedArgs = new List<PredefinedOption>();
            UnhandledArgs  = new List<string>();

            PrepareArgs();

            // Both option sets must exist before OptionSection is constructed, because its
            // reflection scan throws on any unset option property.
            InitPredefinedOptions();
            InitializeOptions();

            ProgramCallSection = new TextSection();
            OptionSection      = new OptionSection(this);
            ExampleSection     = new TextSection();
            // Runs after the three sections exist, so a derived class can fill in their
            // descriptions.
            InitializeSections();

            // Help, version and completion exit inside this call, so the checks below never run
            // for them and extra unknown options go unreported.
            OptionSection.Parse(PredefinedArgs);

            CheckUnhandledArgs();
            CheckOrderUnhandledArgs();
        }

        void CheckProgramName()
        {
            // Lowercase letters, then hyphen-joined groups of lowercase letters and digits:
            // my-tool2 passes, MyTool and my_tool fail.
            Regex regex = new Regex("^[a-z]+(-[a-z0-9]+)*$");

            if(!regex.Match(ProgramName).Success)
            {
                throw new Exception(string.Format(Obrinex.Unix.Catalog.GetString("Program name '{0}' in invalid format."), ProgramName));
            }
        }

        void PrepareArgs()
        {
            foreach(string arg in AllArgs)
            {
                // A single-hyphen token longer than two characters is a bundle of short switches:
                // -ql becomes -q and -l, each marked NoParametersAllowed, with -ql kept as
                // Violation. Long options and two-character tokens such as -q pass through
                // unchanged.
                if(arg.StartsWith("-", StringComparison.InvariantCulture) && !arg.StartsWith("--", StringComparison.InvariantCulture) && arg.Length > 2)
                {
                    for(int i = 1 ; i < arg.Length ; ++i)
                    {
                        PredefinedOption predefined_arg = new PredefinedOption()
                        {
                            Value = "-" + arg[i],
                            NoParametersAllowed = true,
                            Violation = arg
                        };
                        PredefinedArgs.Add(predefined_arg);
                    }
                }
                else
                {
                    PredefinedOption predefined_arg = new PredefinedOption()
                    {
                        Value = arg,
                    };
                    PredefinedArgs.Add(predefined_arg);
                }
            }
        }

        void CheckUnhandledArgs()
        {
            foreach(PredefinedOption arg in PredefinedArgs)
            {
                // A leftover that starts with '-' matched no option.
                if(arg.Value.StartsWith("-", StringComparison.InvariantCulture))
                {
                    throw new ArgumentException(string.Format(Unix.Catalog.GetString("Unknown option: {0}"), arg.Value));
                }
                UnhandledArgs.Add(arg.Value);
            }
        }

        void CheckOrderUnhandledArgs()
        {
            for(int i = 0 ; i < UnhandledArgs.Count ; ++i)
            {
                // Leftovers must be the tail of AllArgs. E.g. AllArgs -q in.txt out.txt leave
                // in.txt out.txt, and 3-2+0=1 and 3-2+1=2 point at the same values. AllArgs in.txt
                // -q leave in.txt, which is compared with AllArgs[1], "-q", so it throws.
                int handled_arg_index = AllArgs.Count - UnhandledArgs.Count + i;
                if(UnhandledArgs[i] != AllArgs[handled_arg_index])
                {
                    throw new ArgumentException(Unix.Catalog.GetString("Invalid program call. Pass first options and then parameters."));
                }
            }
        }

        
        void InitPredefinedOptions()
        {
            // Priorities counting up from int.MinValue fix the parse order: help, version,
            // completion, debug, quiet (LogFile minus one), then log file. Derived options default
            // to -1 and follow.
            HelpOption = new Option()
            {
                Explanation              = "Show help options",
                ShortName                = SHORT_HELP_OPTION,
                LongName                 = LONG_HELP_OPTION,
                CloseProgramAfterParsing = true,
                ParsePriority            = int.MinValue,
                Parser                   = ShowMenuParser,
            };

            Version = new Option()
            {
                Explanation              = Unix.Catalog.GetString("Show the version number of the program"),
                LongName                 = "--version",
                CloseProgramAfterParsing = true,
                ParsePriority            = int.MinValue + 1,
                Parser                   = ShowVersionParser,
            };

            // Undocumented, so hidden from the menu and from the completion script.
            AutoCompletionDir = new Option<string>()
            {
                Explanation              = Unix.Catalog.GetString("Create an auto-completion file in given DIR"),
                LongName                 = "--create-auto-completion",
                ParameterName            = Unix.Catalog.GetString("DIR"),
                CloseProgramAfterParsing = true,
                ParsePriority            = int.MinValue + 2,
                Parser                   = CreateAutoCompletionFile,
                Undocumented             = true,
            };

            Debug = new Option<bool>()
            {
                Explanation      = Unix.Catalog.GetString("Show debug information"),
                LongName         = "--debug",
                HasParameter     = false,
                ParsePriority    = int.MinValue + 3,
                Parser           = StandardParser.SwitchOn
            };

            LogFile = new Option<string>()
            {
                Explanation       = Unix.Catalog.GetString("Write logging information in FILE"),
                ShortName         = "-l",
                LongName          = "--log",
                ParameterName     = Unix.Catalog.GetString("FILE"),
                ParsePriority     = int.MinValue + 5,
                Parser            = StandardParser.FileStringParser
            };

            Quiet = new Option<bool>()
            {
                Explanation  = Unix.Catalog.GetString("Disable console output"),
                ShortName    = "-q",
                LongName     = "--quiet",
                HasParameter = false,
                Parser       = StandardParser.SwitchOn,
                ParsePriority = LogFile.ParsePriority -1,
            };        
        }

        public virtual void ShowMenu()
        {
            // The handler ignores its arguments, so placeholders are passed.
            ShowMenuParser(null, null, 1);
        }
        
        object ShowMenuParser(List<string> values, Type type, int number_of_calls)
        {
            ProgramCallSection.ShowMenu();
            OptionSection.ShowMenu();
            ExampleSection.ShowMenu();

            return null;
        }

        object CreateAutoCompletionFile(List<string> values, Type type, int number_of_calls)
        {
            // Uses the last DIR if the option is repeated. The file lists every option, because
            // OptionSection collected them all before parsing began.
            string dir_path = values[values.Count - 1];
            AutoCompletion.CreateAutoCompletionFile(this, dir_path);

            // Returned so it becomes AutoCompletionDir.Value before the process exits.
            return dir_path;
        }

        object ShowVersionParser(List<string> values, Type type, int number_of_calls)
        {
            // Prints the entry assembly's display name, which includes its version.
            Console.WriteLine(System.Reflection.Assembly.GetEntryAssembly().GetName().ToString());
            return null;
        }

        protected void ThrowParameterException(string parameter_name, bool missing)
        {
            string invalid_param = string.Format(Unix.Catalog.GetString("Invalid parameter for {0}."), parameter_name);
            string has_no_param  = string.Format(Unix.Catalog.GetString("Missing parameter {0}."), parameter_name);

            // Always throws; missing picks the missing-parameter message over the
            // invalid-parameter one.
            throw new Exception(missing ? has_no_param : invalid_param);
        }

        public static string CopyRight(int start_year)
        {
            int current_year = DateTime.Now.Year;

            string rv = string.Format("Copyright © Obrinex GmbH, {0}", start_year);

            // A span to the current year is appended only when the start year differs from it.
            if(start_year != current_year)
            {
                rv += "-" + current_year.ToString();
            }

            return rv;
        }
    }
}
