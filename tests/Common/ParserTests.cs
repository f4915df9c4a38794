/*
 * Checks the command-line parser through two small Parser subclasses. ToolArgs adds three options
 * to the base parser's quiet, debug and log-file options. BadNameArgs has one option whose names
 * come from static fields, so each theory case can set them before construction. Parsing happens
 * during construction, so every failure shows up as an exception from new. ToolArgs records the
 * order in which its option parsers run in a shared static list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Obrinex.Common.CommandLineArgsParser;
using Obrinex.Common.HelpPrinter;
using Xunit;

namespace Obrinex.Tests.Common
{
    /// <summary>A program's argument parser, as ServerArgs and ArgsTemplate derive from Parser.</summary>
    class ToolArgs : Parser
    {
        /// <summary>
        /// Shared across instances and tests, so every access is locked and the priority test
        /// clears the list first.
        /// </summary>
        public static readonly List<string> ParseOrder = new List<string>();

        public ToolArgs(string[] args, string program_name = "test-tool") : base(program_name, args) { }

        public Option<bool>   Verbose { get; set; }
        public Option<int>    Number  { get; set; }
        public Option<string> Name    { get; set; }

        protected override void InitializeOptions()
        {
            // Priority 2 makes Verbose parse after Number, which has priority 1.
            Verbose = new Option<bool>   { ShortName = "-v", LongName = "--verbose", HasParameter = false, Explanation = "Be verbose", Parser = Record(StandardParser.SwitchOn, "verbose"), ParsePriority = 2 };
            Number  = new Option<int>    { ShortName = "-n", LongName = "--number", ParameterName = "N", Explanation = "A number", Parser = Record(StandardParser.Int32Parser, "number"), ParsePriority = 1 };
            // Joins all values from all calls with + and appends the number of calls.
            Name    = new Option<string> { LongName = "--name", ParameterName = "NAME", Explanation = "A name", Parser = (values, type, calls) => string.Join("+", values) + "/" + calls };
        }

        protected override void InitializeSections() { }

        /// <summary>
        /// Wraps a parser so that each call first records the option's name and then delegates to
        /// the wrapped parser.
        /// </summary>
        static ParameterHandler Record(ParameterHandler handler, string name)
            => (values, type, calls) => { lock (ParseOrder) ParseOrder.Add(name); return handler(values, type, calls); };
    }

    class BadNameArgs : Parser
    {
        public BadNameArgs() : base("test-tool", new string[0]) { }

        /// <summary>
        /// Read while the object is being constructed, so they are set beforehand as statics.
        /// </summary>
        public static string LongName;
        public static string ShortName;

        public Option<bool> Flag { get; set; }

        protected override void InitializeOptions()
        {
            Flag = new Option<bool> { ShortName = ShortName, LongName = LongName, HasParameter = false, Parser = StandardParser.SwitchOn };
        }

        protected override void InitializeSections() { }
    }

    [Collection("Parser")]
    public class ParserTests
    {
        [Fact]
        public void ParsesOptionsAndKeepsTrailingParameters()
        {
            // -q, --debug and -l belong to the base parser; input.csv comes after the options and
            // is left unhandled.
            var args = new ToolArgs(new[] { "-q", "--debug", "-l", "run.log", "--number", "7", "--name", "a,b", "--name", "c", "input.csv" });

            Assert.True(args.Quiet);
            Assert.True(args.Debug);
            // The log file is stored as a full path.
            Assert.Equal(Path.GetFullPath("run.log"), (string)args.LogFile);
            Assert.Equal(7, (int)args.Number);
            Assert.Equal("a+b+c/2", (string)args.Name);   // values split at commas, number of calls counted
            Assert.False(args.Verbose);
            Assert.Equal(new[] { "input.csv" }, args.UnhandledArgs);
        }

        [Fact]
        public void BundledShortFlagsAreSplitButMayNotTakeAParameter()
        {
            // -qv is split into -q and -v.
            var args = new ToolArgs(new[] { "-qv" });
            Assert.True(args.Quiet);
            Assert.True(args.Verbose);

            // -vn bundles -n, which needs a parameter, so it is refused, and the error names the
            // whole bundle.
            var error = Assert.Throws<ArgumentException>(() => new ToolArgs(new[] { "-vn", "5" }));
            Assert.Contains("-vn", error.Message);
        }

        [Fact]
        public void OptionsAreParsedInTheOrderOfTheirPriority()
        {
            lock (ToolArgs.ParseOrder) ToolArgs.ParseOrder.Clear();
            new ToolArgs(new[] { "--verbose", "-n", "1" });
            // Number runs first even though it comes second on the command line.
            Assert.Equal(new[] { "number", "verbose" }, ToolArgs.ParseOrder);
        }

        [Theory]
        [InlineData("--unknown")]              // unknown option
        [InlineData("-x")]                     // unknown short option
        [InlineData("--number")]               // parameter missing at the end
        [InlineData("--number", "-v")]         // an option where the parameter should be
        [InlineData("--number", "seven")]      // the option's parser refuses the value
        [InlineData("input.csv", "--verbose")] // parameters must follow the options
        [InlineData("--log", "/")]             // the log file is a directory
        public void RefusesBadCalls(params string[] call)
        {
            Assert.Throws<ArgumentException>(() => new ToolArgs(call));
        }

        [Theory]
        [InlineData("--Flag", null)]           // long names are lower case
        [InlineData("-flag", null)]            // long names start with --
        [InlineData("--flag", "-ab")]          // short names are one character
        [InlineData("--quiet", null)]          // taken by a built-in option
        [InlineData(null, "-q")]
        [InlineData(null, null)]               // no name at all
        public void RefusesBadOptionNames(string long_name, string short_name)
        {
            // Sets the names that BadNameArgs reads while it is being constructed.
            BadNameArgs.LongName  = long_name;
            BadNameArgs.ShortName = short_name;
            Assert.ThrowsAny<Exception>(() => new BadNameArgs());
        }

        [Fact]
        public void RefusesBadProgramNames()
        {
            // A program name with capitals and an underscore is refused, while test-tool is
            // accepted in the other tests.
            Assert.ThrowsAny<Exception>(() => new ToolArgs(new string[0], "Test_Tool"));
        }
    }

    public class HelpPrinterTests
    {
        [Fact]
        public void WritesAndRemovesABashCompletionFile()
        {
            var help = new HelpPrinter("sgs-tool");
            help.Paragraphs.Add(new Paragraph
            {
                Header  = "Options:",
                Options = { new OptionEntry { LongOption = "--serial", Parameter = "SERIAL" }, new OptionEntry { ShortOption = "-q", LongOption = "--quiet" } },
            });
            var file = Path.Combine(Directory.CreateTempSubdirectory("completion").FullName, "sgs-tool");

            HelpPrinter.CreateAutoCompletionFile(help, file);
            var script = File.ReadAllText(file);
            // The long options are offered as completion words, in the order they were listed.
            Assert.Contains("compgen -W \"--serial --quiet\"", script);
            // Filename completion is the fallback, through a function named after the program with
            // a leading underscore.
            Assert.Contains("complete -o filenames -F _sgs-tool sgs-tool", script);

            HelpPrinter.RemoveAutoCompletionFile(help, file);
            Assert.False(File.Exists(file));
        }
    }
}
