/*
 * Entry point of the quantifier compiler. It sets the process name and starts translations, parses
 * the arguments into QuantifierADBArgs, then runs QuantifierModuleCompiler.Run. The process exits
 * with 0, or with 1 if the run threw.
 */
using System;
using Obrinex.AnalysisModule.Quantification;
using Obrinex.Common.CommandLineArgsParser;
using Obrinex.Common.I18n;
using Obrinex.Unix;

namespace Obrinex.QuantifierCompiler
{
    public class MainClass
    {
        [STAThread]
        public static void Main(string[] args)
        {
            string program_name = "quantifiercompiler";

            Unix.Process.SetName(program_name);
            I18NCreator.Init("Obrinex", false);

            QuantifierADBArgs parser = null;

            try {
                parser = new QuantifierADBArgs(program_name, args);
            } catch (Exception e) {
                Console.WriteLine("Cannot initialize quantifiercompiler args: {0}", e.Message);
                Option<object>.ExitCode = -1;
                // When the arguments cannot be parsed, Option's exit code is set to -1 and the
                // parser is rebuilt from "--help". The run below still executes with that
                // fallback.
                parser = new QuantifierADBArgs(program_name, new string[] { "--help" });
            }

            try {
                Environment.ExitCode = 0;
                QuantifierModuleCompiler.Run(parser);
            } catch (Exception e) {
                Console.WriteLine(Catalog.GetString("Compiler finished with exception: {0}"), e);
                // The whole exception, including its stack trace, is printed, not only its
                // message.
                Environment.ExitCode = 1;
            }
            Environment.Exit(Environment.ExitCode);
        }
    }
}
