// Stand-in for R.NET (RDotNet): R is a host program that can't be had here. Only the members that
// Obrinex.PlsnLib.PlsModel.Calibrate calls. Evaluate understands the two statements PlsModel sends:
// library('<package>') and a call of a function of a loaded package with R string/number arguments.
// The one package there is, PlsCalibrationLib, runs its calibration in C# (see PlsCalibrationLib.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RDotNet
{
    public class REngine : IDisposable
    {
        static REngine instance;

        // packages that can be attached with library(): name -> functions by name
        static readonly Dictionary<string, Dictionary<string, Func<List<object>, string>>> packages = new()
        {
            { PlsCalibrationLib.PackageName, PlsCalibrationLib.Functions },
        };

        readonly List<string> attached = new() { "base" };

        public static REngine GetInstance()
        {
            return instance ??= new REngine();
        }

        /// <summary>
        /// R.NET hands any R code to R to evaluate. This stub accepts only a single call name(args)
        /// whose arguments are quoted strings or numbers. library() can attach only the packages in
        /// the table above, and anything else throws EvaluationException.
        /// </summary>
        public SymbolicExpression Evaluate(string statement)
        {
            ParseCall(statement, out var function, out var args);

            if (function == "library")
            {
                if (args.Count != 1 || !(args[0] is string package) || !packages.ContainsKey(package))
                    throw new EvaluationException($"Error in library({string.Join(", ", args)}) : there is no package called '{(args.Count > 0 ? args[0] : "")}'");

                if (!attached.Contains(package))
                    attached.Insert(0, package);

                return new SymbolicExpression(attached.ToArray());
            }

            foreach (var package in attached)
            {
                if (packages.TryGetValue(package, out var functions) && functions.TryGetValue(function, out var f))
                    return new SymbolicExpression(new[] { f(args) });
            }

            throw new EvaluationException($"Error in {function}() : could not find function \"{function}\"");
        }

        public void ForceGarbageCollection()
        {
            GC.Collect();
        }

        public void Dispose()
        {
            instance = null;
        }

        // name(arg, ...) with 'string' / "string" (backslash escapes) or number arguments
        static void ParseCall(string statement, out string function, out List<object> args)
        {
            var s = statement.Trim();
            int open = s.IndexOf('(');

            if (open <= 0 || !s.EndsWith(")"))
                throw new EvaluationException($"Error: unexpected input in \"{statement}\"");

            function = s.Substring(0, open).Trim();
            args = new List<object>();

            int i = open + 1, end = s.Length - 1;
            while (i < end)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c) || c == ',')
                {
                    i++;
                }
                else if (c == '\'' || c == '"')
                {
                    var sb = new StringBuilder();
                    for (i++; i < end && s[i] != c; i++)
                    {
                        if (s[i] == '\\' && i + 1 < end)
                            i++;
                        sb.Append(s[i]);
                    }
                    if (i >= end)
                        throw new EvaluationException($"Error: unexpected INCOMPLETE_STRING in \"{statement}\"");
                    args.Add(sb.ToString());
                    i++;
                }
                else
                {
                    int start = i;
                    while (i < end && s[i] != ',')
                        i++;
                    var token = s.Substring(start, i - start).Trim();
                    if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                        throw new EvaluationException($"Error: object '{token}' not found");
                    args.Add(number);
                }
            }
        }
    }

    public class SymbolicExpression
    {
        readonly string[] values;

        internal SymbolicExpression(string[] values)
        {
            this.values = values;
        }

        public CharacterVector AsCharacter()
        {
            return new CharacterVector(values);
        }
    }

    public class CharacterVector
    {
        readonly string[] values;

        internal CharacterVector(string[] values)
        {
            this.values = values;
        }

        public string this[int index] => values[index];

        public int Length => values.Length;
    }

    public class EvaluationException : Exception
    {
        public EvaluationException(string message) : base(message)
        {
        }
    }
}
