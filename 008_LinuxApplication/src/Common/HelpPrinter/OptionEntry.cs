/*
 * Holds one help entry; all four texts start empty rather than null, so HelpPrinter can test and
 * measure them directly.
 */
using System;

namespace Obrinex.Common.HelpPrinter
{
  public class OptionEntry : IComparable<OptionEntry>
  {
    public OptionEntry()
    {
      ShortOption = String.Empty;
      LongOption = String.Empty;
      Explanation = String.Empty;
      Parameter = String.Empty;
    }

    /// <summary>
    /// Orders entries by LongOption under the invariant culture, so a sorted list is alphabetical
    /// by long option.
    /// </summary>
    public int CompareTo(OptionEntry other)
    {
      return String.Compare(LongOption, other.LongOption, StringComparison.InvariantCulture);
    }

    public string ShortOption { get; set; }
    public string LongOption { get; set; }
    public string Explanation { get; set; }
    public string Parameter { get; set; }
  }
}
