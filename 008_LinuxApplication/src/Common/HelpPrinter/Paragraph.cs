/*
 * A titled group of option entries that HelpPrinter prints under its Header.
 */
using System.Collections.Generic;

namespace Obrinex.Common.HelpPrinter
{
  public class Paragraph
  {
    public Paragraph()
    {
      Options = new List<OptionEntry>();
      Header = string.Empty;
    }

    public string Header { get; set; }
    public List<OptionEntry> Options { get; set; }
  }
}
