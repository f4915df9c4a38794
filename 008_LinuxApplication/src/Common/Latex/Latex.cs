/*
 * Helpers for producing LaTeX: escaping and truncating text for .tex sources, building a PDF by
 * running lualatex (and, when asked, upmendex and biber) in a working directory, building command
 * strings, and translating Redmine textile markup into LaTeX. CleanString is the central escaping
 * step that LimitString (by default), IndexString and TranslateFromRedmineText end in. CreatePdf
 * runs its tools one after another under the shared timeout in Latex_Timeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using System.Linq;

namespace Obrinex.Common.Latex
{
  public static class Latex
  {
    public const string TEX_EXTENSION = ".tex";
    /// <summary>
    /// Only the name changes: Path.ChangeExtension turns "report.pdf" into "report.tex" and appends
    /// ".tex" to a name without extension; no file is touched.
    /// </summary>
    public static FileInfo ChangeFilenameToTexExtension(FileInfo fileinfo)
    {
      return new FileInfo(ChangeFilenameToTexExtension(fileinfo.FullName));
    }

    public static string ChangeFilenameToTexExtension(string filename)
    {
      return Path.ChangeExtension(filename, TEX_EXTENSION);
    }

    public static string ReplaceUmlauts(string value)
    {
      return value.Replace("ä", "\\\"a").Replace("ö", "\\\"o").Replace("ü", "\\\"u").Replace("Ä", "\\\"A").Replace("Ü", "\\\"U").Replace("Ö", "\\\"O");
    }

    /// <summary>
    /// The shorter overloads fill in defaults, small caps on, no exclusions and no hyphenations,
    /// and all reach the five-argument form.
    /// </summary>
    public static string CleanString(string value)
    {
      return CleanString(value, true);
    }

    public static string CleanString(string value, bool small_caps_substance_description)
    {
      return CleanString(value, small_caps_substance_description, null);
    }

    public static string CleanString(string value, bool small_caps_substance_description, IEnumerable<string> hyphernations)
    {
      return CleanString(value, small_caps_substance_description, null, null, hyphernations);
    }

    public static string CleanString(string value, bool small_caps_substance_description, IEnumerable<string> containing_excludes, IEnumerable<string> equality_excludes)
    {
      return CleanString(value, small_caps_substance_description, containing_excludes, equality_excludes, null);
    }

    /// <summary>
    /// Null or empty input yields an empty string, and a value hit by an exclusion is returned
    /// untouched, without any escaping.
    /// </summary>
    public static string CleanString(string value, bool small_caps_substance_description, IEnumerable<string> containing_excludes, IEnumerable<string> equality_excludes, IEnumerable<string> hyphenations)
    {
      if (string.IsNullOrEmpty(value))
      {
        return string.Empty;
      }

      if (MatchExcludes(value, containing_excludes, equality_excludes))
      {
        return value;
      }

      // The order matters: "$" and "^" are handled before "°" is expanded, so the "$" and "^" that
      // expansion inserts stay active math markup.
      value = value.Replace("%",  @"\%");
      value = value.Replace("&",  @"\&");
      value = value.Replace("#",  @"\#");
      value = value.Replace("\"", "");
      value = value.Replace("_",  @"\_");

      value = value.Replace("€", "EUR");
      value = value.Replace("¹", "1");
      value = value.Replace("²", "2");
      value = value.Replace("³", "3");
      value = value.Replace("¼", "4");
      value = value.Replace("⁴", "4");
      value = value.Replace("⁵", "5");
      value = value.Replace("½", "5");
      value = value.Replace("⁶", "6");
      value = value.Replace("¬", "6");
      value = value.Replace("⁷", "7");
      value = value.Replace("⁸", "8");
      value = value.Replace("⁹", "9");
      value = value.Replace("ĥ", "h");
      value = value.Replace("^", "");
      value = value.Replace("$", @"\$");
      value = value.Replace("⁻", "-");
      value = value.Replace("´", "");
      value = value.Replace("°", @"$^{\circ}$");
      value = value.Replace("µ", @"$\mu$");
      value = value.Replace("®", @"\textsuperscript{\textregistered}");

      // match "D", "L", "R", "S" hand descriptors
      if (small_caps_substance_description)
      {
        // The start pattern takes an optional "(", one or two of the letters D, L, R, S with an
        // optional comma, an optional ")" and a hyphen; e.g. "(R,S)-Alanine" becomes
        // "(\textsc{r},\textsc{s})-Alanine". The mid pattern needs spaces or hyphens before it, as
        // in "poly L-lactide".
        var small_start_match = Regex.Match(value, @"^[\(]?[DLRS],?[DLRS]?[\)]?[-]");
        var small_mid_match = Regex.Match(value, @"[ -]+[\(]?[DLRS],?[DLRS]?[\)]?[-]");
        // Only the first match is rewritten, a start match winning over a mid match, but
        // string.Replace then rewrites every occurrence of that matched text.
        if (small_start_match.Success)
        {
          var res = small_start_match.ToString();
          res = res.Replace("D", @"\textsc{d}");
          res = res.Replace("L", @"\textsc{l}");
          res = res.Replace("R", @"\textsc{r}");
          res = res.Replace("S", @"\textsc{s}");
          value = value.Replace(small_start_match.ToString(), res);
        }
        else if (small_mid_match.Success)
        {
          var res = small_mid_match.ToString();
          res = res.Replace("D", @"\textsc{d}");
          res = res.Replace("L", @"\textsc{l}");
          res = res.Replace("R", @"\textsc{r}");
          res = res.Replace("S", @"\textsc{s}");
          value = value.Replace(small_mid_match.ToString(), res);
        }
      }

      // match hyphenations
      if (hyphenations != null)
      {
        // Each hyphenation carries \- hints; removing them gives the plain word, and every
        // occurrence of it is replaced by the hinted form, e.g. "Poly\-mer" turns "Polymer" into
        // "Poly\-mer".
        foreach (var hyphenation in hyphenations)
        {
          var unhyphenated = hyphenation.Replace(@"\-", string.Empty);
          value = value.Replace(unhyphenated, hyphenation);
        }
      }

      value = value.Replace("mPa s", "$\\unit{mPa\\cdot s}$");

      return value;
    }

    /// <summary>
    /// Containing excludes are searched for in the lower-cased value, equality excludes must equal
    /// the value exactly, and a null list never matches.
    /// </summary>
    static bool MatchExcludes(string value, IEnumerable<string> containing_excludes, IEnumerable<string> equality_excludes)
    {
      if (containing_excludes != null && containing_excludes.Any(x => value.ToLower().Contains(x)))
      {
        return true;
      }

      if (equality_excludes != null && equality_excludes.Any(x => value == x))
      {
        return true;
      }

      return false;
    }

    public static string LimitString(string value, int max_length, bool finally_clean_string = true)
    {
      return LimitString(value, max_length, null, null, finally_clean_string);
    }

    /// <summary>
    /// Excluded values come back unchanged and uncleaned. A longer value is cut to max_length - 5
    /// characters and gets {\footnotesize\dots}; e.g. max_length 20 on a 30-character value keeps
    /// 15. Cleaning runs after the cut, so escapes can make the result longer than max_length.
    /// </summary>
    public static string LimitString(string value, int max_length, IEnumerable<string> containing_excludes, IEnumerable<string> equality_excludes, bool finally_clean_string = true)
    {
      if (MatchExcludes(value, containing_excludes, equality_excludes))
      {
        return value;
      }

      if (value.Length > max_length)
      {
        value = value.Substring(0, max_length - 5);
        // While the cut text ends in a backslash, its last five characters are dropped, so no
        // backslash sits directly before the appended dots.
        while (value.EndsWith(@"\", StringComparison.InvariantCulture))
        {
          value = value.Remove(value.Length - 5);
        }

        value += @"{\footnotesize\dots}";
      }

      if (!finally_clean_string)
      {
        return value;
      }
      else
      {
        return CleanString(value);
      }
    }

    /// <summary>
    /// Builds a makeindex-style sort@display key: the sort part is cleaned without small caps, the
    /// display part with them.
    /// </summary>
    public static string IndexString(string val)
    {
      return CleanString(val, false) + "@" + CleanString(val);
    }

    public static string RemoveTexControlChars(string val)
    {
      return val.Replace(@"\", "").Replace("{", "");
    }

    public static string CreatePdf(string target_name, string tmp_dir_path)
    {
      return CreatePdf(target_name, tmp_dir_path, true);
    }

    public static string CreatePdf(string target_name, string tmp_dir_path, bool pdflatex_only)
    {
      return CreatePdf(target_name, tmp_dir_path, pdflatex_only, 2);
    }

    public static string CreatePdf(string target_name, string tmp_dir_path, int iterations)
    {
      return CreatePdf(target_name, tmp_dir_path, true, iterations);
    }

    /// <summary>
    /// Needs at least one pass. Each pass starts lualatex in batch mode with tmp_dir_path as
    /// working directory and waits up to Latex_Timeout milliseconds; a timeout kills the process
    /// and throws TimeoutException, and a non-zero exit code throws.
    /// </summary>
    public static string CreatePdf(string target_name, string tmp_dir_path, bool run_latex_engine_only, int iterations)
    {
      if (iterations < 1)
      {
        throw new Exception("Iteration count must at least greater or equal 1.");
      }

      // The tools sit at fixed /usr/bin paths and each gets target_name as its last argument; only
      // lualatex must exist when run_latex_engine_only is set, otherwise all three.
      var create_pdf_start_info = GetStartInfo("/usr/bin/lualatex", target_name, new[] { "-interaction=batchmode" });
      var build_idix_start_info = GetStartInfo("/usr/bin/biber", target_name, new string[] { });
      var build_index_start_info = GetStartInfo("/usr/bin/upmendex", target_name, new string[] { });

      if (run_latex_engine_only)
      {
        if (!File.Exists(create_pdf_start_info.FileName))
        {
          throw new Exception("No (complete) LaTeX-Backend found. Please install texlive or luatex packages to create PDF reports.");
        }
      }
      else
      {
        if (!File.Exists(create_pdf_start_info.FileName) || !File.Exists(build_index_start_info.FileName) || !File.Exists(build_idix_start_info.FileName))
        {
          throw new Exception("No (complete) LaTeX-Backend found. Please install texlive or luatex packages to create PDF reports.");
        }
      }

      Process create_pdf_process = new Process();
      create_pdf_process.StartInfo = create_pdf_start_info;
      create_pdf_process.StartInfo.WorkingDirectory = tmp_dir_path;
      create_pdf_process.EnableRaisingEvents = false;

      Process build_index_process = new Process();
      Process build_idix_process = new Process();
      if (!run_latex_engine_only)
      {
        build_index_process.StartInfo = build_index_start_info;
        build_index_process.StartInfo.WorkingDirectory = tmp_dir_path;
        build_index_process.EnableRaisingEvents = false;
        build_idix_process.StartInfo = build_idix_start_info;
        build_idix_process.StartInfo.WorkingDirectory = tmp_dir_path;
        build_idix_process.EnableRaisingEvents = false;
      }

      var result = string.Empty;
      for (var i = 0; i < iterations; ++i)
      {
        create_pdf_process.Start();
        if (!create_pdf_process.WaitForExit(Latex_Timeout))
        {
          create_pdf_process.Kill();
          throw new TimeoutException(String.Format("Timeout error while creating PDF: {0} {1}", create_pdf_start_info.FileName, target_name));
        }
        else if (create_pdf_process.ExitCode != 0)
        {
          throw new Exception(String.Format("Error while creating PDF with error code {0}: {1} {2}", create_pdf_process.ExitCode, create_pdf_start_info.FileName, target_name));
        }

        // After the first lualatex pass only, upmendex and then biber run once under the same
        // timeout and exit-code rules, so later lualatex passes can use the index and bibliography
        // they produce.
        if (!run_latex_engine_only && (i == 0))
        {
          build_index_process.Start();
          var build_index_exited = build_index_process.WaitForExit(Latex_Timeout);
          result = string.Empty;
          if (!build_index_exited)
          {
            build_index_process.Kill();
            throw new TimeoutException(String.Format("Timeout error while creating PDF: mkindex {0}", target_name));
          }
          else if (build_index_process.ExitCode != 0)
          {
            throw new Exception(String.Format("Error while creating PDF: mkindex {0}", target_name));
          }

          build_idix_process.Start();
          var build_idix_exited = build_idix_process.WaitForExit(Latex_Timeout);
          result = string.Empty;
          if (!build_idix_exited)
          {
            build_idix_process.Kill();
            throw new TimeoutException(String.Format("Timeout error while creating PDF: bibtex {0}", target_name));
          }
          else if (build_idix_process.ExitCode != 0)
          {
            throw new Exception(String.Format("Error while creating PDF: bibtex {0}", target_name));
          }
        }
      }

      // Waits FinallyWaitMs, 500 by default, before returning; result is never set to anything but
      // an empty string.
      Thread.Sleep(FinallyWaitMs);

      return result;
    }

    /// <summary>
    /// ArgumentList passes each entry as one argument without shell quoting; with UseShellExecute
    /// off and output not redirected, the tool writes to this process's standard output.
    /// </summary>
    static ProcessStartInfo GetStartInfo(string executeable_filename, string target_name, IEnumerable<string> additional_arguments)
    {
      var startInfo = new ProcessStartInfo();

      startInfo.FileName = executeable_filename;
      foreach (var arg in additional_arguments)
      {
        startInfo.ArgumentList.Add(arg);
      }
      startInfo.ArgumentList.Add(target_name);

      startInfo.CreateNoWindow = true;
      startInfo.UseShellExecute = false;
      startInfo.RedirectStandardOutput = false;

      return startInfo;
    }

    /// <summary>
    /// Headings are replaced line by line first, since their patterns are anchored at the line
    /// start; lists, inline formatting and pre blocks then run on the whole text, and CleanString
    /// plus ReplaceUmlauts escape the result. Because AppendLine ends the text with a line break,
    /// the trailing empty line closes any list left open.
    /// </summary>
    public static string TranslateFromRedmineText(string text)
    {
      var result = new StringBuilder(text.Length);
      foreach (var line in text.Split('\n'))
      {
        var line_translated = RedmineTranslator.ReplaceHeadings(line);
        result.AppendLine(line_translated);
      }

      result = new StringBuilder(RedmineTranslator.ReplaceEnumerations(result.ToString()));
      result = new StringBuilder(RedmineTranslator.ReplaceFormatting(result.ToString()));
      result = new StringBuilder(RedmineTranslator.ReplaceXmlElements(result.ToString()));

      return Latex.ReplaceUmlauts(Latex.CleanString(result.ToString()));
    }

    /// <summary>
    /// Static settings shared by every caller: the pause after CreatePdf, and the per-process
    /// timeout of 600000 ms, ten minutes.
    /// </summary>
    public static int FinallyWaitMs = 500;
    public static int Latex_Timeout = 600000;

    public static class Commands
    {
      const string RENEWCOMMAND = @"\renewcommand";
      const string NEWCOMMAND = @"\newcommand";
      const string INPUTCOMMAND = @"\input";
      const string COMMAND_CHARACTER = @"\";

      /// <summary>
      /// Capacity hint per command: the empty renew command "\renewcommand{\}{}" has 18 characters,
      /// so this is 288.
      /// </summary>
      static readonly int DEFAULT_RENEWCOMMAND_SIZE = 16 * GetRenewCommand(string.Empty, string.Empty).Length;

      /// <summary>
      /// Adds a leading backslash unless present: "item" gives "\item", while "\input" stays as is.
      /// The two-argument form appends the value unescaped in braces, e.g. "\textbf{x}".
      /// </summary>
      public static string GetCommand(string key)
      {
        if (!key.StartsWith(COMMAND_CHARACTER, StringComparison.InvariantCulture))
        {
          return COMMAND_CHARACTER + key;
        }
        return key;
      }

      public static string GetCommand(string key, string value)
      {
        return GetCommand(key) + "{" + value + "}";
      }

      public static string GetInputCommand(string value)
      {
        return GetCommand(INPUTCOMMAND, value);
      }

      public static string GetPdfTitleCommand(string value)
      {
        return "\\hypersetup{pdftitle={" + value + "}}";
      }

      /// <summary>
      /// The key gets its backslash inside the braces: ("foo", "bar") gives \newcommand{\foo}{bar}.
      /// </summary>
      public static string GetNewCommand(string key, string value)
      {
        return "\\newcommand{\\" + key + "}{" + value + "}";
      }

      public static string GetRenewCommand(string key, string value)
      {
        return "\\renewcommand{\\" + key + "}{" + value + "}";
      }

      public static string GetRenewCommand(object key, object value)
      {
        return GetRenewCommand(key.ToString(), value.ToString());
      }

      public static string GetRenewCommand(KeyValuePair<string, string> key_value_pair)
      {
        return GetRenewCommand(key_value_pair.Key, key_value_pair.Value);
      }

      /// <summary>
      /// Emits one \renewcommand line per entry, in the dictionary's enumeration order.
      /// </summary>
      public static string GetRenewCommands(IDictionary<string, string> command_collection)
      {
        var sb = new StringBuilder(command_collection.Count * DEFAULT_RENEWCOMMAND_SIZE);

        foreach (var command2value in command_collection)
        {
          sb.AppendLine(GetRenewCommand(command2value));
        }

        return sb.ToString();
      }
    }

    private static class RedmineTranslator
    {
      /// <summary>
      /// When the pattern matches, every match is removed and the whole remaining line is wrapped
      /// in the command, optionally followed by \normalsize; e.g. "h1. Title" with huge gives
      /// \huge{Title}\normalsize. Without a match the input comes back unchanged.
      /// </summary>
      static string ReplaceRegexWithCommand(string input, string regex_pattern, string latex_replacement, bool post_normalize = false)
      {
        Regex regex = new Regex(regex_pattern);
        if (regex.IsMatch(input))
        {
          return Latex.Commands.GetCommand(latex_replacement, Regex.Replace(input, regex_pattern, string.Empty)) +
                            (post_normalize ? Latex.Commands.GetCommand("normalsize") : string.Empty);
        }
        else
        {
          return input;
        }
      }

      static string ReplaceWrappedFormattingWithCommand(string input, string formatting_pattern, string latex_replacement)
      {
        if (formatting_pattern.Length > 2)
        {
          throw new FormatException("Formatting pattern may not be greater than 2 characters");
        }

        // Matches a marker, a non-space, any run of non-marker characters or doubled markers, a
        // non-space and a closing marker, so the content needs at least two characters: "*bold
        // text*" becomes \textbf{bold text} while "*a*" stays.
        Regex regex = new Regex(formatting_pattern + "[^ ]([^" + formatting_pattern + "]|" + formatting_pattern + formatting_pattern + ")*[^ ]" + formatting_pattern);

        var result = input;
        var pattern_char = formatting_pattern.TrimStart('\\')[0];
        foreach (var match in regex.Matches(input))
        {
          // Trim strips every leading and trailing marker character, and Replace rewrites all
          // occurrences of the matched text at once.
          var trimmed = match.ToString().Trim(pattern_char);
          result = result.Replace(match.ToString(), Latex.Commands.GetCommand(latex_replacement, trimmed));
        }
        return result;
      }

      static string ReplaceXmlElementWithCommand(string input, string element_name, string latex_replacement)
      {
        // Matches an opening tag, then lazily any text including line breaks up to the first
        // closing tag; the exact <pre> and </pre> are stripped, so "<pre>code</pre>" becomes
        // \fbox{code}.
        Regex regex = new Regex("<" + element_name + ".*>((.|\\n)*?)<\\/" + element_name + ">");

        var result = input;
        foreach (var match in regex.Matches(input))
        {
          var cleanup1 = Regex.Replace(match.ToString(), "^<" + element_name + ">", string.Empty);
          var cleanup2 = Regex.Replace(cleanup1, "</" + element_name + ">$", string.Empty);
          result = result.Replace(match.ToString(), Latex.Commands.GetCommand(latex_replacement, cleanup2));
        }
        return result;
      }

      /// <summary>
      /// h1., h2. and h3. at a line start map to \huge, \Large and \large.
      /// </summary>
      public static string ReplaceHeadings(string text)
      {
        text = ReplaceRegexWithCommand(text, @"^h1\. ", "huge",  true);
        text = ReplaceRegexWithCommand(text, @"^h2\. ", "Large", true);
        text = ReplaceRegexWithCommand(text, @"^h3\. ", "large", true);
        return text;
      }

      public static string ReplaceFormatting(string text)
      {
        text = ReplaceWrappedFormattingWithCommand(text, @"\*", "textbf");
        text = ReplaceWrappedFormattingWithCommand(text, @"_",  "emph");
        text = ReplaceWrappedFormattingWithCommand(text, @"@",  "texttt");
        text = ReplaceWrappedFormattingWithCommand(text, @"\+", "underline");
        text = ReplaceWrappedFormattingWithCommand(text, @"\-", "sout");
        return text;
      }

      public static string ReplaceXmlElements(string text)
      {
        text = ReplaceXmlElementWithCommand(text, "pre", "fbox");
        return text;
      }

      /// <summary>
      /// A line starting with a run of * or # and a space is a list item whose depth is the number
      /// of markers; number_of_lines_in_enumeration holds the current depth and the stack the names
      /// of open environments.
      /// </summary>
      public static string ReplaceEnumerations(string text)
      {
        var result = new StringBuilder(text.Length);
        var regex = new Regex(@"^(\*+|#+)[ ]");
        var stack = new Stack<string>();

        var number_of_lines_in_enumeration = 0;
        foreach (var line in text.Split('\n'))
        {
          var matches = regex.Matches(line);
          // not an item in enumeration
          if (matches.Count == 0)
          {
            // A non-item line closes every open level before it is copied.
            for (var i = number_of_lines_in_enumeration; i > 0; i--)
            {
              result.AppendLine(Latex.Commands.GetCommand("end", stack.Pop()));
            }
            number_of_lines_in_enumeration = 0;
            result.AppendLine(line);
          }
          // an item in an enumeration
          else
          {
            // count the number of * as the length - 1
            var depth = matches[0].ToString().Length - 1;
            var remain = regex.Replace(line, string.Empty);

            // figure out the necessary latex type
            var latex_type = string.Empty;
            // The first marker picks itemize for * and enumerate for #; deeper levels opened for
            // this item use its type.
            if (matches[0].ToString()[0] == '*')
            {
              latex_type = "itemize";
            }
            else if (matches[0].ToString()[0] == '#')
            {
              latex_type = "enumerate";
            }
            else
            {
              throw new Exception("Cannot Recognize enumeration type.");
            }

            // open any depth levels until n
            for (var i = number_of_lines_in_enumeration; i < depth; i++)
            {
              result.AppendLine(Latex.Commands.GetCommand("begin", latex_type));
              stack.Push(latex_type);
            }
            // close any levels deeper than n
            for (var i = number_of_lines_in_enumeration; i > depth; i--)
            {
              result.AppendLine(Latex.Commands.GetCommand("end", stack.Pop()));
            }
            // print the item
            var enumerated = @"\item " + remain;
            // E.g. "* a", "** b", "* c", "text" give \begin{itemize}, \item a, \begin{itemize},
            // \item b, \end{itemize}, \item c, \end{itemize}, text.
            number_of_lines_in_enumeration = depth;
            result.AppendLine(enumerated);
          }
        }
        return result.ToString();
      }
    }
  }
}
