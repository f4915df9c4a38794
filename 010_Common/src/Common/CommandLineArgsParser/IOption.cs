/*
 * Declares one command-line option: short and long names, an optional parameter with predefined
 * values, help text, priority and flags, plus Parse over a list of PredefinedOption.
 * ParameterHandler maps collected string values, a target Type and a call count to an object;
 * LongNameWithParameter is read-only.
 */
using System;
using System.Collections.Generic;

namespace Obrinex.Common.CommandLineArgsParser
{
    public delegate object ParameterHandler(List<string> values, Type type, int number_of_calls);

    public interface IOption
    {
        string       ShortName             { get; set; }
        string       LongName              { get; set; }
        string       ParameterName         { get; set; }
        string       LongNameWithParameter { get; }
        string       Explanation           { get; set; }
        int          ParsePriority         { get; set; }
        bool         Undocumented          { get; set; }
        string       Identifier            { get; set; }
        bool         HasParameter          { get; set; }
        bool         Disabled              { get; set; }
        List<string> PredefinedValues      { get; set; }

        void Parse(List<PredefinedOption> args);
    }
}
