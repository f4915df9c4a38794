/*
 * Static helpers for diagnostics and small conversions: a double override read from the
 * environment, DateTime to and from Unix epoch seconds, masking of password values in argument
 * lists, dumps of environment variables and loaded assemblies, hex formatting of bytes and
 * escaping text for sed. The members are independent except the assembly group. There,
 * PrintAssembliesAndReferences goes through GetLoadedAssembliesAndReferences, which maps each
 * loaded assembly through GetReferencedAssemblies and the xGetAssemblyByName extension. Printing
 * goes to standard output, except the override notice, which goes to standard error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Obrinex.Common
{
    public static partial class Misc
    {
        /// <summary>
        /// Returns default_val when the variable is unset or empty; otherwise the variable's value
        /// replaces it and the override is reported on standard error.
        /// </summary>
        public static double ParseDoubleFromEnv(string variable_name, double default_val)
        {
            var env = Environment.GetEnvironmentVariable(variable_name);
            if (string.IsNullOrEmpty(env))
                return default_val;

            // Parsing uses the invariant culture, so "0.5" reads as one half on any machine
            // locale; text that is not a number throws a FormatException to the caller instead of
            // falling back to the default.
            var new_val = double.Parse(env, CultureInfo.InvariantCulture);
            Console.Error.WriteLine("Using Environment variable {0}={1} to set internal double parameter.", variable_name, new_val);
            return new_val;
        }

        public static long GetEpochSeconds(DateTime date_time)
        {
            // The 1970 base has an unspecified kind and Subtract ignores kinds, so only the UTC
            // conversion of the input matters; Math.Round rounds to even, so exactly 0.5 s past
            // the epoch gives 0.
            return (long)Math.Round(date_time.ToUniversalTime().Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
        }

        public static DateTime GetDateTime(long epoch_seconds)
        {
            var return_date_time = new DateTime(1970, 1, 1);
            return_date_time = return_date_time.AddSeconds(epoch_seconds);
            // ToLocalTime treats the unspecified-kind epoch result as UTC, which makes this the
            // inverse of GetEpochSeconds for local times.
            return return_date_time.ToLocalTime();
        }

        /// <summary>
        /// Has two strategies: hide the value that follows a password-like option everywhere it
        /// occurs, or, if no such option exists, hide the part after "=" in inline "--pass"
        /// arguments.
        /// </summary>
        public static IEnumerable<string> MaskPasswords(IEnumerable<string> args)
        {
            // Skips to the first argument that starts with "-" and ends in pass, password, passwd
            // or key (but not dynamic-master-key), then takes the argument after it; for
            // ["-db-pass", "secret"] this is "secret".
            var pass_arg = args.SkipWhile(a => !Regex.IsMatch(a, @"^-.*((pass)|(password)|(passwd)|(?:(?<!dynamic-master-)key))$"))
                .ElementAtOrDefault(1);
            // The found value is replaced as a substring in every argument, so ["-db-pass",
            // "secret", "x=secret"] becomes ["-db-pass", "*****", "x=*****"].
            if (pass_arg != null)
                return args.Select(a => a.Replace(pass_arg, @"*****"));
            else
                return args.Select(a =>
                {
                    // Only arguments containing "--pass" are touched: "--password=abc" becomes
                    // "--password=*****", while "--pass=" with nothing after it is left unchanged
                    // because the pattern needs a non-space character after "=".
                    return a.Contains("--pass")
                        ? Regex.Replace(a, @"=[^ ].*", @"=*****")
                        : a;
                });
        }

        public static string MaskPasswords(string args)
        {
            // Splits on single spaces so an option and its value become separate entries, then
            // rejoins the masked entries with single spaces.
            return string.Join(" ", Misc.MaskPasswords(args.Split(' ')));
        }

        /// <summary>
        /// Each entry is a two-line string with the full name and location; search_pattern is a
        /// case-insensitive regex tested against the simple assembly name, and null or empty keeps
        /// every assembly.
        /// </summary>
        public static List<string> GetLoadedAssemblies(string search_pattern = null)
        {
            var all_assemblies = new List<string>();

            try
            {
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                foreach (var assembly in assemblies)
                {
                    try
                    {
                        // An assembly that fails to read is reported and skipped, so the list
                        // keeps the others.
                        if (!string.IsNullOrEmpty(search_pattern))
                            if (Regex.Matches(   assembly.GetName().Name, search_pattern
                                               , RegexOptions.IgnoreCase)
                                .Count == 0)
                                continue;

                        var an = assembly.GetName();
                        var all = string.Format("Assembly-FullName: {0}\n" +
                                                "Assembly-Location: {1}"
                                                , an.FullName
                                                , assembly.Location);

                        all_assemblies.Add(all);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Cannot read assembly: {0}", e);
                    }
                }
            }
            catch (Exception e)
            {
                // A failure to enumerate the domain returns whatever was collected before it,
                // possibly an empty list, rather than throwing.
                Console.WriteLine("Cannot read assemblies from domain: {0}", e);
            }

            return all_assemblies;
        }

        public static void ListEnvironmentVariables()
        {
            Console.WriteLine("Environment variables:");

            var all = Environment.GetEnvironmentVariables();
            var all_keys = all.Keys;
            foreach (string key in all_keys)
            {
                string value = Environment.GetEnvironmentVariable (key);
                Console.WriteLine("\t{0} = {1}", key, value);
            }
        }

        /// <summary>
        /// Each byte becomes " 0xNN"; after the byte at index max_length the loop stops and appends
        /// " ...", so with the default 20 at most 21 bytes are shown, and {0x0A, 0xFF} gives " 0x0A
        /// 0xFF".
        /// </summary>
        public static string GetHexString(byte[] buffer, int max_length=20)
        {
            var builder = new StringBuilder();
            for (int i = 0; i < buffer.Length; ++i)
            {
                builder.AppendFormat(" 0x{0:X2}", buffer[i]);

                if (i == max_length)
                {
                    builder.Append(" ...");
                    break;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Matches a backslash followed by one digit, as in a sed back-reference such as \1.
        /// </summary>
        [GeneratedRegex(@"\\\d")]
        private static partial Regex CaptureGroupRegex();
        public static string EscapeForSed(string input)
        {
            // Doubles the backslash of \1-style sequences, then escapes "/" and "&", so "a/b&\1"
            // becomes "a\/b\&\\1" for use inside a slash-delimited sed substitution.
            return CaptureGroupRegex().Replace(input, @"\${0}").Replace (@"/", @"\/").Replace(@"&", @"\&");
        }

        /// <summary>
        /// Prints each loaded assembly with its location, then one indented line per referenced
        /// assembly that is also loaded.
        /// </summary>
        public static void PrintAssembliesAndReferences()
        {
            foreach (var entry in Misc.GetLoadedAssembliesAndReferences())
            {
                var assembly = entry.Key;

                var all = $"Assembly: {assembly.GetName()}";
                // Reading Location can throw, for example for a dynamic assembly; the catch still
                // prints the header without a location and logs the exception.
                try{ all += $"{assembly.Location}\n" +
                            $"\tReferences:"; }
                catch (Exception e){ all += $"\n" +
                                            $"\tReferences:"; Console.WriteLine($"Exception on Assembly {assembly.GetName()}: {e}"); }
                Console.WriteLine(all);

                foreach(var referenced_assembly in entry.Value)
                {
                    var @ref = $"\t{referenced_assembly.GetName()}";
                    try{ @ref += $" {referenced_assembly.Location}"; }
                    catch (Exception e){ Console.WriteLine($"Exception on Reference {assembly.GetName()}: {e}"); }
                    Console.WriteLine(@ref);
                }
            }
        }

        public static void PrintEnvs()
        {
            Console.WriteLine("Overview of environment variables");
            var env_vars_names = new List<string>();
            foreach (System.Collections.DictionaryEntry env in Environment.GetEnvironmentVariables()) { env_vars_names.Add(env.Key.ToString()); }
            // Sorts names with the default string comparer before printing, unlike
            // ListEnvironmentVariables, which prints in the order the runtime returns.
            env_vars_names.Sort();
            foreach (var env_var_name in env_vars_names)
                Console.WriteLine($"  => {env_var_name} = {Environment.GetEnvironmentVariable(env_var_name)}");
        }

        /// <summary>
        /// A call with no arguments binds to this overload rather than the string-list overload
        /// with its optional pattern.
        /// </summary>
        public static IEnumerable<Assembly> GetLoadedAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        public static Dictionary<Assembly, IEnumerable<Assembly>> GetLoadedAssembliesAndReferences()
        {
            // Keys are the loaded assemblies themselves; each value holds only those references
            // that are already loaded into the current domain.
            return AppDomain.CurrentDomain.GetAssemblies().ToDictionary(a => a, GetReferencedAssemblies);
        }

        /// <summary>
        /// References are resolved by simple name against the assemblies loaded in the current
        /// domain; unnamed or unloaded references are dropped, so nothing new is loaded.
        /// </summary>
        public static IEnumerable<Assembly> GetReferencedAssemblies(Assembly assembly)
        {
            var referenced_assemblies = assembly.GetReferencedAssemblies();
            var assembly_tasks = new List<Assembly>();
            foreach (var referenced_assembly in referenced_assemblies)
            {
                if (!string.IsNullOrEmpty(referenced_assembly.Name))
                {
                    var other = AppDomain.CurrentDomain.xGetAssemblyByName(referenced_assembly.Name);
                    if (other != null)
                        assembly_tasks.Add(other);
                }
            }
            return assembly_tasks;
        }

        /// <summary>
        /// Returns the first loaded assembly whose simple name equals assemblyName exactly, or null
        /// when none matches.
        /// </summary>
        public static Assembly xGetAssemblyByName(this AppDomain domain, string assemblyName)
        {
            return domain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == assemblyName);
        }
    }
}
