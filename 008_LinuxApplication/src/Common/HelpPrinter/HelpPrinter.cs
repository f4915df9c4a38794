/*
 * Prints a usage text to standard error: each Paragraph is written as a header, a blank line and
 * one entry per option, laid out in columns for the short option, the long option with its
 * parameter, and an explanation word-wrapped to the console width. Write reads Console.WindowWidth
 * into CurrentWidth, which the wrapping helpers then compare against a running column count and
 * Console.CursorLeft. CreateAutoCompletionFile reuses the same Paragraphs to fill an embedded
 * shell completion template.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.IO;

namespace Obrinex.Common.HelpPrinter
{
  public class HelpPrinter
  {
    public const string AUTO_COMPLETION_ARG = "--create-auto-completion";
    public const string REMOVE_COMPLETION_ARG = "--remove-auto-completion";
    public const string VERSION_ARG            = "--version";
    public const string HELP2_ARG               = "-?";
    public const string HELP1_ARG               = "--help";
    const string PROGRAM_NAME_PLACE_HOLDER      = "PROGRAM_NAME";
    const string ALL_ARGS                       = "ALL_ARGS";

    /// <summary>
    /// Default columns are 2 for the short option, 6 for the long option and 42 for the
    /// explanation; WriteOption skips the short or long column when its start is -1 or below.
    /// </summary>
    public HelpPrinter(string program_name)
    {
      Paragraphs = new List<Paragraph>();
      ShortOptionStart = 2;
      LongOptionStart  = 6;
      ExplanationStart = 42;
      ProgramName = program_name;
    }

    /// <summary>
    /// Each line between \n characters restarts at column left and an empty one becomes a blank
    /// output line; count tracks the column of the last character written.
    /// </summary>
    private void WriteText(int left, string text)
    {
      if (String.IsNullOrEmpty(text))
      {
        return;
      }

      foreach (var line_full in text.Split('\n'))
      {
        if (String.IsNullOrEmpty(line_full))
        {
          Console.Error.WriteLine();
          continue;
        }

        var count = left;
        Console.CursorLeft = left;
        foreach (var word in line_full.Split(' '))
        {
          if (word == null)
          {
            count = AddSpace(left, count);
            continue;
          }

          count = AddWord(left, count, word);
          count = AddSpace(left, count);
        }
        Console.Error.WriteLine();
      }
    }

    /// <summary>
    /// Syncs count with the cursor, then moves it to the column of the word's last character;
    /// reaching CurrentWidth - 1 puts the word on a new line at left. E.g. width 80, count 75 and a
    /// six-letter word give 80, so it wraps and count becomes left + 5.
    /// </summary>
    private int AddWord(int left, int count, string word)
    {
      if (count < Console.CursorLeft)
      {
        count = Console.CursorLeft;
      }

      count += (word.Length - 1);
      if (count >= (CurrentWidth - 1))
      {
        Console.Error.WriteLine();

        count = left + (word.Length - 1);
        Console.CursorLeft = left;
      }

      Console.Error.Write(word);
      return count;
    }

    /// <summary>
    /// The separating space is written only while there is room and count differs from left; at the
    /// last usable column a line break back to left replaces it.
    /// </summary>
    private int AddSpace(int left, int count)
    {
      if (count < (CurrentWidth - 1))
      {
        if (count != left)
        {
          Console.Error.Write(" ");
          count++;
        }
      }
      else
      {
        Console.Error.WriteLine();
        count = left;
        Console.CursorLeft = left;
      }

      return count;
    }

    public void WriteOption(OptionEntry option_entry)
    {
      if (ShortOptionStart > -1)
      {
        Console.CursorLeft = ShortOptionStart;
        Console.Error.Write(option_entry.ShortOption);

        if (!String.IsNullOrEmpty(option_entry.ShortOption))
        {
          Console.Error.Write(",");
        }
      }

      if (LongOptionStart > -1)
      {
        Console.CursorLeft = LongOptionStart;
        Console.Error.Write(option_entry.LongOption);
      }

      if (!String.IsNullOrEmpty(option_entry.Parameter))
      {
        Console.Error.Write(" " + option_entry.Parameter);
      }

      // Estimates where the option text ends: e.g. LongOptionStart 6 plus "--version" (9) gives
      // 15, and a parameter "FILE" adds 5 for 20, below 42, so the explanation stays on this line;
      // reaching ExplanationStart moves it to the next line.
      var count = option_entry.LongOption.Length;
      if (LongOptionStart > -1)
      {
        count = LongOptionStart + option_entry.LongOption.Length;
      }
      if (!String.IsNullOrEmpty(option_entry.Parameter))
      {
        count += option_entry.Parameter.Length + 1;
      }

      if (count >= ExplanationStart)
      {
        Console.Error.WriteLine();
      }

      WriteText(ExplanationStart, option_entry.Explanation);
    }

    public void Write()
    {
      CurrentWidth = Console.WindowWidth;

      foreach (var paragraph in Paragraphs)
      {
        Console.Error.WriteLine(paragraph.Header);
        Console.Error.WriteLine();
        foreach (var option_entry in paragraph.Options)
        {
          WriteOption(option_entry);
        }

        Console.Error.WriteLine();
      }
    }

    public static void CreateAutoCompletionFile(HelpPrinter help, string file)
    {
      try
      {
        Console.Error.WriteLine("Creating auto completion file...");
        // The template is an embedded resource read as ASCII; each distinct non-empty long option
        // is collected once, in paragraph order.
        using var template = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Obrinex.Common.completion_template.txt"), Encoding.ASCII);
        var content = template.ReadToEnd();
        var arg_list = new List<string>();
        foreach (var para in help.Paragraphs)
        {
          foreach (var option in para.Options)
          {
            if (!String.IsNullOrEmpty(option.LongOption) && !arg_list.Contains(option.LongOption))
            {
              arg_list.Add(option.LongOption);
            }
          }
        }

        // PROGRAM_NAME becomes the file name part of the target path and ALL_ARGS the
        // space-separated option list; the target is overwritten, and any failure is printed
        // rather than thrown.
        content = content.Replace(PROGRAM_NAME_PLACE_HOLDER, Path.GetFileName(file));
        content = content.Replace(ALL_ARGS, string.Join(" ", arg_list.ToArray()));
        using (var writer_file = new StreamWriter(file, false, Encoding.ASCII))
        {
          writer_file.Write(content);
        }
      }
      catch (Exception e)
      {
        Console.Error.WriteLine("Error while creating auto completion file: {0}", e);
      }
    }

    public static void RemoveAutoCompletionFile(HelpPrinter help, string file)
    {
      File.Delete(file);
    }

    public static string Version
    {
      get { return Assembly.GetEntryAssembly()!.GetName().Version!.ToString(); }
    }

    public List<Paragraph> Paragraphs { get; set; }
    public int             ShortOptionStart  { get; set; }
    public int             LongOptionStart   { get; set; }
    public int             ExplanationStart  { get; set; }
    public string          ProgramName { get; private set; }
    private int            CurrentWidth { get; set; }
  }
}
