/*
 * Entry point of the quantifier server. It sets the process name and translations, parses
 * QuantifierServerArgs and runs QuantifierServer.Run. It exits with 0, or with 1 if the run threw.
 */
using System;
using Obrinex.Common.CommandLineArgsParser;
using Obrinex.Common.I18n;
using Obrinex.Unix;

namespace Obrinex.QuantifierServer
{
    public class MainClass
    {
        [STAThread]
        public static void Main(string[] args)
        {
            string program_name = "quantifierserver";

            Unix.Process.SetName(program_name);
            I18NCreator.Init("Obrinex", false);

            QuantifierServerArgs parser = null;

            try {
                parser = new QuantifierServerArgs(program_name, args);
            } catch (Exception e) {
                // Unlike the compiler's entry point, this prints the whole exception, including
                // its stack trace, not only its message.
                Console.WriteLine("Cannot initialize quantifierserver args: {0}", e);
                Option<object>.ExitCode = -1;
                // After a parse failure Option's exit code is -1, and the server is run with
                // arguments parsed from "--help".
                parser = new QuantifierServerArgs(program_name, new string[] { "--help" });
            }

            try {
                Environment.ExitCode = 0;
                QuantifierServer.Run(parser);
            } catch (Exception e) {
                Console.WriteLine(Catalog.GetString("Server finished with exception: {0}"), e);
                Environment.ExitCode = 1;
            }
            Environment.Exit(Environment.ExitCode);
        }
    }
}
