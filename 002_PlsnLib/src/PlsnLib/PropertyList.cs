/*
 * Loads a delimited properties table (a header row of property names, a row of units, then one row
 * per sample ID with numeric values) into a dictionary from ID to value list, with Names and Units
 * giving the column order shared by every value list. The list separator of the given culture, or
 * a tab, splits each row, and the same culture parses the numbers. Further tables can be merged in
 * with AddIdList, which reorders columns to match when the names come in a different order.
 * ReduceToModelProperties and FillEmptyProperties then shape the values. Problems are collected in
 * Errors and Warnings rather than thrown, except for malformed files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Globalization;

using Obrinex.Spectroscopy;
using Obrinex.Common.LogWriter;

namespace Obrinex.PlsnLib;

public partial class PropertyList
{
  public string                                    FileName   { get; set; }
  public Dictionary<string, List<double>>          Properties { get; set; }
  public List<string>                              Names      { get; set; }
  public List<string>                              Units      { get; set; }
  public List<string>                              Errors     { get; set; }
  public List<string>                              Warnings   { get; set; }
  public bool                                      IsMerged   { get; set; } = false;
  /// <summary>
  /// Used both to pick the list separator and to parse numbers, so decimal marks in the file must
  /// follow this culture.
  /// </summary>
  private CultureInfo                              Culture    { get; set; }
  private bool                                     ZerosAdded { get; set; } = false;


  [GeneratedRegex(@"^[0-9A-Za-z]+$")]
  private static partial Regex SampleIdRegex();
  private readonly Regex regex_sample_id      = SampleIdRegex();
  /// <summary>
  /// A character class of the culture's list separator plus tab, e.g. "[,\t]" for a comma culture,
  /// so either character splits a field.
  /// </summary>
  private readonly Regex regex_list_separator;
  private readonly string list_separator = string.Empty;


  public PropertyList(string file_path, CultureInfo culture) : this(culture)
  {
    FileName = file_path;
    Read(file_path);
  }


  /// <summary>
  /// Names, Units, Errors and Warnings are assigned by reference, so both instances share those
  /// lists; Properties starts empty from the chained constructor.
  /// </summary>
  public PropertyList(PropertyList property_list) : this(property_list.Culture)
  {
    FileName   = property_list.FileName;
    Names      = property_list.Names;
    Units      = property_list.Units;
    ZerosAdded = property_list.ZerosAdded;
    Errors     = property_list.Errors;
    Warnings   = property_list.Warnings;
    IsMerged   = property_list.IsMerged;
  }


  public PropertyList(CultureInfo culture)
  {
    FileName        = string.Empty;
    Properties      = new Dictionary<string, List<double>>();
    Names           = new List<string>();
    Units           = new List<string>();
    ZerosAdded      = false;
    Errors          = new List<string>();
    Warnings        = new List<string>();
    IsMerged        = false;

    Culture         = culture;
    list_separator  = culture.TextInfo.ListSeparator;
    regex_list_separator = new Regex("[" + list_separator + "\t]");
  }


  public bool Contains(string sample_id)
  {
    return Properties.ContainsKey(sample_id);
  }


  /// <summary>
  /// The first column of every row is the sample ID, so the header and unit rows are read from
  /// index 1 onward. Each data row must then carry exactly Names.Count values.
  /// </summary>
  public void Read(string file_path)
  {
    using var     stream_reader = File.OpenText(file_path);
    string?       line;

    // read header
    if ((line = stream_reader.ReadLine()) is null)
    {
      throw new Exception(Unix.Catalog.GetString("Empty properties file."));
    }

    string[]      splitted = regex_list_separator.Split(line);
    if (splitted.Length < 2)
    {
      throw new Exception(Unix.Catalog.GetString("Invalid header format: No property names found."));
    }

    List<string> names = new();

    // A header cell containing characters that Path rejects in file names has each such character
    // stripped, and the change is logged as a warning, e.g. "a/b" becomes "ab".
    for (int i = 1; i < splitted.Length; ++i)
    {
      splitted[i] = splitted[i].Trim();

      var invalid = Path.GetInvalidFileNameChars();

      if (splitted[i].IndexOfAny(invalid) != -1)
      {
        var name = splitted[i];

        for (int j = 0; j < invalid.Length; ++j)
        {
          splitted[i] = Regex.Replace(splitted[i], Regex.Escape(invalid[j].ToString()), string.Empty);
        }

        LogWriter.AddEntry(LogType.Warning,
          splitted[i],
          Unix.Catalog.GetString("in properties.csv"),
          Unix.Catalog.GetString("in properties.csv"),
          string.Format(
            Unix.Catalog.GetString("Renamed due to forbidden characters. Previous name: {0}"),
            name),
          false);
      }

      names.Add(splitted[i].Trim());
    }

    Names = names;

    // read units
    line       = stream_reader.ReadLine();
    splitted   = regex_list_separator.Split(line);

    List<string>  units = new();

    for (int i = 1; i < splitted.Length; ++i)
    {
      units.Add(splitted[i].Trim());
    }

    Units = units;

    // read data lines
    while ((line = stream_reader.ReadLine()) is not null)
    {
      splitted = regex_list_separator.Split(line);
      // Rows with fewer than two fields, such as blank lines, are skipped silently instead of
      // failing the column-count check.
      if (splitted.Length >= 2)
      {
        if (splitted.Length - 1 != names.Count)
        {
          throw new Exception(Unix.Catalog.GetString("Invalid data format: Wrong number of property entries found."));
        }

        var id = splitted[0].Trim();

        if (!regex_sample_id.IsMatch(id))
        {
          throw new Exception(string.Format(
                Unix.Catalog.GetString("Sample Id '{0}' in properties file does not correspond to the allowed sample id format (\"^[0-9A-Za-z]+$\")."),
                id));
        }

        List<double>  values = new();

        for (int i = 1; i < splitted.Length; ++i)
        {
          // An empty cell is stored as NaN so that FillEmptyProperties can later tell missing
          // entries from real zeros.
          if (string.IsNullOrEmpty(splitted[i]))
          {
            values.Add(double.NaN);
          }
          else
          {
            // Only a sign, the culture's decimal mark and an exponent are allowed, so a thousands
            // separator in a value makes Parse throw.
            values.Add(double.Parse(splitted[i].Trim(),
                  NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
                  Culture));
          }
        }

        // On a duplicate ID the first row is kept, and the later one is reported in Errors instead
        // of replacing it.
        if (!Properties.TryAdd(id, values))
        {
          Errors.Add(string.Format(
                Unix.Catalog.GetString("ID '{0}' already exists"),
                id));
        }
      }
    }
  }


  /// <summary>
  /// Merges another table's samples into this one, reordering its columns first when its names
  /// differ in order. IDs already present keep their existing values and only add a warning. The
  /// added value lists are the other table's list objects or freshly built reordered ones.
  /// </summary>
  public void AddIdList(PropertyList property_list)
  {
    PropertyList  use_list;

    if (!IsEqualList(Names, property_list.Names))
    {
      // use new list
      use_list = ExchangePositionInList(property_list);
    }
    else
    {
      use_list = property_list;
    }

    // add sample ids
    foreach (var item in use_list.Properties)
    {
      if (Properties.ContainsKey(item.Key))
      {
        Warnings.Add(string.Format(Unix.Catalog.GetString("Redundant ID entry '{0}'"), item.Key));
      }
      else
      {
        Properties.Add(item.Key, item.Value);
      }
    }
  }


  /// <summary>
  /// Builds a copy of the other table whose columns follow this table's name order. For example, if
  /// this table has names [A,B] and the other has [B,A], reorder becomes [1,0], and each row [b,a]
  /// becomes [a,b]. A differing column count is recorded in Errors and also thrown.
  /// </summary>
  private PropertyList ExchangePositionInList(PropertyList property_list)
  {
    if (Names.Count != property_list.Names.Count)
    {
      Errors.Add(Unix.Catalog.GetString("Different number of property names in property files"));
      throw new Exception(Unix.Catalog.GetString("Different number of property names in property files"));
    }
    else
    {
      Warnings.Add(string.Format(Unix.Catalog.GetString("Columns of property entries exchanged for file '{0}'"), property_list.FileName));
    }

    var new_properties = new PropertyList(property_list.Culture)
    {
      FileName = property_list.FileName,
    };

    int[] reorder = new int[Names.Count];

    // fill names
    for (int i = 0; i < Names.Count; ++i)
    {
      var idx = property_list.Names.IndexOf(Names[i]);

      new_properties.Names.Add(property_list.Names[idx]);
      new_properties.Units.Add(property_list.Units[idx]);
      reorder[i] = idx;
    }

    // fill property values
    foreach (var item in property_list.Properties)
    {
      var list = new List<double>();

      for (int i = 0; i < Names.Count; ++i)
      {
        list.Add(item.Value[reorder[i]]);
      }

      new_properties.Properties.Add(item.Key, list);
    }

    return new_properties;
  }


  /// <summary>
  /// An ordinal, order-sensitive comparison, so the same names in another order count as unequal.
  /// </summary>
  public static bool IsEqualList(List<string> lhs, List<string> rhs)
  {
    if (lhs.Count != rhs.Count) return false;

    for (int i = 0; i < lhs.Count; ++i)
    {
      if (lhs[i] != rhs[i]) return false;
    }

    return true;
  }


  /// <summary>
  /// Keeps only the columns named in model_properties, in that list's order. For example, model
  /// [C,A] over names [A,B,C] gives names [C,A], and each row [a,b,c] becomes [c,a]. Model names
  /// with no match are dropped without notice, and the result has a fresh dictionary under the
  /// source culture.
  /// </summary>
  public static PropertyList ReduceToModelProperties(List<string> model_properties, PropertyList property_list)
  {
    PropertyList  reduced = new(property_list.Culture);

    for (int i = 0; i < model_properties.Count; ++i)
    {
      for (int j = 0; j < property_list.Names.Count; ++j)
      {
        if (property_list.Names[j].Equals(model_properties[i]))
        {
          reduced.Names.Add(property_list.Names[j]);
          reduced.Units.Add(property_list.Units[j]);
        }
      }
    }

    foreach (var item in property_list.Properties)
    {
      List<double> properties = new();

      for (int i = 0; i < model_properties.Count; ++i)
      {
        for (int j = 0; j < property_list.Names.Count; ++j)
        {
          if (model_properties[i].Equals(property_list.Names[j]))
          {
            properties.Add(item.Value[j]);
          }
        }
      }

      reduced.Properties.Add(item.Key, properties);
    }

    return reduced;
  }


  /// <summary>
  /// Overwrites every NaN cell in place with 0.0, adding one warning per cell. Value lists shared
  /// with another table see the change as well.
  /// </summary>
  public void FillEmptyProperties()
  {
    foreach (var item in Properties)
    {
      for (int i = 0; i < item.Value.Count; ++i)
      {
        if (double.IsNaN(item.Value[i]))
        {
          item.Value[i] = 0.0;
          ZerosAdded = true;
          Warnings.Add(string.Format
              (Unix.Catalog.GetString("'{0}' Empty item in properties.csv found. Replaced by zero."),
              item.Key));
        }
      }
    }
  }

  public bool IsEmpty
  {
    get { return Properties.Count == 0; }
  }


  public bool HasErrors
  {
    get { return Errors.Count > 0; }
  }

  public bool HasWarnings
  {
    get { return Warnings.Count > 0; }
  }
};
