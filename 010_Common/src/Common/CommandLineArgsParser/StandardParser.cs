/*
 * Ready-made ParameterHandler functions for Option.Parse, each turning the collected values into a
 * typed result. Values arrive as one list covering every occurrence and every comma-separated
 * item. Most handlers read only the last entry, so a repeated option takes its final value; e.g.
 * --log a,b gives "b". SingleEnumParser uses the occurrence count to refuse repetition, while
 * FileListParser and StringArrayParser use all values. Exceptions thrown here are rewrapped by
 * Option.Parse with the option name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Obrinex.Common.CommandLineArgsParser
{
    public static class StandardParser
    {
        public static object StringParser(List<string> values, Type type, int number_of_calls)
        {
            return values[values.Count - 1];
        }

        public static object BooleanParser(List<string> values, Type type, int number_of_calls)
        {
            return bool.Parse(values[values.Count - 1]);
        }

        public static object Int32Parser(List<string> values, Type type, int number_of_calls)
        {
            // Invariant culture, so parsing does not depend on the user's locale.
            return int.Parse(values[values.Count - 1], CultureInfo.InvariantCulture);
        }

        /// <summary>Parser reading hexadecimal 32 bit unsigned integers.</summary>
        public static object UInt32HexParser(List<string> values, Type type, int number_of_calls)
        {
            // HexNumber takes plain hex digits without a 0x prefix: "ff" gives 255, "0xff" throws.
            return uint.Parse(values[values.Count-1], System.Globalization.NumberStyles.HexNumber);
        }

        /// <summary>Parser reading 32 bit unsigned integers.</summary>
        public static object UInt32arser( List< string > values, Type type, int number_of_calls )
        {
            // No culture is given, so the current culture applies.
            return uint.Parse(values[values.Count-1]);
        }

        public static object Int32GreaterThanZeroParser(List<string> values, Type type, int number_of_calls)
        {

            int rv = (int)Int32Parser(values, type, number_of_calls);

            // Zero and negatives are refused; 1 is the smallest accepted value.
            if(rv < 1)
            {
                throw new ArgumentException(Unix.Catalog.GetString("Value must be greater than zero"));
            }

            return rv;
        }

        /// <summary>Parser reading 16-bit unsigned integers.</summary>
        public static object UInt16Parser( List< string > values, Type type, int number_of_calls )
        {
            return ushort.Parse(values[values.Count-1]);
        }

        /// <summary>Parser reading 16-bit unsigned integers.</summary>
        public static object UShortParser( List< string > values, Type type, int number_of_calls )
        {
            return ushort.Parse(values[values.Count-1]);
        }

        public static object DoubleParser(List<string> values, Type type, int number_of_calls)
        {
            return double.Parse(values[values.Count - 1], CultureInfo.InvariantCulture);
        }
        
        public static object SingleEnumParser(List<string> values, Type type, int number_of_calls)
        {
            // number_of_calls counts occurrences, not values: --x a --x b gives 2 and throws,
            // while --x a,b gives 1.
            if(number_of_calls > 1)
            {
                throw new Exception(Unix.Catalog.GetString("Option can only be used once."));
            }
            return EnumParser(values, type, number_of_calls);
        }

        public static object EnumParser(List<string> values, Type type, int number_of_calls)
        {
            string value = values[values.Count - 1];
            // Case-insensitive; type is the option's Value type from GetValueType, and Enum.Parse
            // also accepts numeric strings.
            return Enum.Parse(type, value, true);
        }

        public static object VersionParser(List<string> values, Type type, int number_of_calls)
        {
            return new Version(values[values.Count - 1]);
        }

        public static object DateTimeParser(List<string> values, Type type, int number_of_calls)
        {
            DateTime date_time;

            try
            {
                // Tries the user's culture first and falls back to invariant culture; if both
                // fail, the second exception reaches Option.Parse.
                date_time = DateTime.Parse(values[values.Count - 1], CultureInfo.CurrentCulture);
            }
            catch
            {
                date_time = DateTime.Parse(values[values.Count - 1], CultureInfo.InvariantCulture);
            }

            return date_time;
        }

        public static object SwitchOn(List<string> values, Type type, int number_of_calls)
        {
            // Ignores its input; used for flags, where values holds only nulls.
            return true;
        }

        public static object SwitchOff(List<string> values, Type type, int number_of_calls)
        {
            return false;
        }

        public static object FileStringParser(List<string> values, Type type, int number_of_calls)
        {
            string file_path = values[values.Count - 1];

            // Only an existing directory is refused; a missing or existing file is fine, and the
            // result is made absolute against the current directory.
            if(Directory.Exists(file_path))
            {
                throw new ArgumentException(Unix.Catalog.GetString("This file exists already as directory."));
            }

            return Path.GetFullPath(file_path);
        }

        public static object FileListParser(List<string> values, Type type, int number_of_calls)
        {
            List<string> return_values = new List<string>();
            // Walks every value of every occurrence; a repeated path is kept once, in first-seen
            // order, compared as given.
            foreach(string file_path in values)
            {
                if(Directory.Exists(file_path))
                {
                    throw new ArgumentException(Unix.Catalog.GetString("This file exists already as directory."));
                }

                Path.GetFullPath(file_path);
                if(return_values.Contains(file_path) == false)
                {
                    return_values.Add(file_path);
                }
            }

            return return_values;
        }

        public static object DirectoryStringParser(List<string> values, Type type, int number_of_calls)
        {
            string file_path = values[values.Count - 1];

            if (File.Exists(file_path))
            {
                throw new ArgumentException(Unix.Catalog.GetString("This path exists already as file."));
            }

            return Path.GetFullPath(file_path);
        }

        public static object PortParser(List<string> values, Type type, int number_of_calls)
        {
            int port = int.Parse(values[values.Count - 1], CultureInfo.InvariantCulture);

            // Inclusive range, 0 to 65535.
            if (port < 0 || port >65535)
            {
                throw new ArgumentException(Unix.Catalog.GetString("Port number must be a value between 0 and 65535."));
            }

            return port;
        }



        public static object RegexParser(List<string> values, Type type, int number_of_calls)
        {
            // An invalid pattern makes the Regex constructor throw, which is reported as a parse
            // error for the option.
            return new Regex(values[values.Count - 1]);
        }

        public static object StringArrayParser(List<string> values, Type type, int number_of_calls)
        {
            // Returns the list Option.Parse built, holding every value of every occurrence.
            return values;
        }
    }
}
