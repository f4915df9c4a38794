/*
 * Holds sample records keyed by a "::"-separated string, together with classification counts,
 * evaluation values and weighted rates, and derives percentages and distinct totals from them.
 * WriteXml packs the scalar statistics into five header strings, each a Pair with a null Value,
 * placed ahead of the dictionary entries, and serializes that list with XmlSerializer. ReadXml
 * reads the list back and fills the header slots in order from the leading null-valued records
 * before adding the remaining records as entries. The custom Add requires the key's first segment
 * to match the sample's Id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;


namespace Obrinex.Chemometrics.Classifier.Legacy
{
  /// <remarks>
  /// Has been replaced by DataContract based implementation.
  /// </remarks>
  [Obsolete("Has been replaced by DataContract based implementation.")]
  public class SampleDictionary : Dictionary<string, SampleInfo>, IXmlSerializable
  {
    #region properties

    public int FalsePositiveCount { get; set; }
    public int TruePositiveCount  { get; set; }
    public int FalseNegativeCount { get; set; }
    public int TrueNegativeCount  { get; set; }
    /// <summary>
    /// Counted on the negative side: it enters the denominator of the three negative-side
    /// percentages and is also included in TotalEvaluationCount.
    /// </summary>
    public int PermissibleMisIdentificationCount { get; set; }
    public HashSet<string> PermissibleMisIdentificationSubstances { get; set; }

    public int ForeignSpectrumCount { get; set; }
    public int ForeignBatchCount    { get; set; }
    public int ForeignSubstanceCount{ get; set; }
    public int ForeignCustomerCount { get; set; }
    
    public double PositiveEvaluationValue { get; set; }
    public double NegativeEvaluationValue { get; set; }
    
    public string PositiveEvaluationPrefix { get; set; }
    public string NegativeEvaluationPrefix { get; set; }
    
    public double WeightedTruePositiveRuleOfThreeRateValue { get; set; }
    public double WeightedTruePositiveRateValue            { get; set; }
    public double WeightedTrueNegativeRuleOfThreeRateValue { get; set; }
    public double WeightedTrueNegativeRateValue            { get; set; }
    public string WeightedTruePositiveRuleOfThreeRatePrefix{ get; set; }
    public string WeightedTrueNegativeRuleOfThreeRatePrefix{ get; set; }
    
    /// <summary>
    /// Never computed here; they are read from fields 1 and 5 of the weighted header and written
    /// back to the same slots, so they survive a round trip unchanged.
    /// </summary>
    private string __obsolete1                              { get; set; }
    private string __obsolete2                              { get; set; }

    public double TruePositiveInPercent
    {
      get
      {
        // The positive-side denominator is TP + FN, and zero returns 0.0 rather than dividing;
        // e.g. TP=45, FN=5 gives 45/50*100 = 90.0.
        if (TruePositiveCount + FalseNegativeCount == 0) return 0.0;
        return TruePositiveCount * 1.0 / (TruePositiveCount + FalseNegativeCount) * 100.0;
      }
    }

    public double FalseNegativeInPercent
    {
      get
      {
        if (TruePositiveCount + FalseNegativeCount == 0) return 0.0;
        return FalseNegativeCount * 1.0 / (TruePositiveCount + FalseNegativeCount) * 100.0;
      }
    }

    public double TrueNegativeInPercent
    {
      get
      {
        // The negative-side denominator includes permissible misidentifications, so TN=80, FP=15,
        // PMI=5 gives tot=100 and TN 80.0%, FP 15.0%, PMI 5.0%, which sum to 100.
        int tot = TrueNegativeCount + FalsePositiveCount + PermissibleMisIdentificationCount;
        
        if (tot == 0) return 0.0;
        return TrueNegativeCount * 1.0 / tot * 100.0;
      }
    }

    public double FalsePositiveInPercent
    {
      get
      {
        int tot = TrueNegativeCount + FalsePositiveCount + PermissibleMisIdentificationCount;
        
        if (tot == 0) return 0.0;
        return FalsePositiveCount * 1.0 / tot * 100.0;
      }
    }

    public double PermissibleMisidentificationInPercent
    {
      get
      {
        int tot = TrueNegativeCount + FalsePositiveCount + PermissibleMisIdentificationCount;
        
        if (tot == 0) return 0.0;
        return PermissibleMisIdentificationCount * 1.0 / tot * 100.0;
      }
    }

    /// <summary>
    /// Sums all five outcome counts, including permissible misidentifications.
    /// </summary>
    public int TotalEvaluationCount { get { return FalsePositiveCount + TruePositiveCount + FalseNegativeCount + TrueNegativeCount + PermissibleMisIdentificationCount; } }

    public List<string> ForeignBatches             { get; set; }
    public List<string> ForeignSubstances          { get; set; }
    public List<string> ForeignCustomers           { get; set; }
    #endregion
  
    
    #region constructors

    public SampleDictionary()
    {
      // Created empty so callers can add to them directly; none of them is written by WriteXml.
      ForeignBatches    = new List<string>();
      ForeignSubstances = new List<string>();
      ForeignCustomers  = new List<string>();
      
      // These values start as NaN until assigned; NaN is written as "NaN" under the invariant
      // culture, and Double.Parse reads it back.
      PositiveEvaluationValue = Double.NaN; NegativeEvaluationValue = Double.NaN; WeightedTrueNegativeRuleOfThreeRateValue = Double.NaN;
      WeightedTruePositiveRuleOfThreeRateValue = Double.NaN; WeightedTrueNegativeRateValue = Double.NaN;
      WeightedTruePositiveRateValue = Double.NaN;
      
      PermissibleMisIdentificationSubstances = new HashSet<string>();
    }


    #endregion

    
    #region public methods

    #region IXmlSerializable
    
    public virtual void WriteXml(XmlWriter writer)
    {
      // Capacity is Count, but five header records are added before the entries.
      var xmlStructure = new List<Pair<string, SampleInfo>>(Count);

      // Header 1 holds four integers in a fixed order that ReadXml's indices 0–3 rely on; changing
      // the order breaks reading of existing files.
      string xmlMainStatistcs = String.Format("{0};{1};{2};{3}",
                                                FalsePositiveCount, TruePositiveCount, FalseNegativeCount, TrueNegativeCount);
      var pair = new KeyValuePair<string, SampleInfo>(xmlMainStatistcs, null);
      xmlStructure.Add(new Pair<string, SampleInfo>(pair));

      string xmlForeignStatistics = String.Format("{0};{1};{2};{3}",
                                                  ForeignSpectrumCount, ForeignBatchCount, ForeignSubstanceCount, ForeignCustomerCount);
      pair = new KeyValuePair<string, SampleInfo>(xmlForeignStatistics, null);
      xmlStructure.Add(new Pair<string, SampleInfo>(pair));
      
      // Header 3 must split into exactly five fields, so a prefix containing ';' shifts the fields
      // and ReadXml then skips this header. A null prefix is written as empty and read back as "",
      // not null.
      string xmlEvaluationStatistics = String.Format("{0};{1};{2};{3};{4}",
                                                     PermissibleMisIdentificationCount,
                                                     PositiveEvaluationValue.ToString(CultureInfo.InvariantCulture), PositiveEvaluationPrefix,
                                                     NegativeEvaluationValue.ToString(CultureInfo.InvariantCulture), NegativeEvaluationPrefix);
      pair = new KeyValuePair<string, SampleInfo>(xmlEvaluationStatistics, null);
      xmlStructure.Add(new Pair<string, SampleInfo>(pair));

      // Header 4 interleaves values and strings in eight slots; ReadXml reads values from 0, 2, 4
      // and 6 and strings from 1, 3, 5 and 7.
      string xmlWeightedStatistics = String.Format("{0};{1};{2};{3};{4};{5};{6};{7}",
                                                   WeightedTruePositiveRuleOfThreeRateValue.ToString(CultureInfo.InvariantCulture), __obsolete1,
                                                   WeightedTruePositiveRateValue.ToString(CultureInfo.InvariantCulture), WeightedTruePositiveRuleOfThreeRatePrefix,
                                                   WeightedTrueNegativeRuleOfThreeRateValue.ToString(CultureInfo.InvariantCulture), __obsolete2,
                                                   WeightedTrueNegativeRateValue.ToString(CultureInfo.InvariantCulture), WeightedTrueNegativeRuleOfThreeRatePrefix);
      pair = new KeyValuePair<string, SampleInfo>(xmlWeightedStatistics, null);
      xmlStructure.Add(new Pair<string, SampleInfo>(pair));

      // Header 5 lists the substances, each followed by "\n"; an empty set gives an empty string,
      // so substance names must not contain a newline.
      var permissibleMisIdSubsetancesString = String.Empty;

      foreach (var s in PermissibleMisIdentificationSubstances)
      {
        permissibleMisIdSubsetancesString += s + "\n";
      }

      pair = new KeyValuePair<string, SampleInfo>(permissibleMisIdSubsetancesString, null);
      xmlStructure.Add(new Pair<string, SampleInfo>(pair));

      // Real entries follow the five headers and are distinguished from them only by having a
      // non-null Value.
      foreach (KeyValuePair<string, SampleInfo> item in this)
      {
        xmlStructure.Add(new Pair<string, SampleInfo>(item));
      }

      // Pair is used because KeyValuePair exposes read-only properties, which XmlSerializer does
      // not write.
      var xmlSerializer = new XmlSerializer(xmlStructure.GetType());
      xmlSerializer.Serialize(writer, xmlStructure);
    }
    

    public virtual void ReadXml(XmlReader reader)
    {
      // Steps past the wrapper start element so the serializer sees the list element.
      reader.Read();

      var xmlSerializer = new XmlSerializer(typeof(List<Pair<string, SampleInfo>>));

      var xmlStructure = (List<Pair<string, SampleInfo>>)xmlSerializer.Deserialize(reader);

      string[] xmlMainStatistics = null;
      string[] xmlForeignStatistics = null;
      string[] xmlEvaluationStatistics = null;
      string[] xmlWeightedStatistics = null;
      string[] xmlPermissibleMisIdSubstancesStatistics = null;

      foreach (Pair<string, SampleInfo> item in xmlStructure)
      {
        // The first null-valued record is always taken as the main counts, and the second as the
        // foreign counts.
        if (item.Value == null && xmlMainStatistics == null)
        {
          xmlMainStatistics = item.Key.Split(';');

          FalsePositiveCount = Int32.Parse(xmlMainStatistics[0]);
          TruePositiveCount  = Int32.Parse(xmlMainStatistics[1]);
          FalseNegativeCount = Int32.Parse(xmlMainStatistics[2]);
          TrueNegativeCount  = Int32.Parse(xmlMainStatistics[3]);
        } 
        else if (item.Value == null && xmlForeignStatistics == null)
        {
          xmlForeignStatistics = item.Key.Split(';');
          
          ForeignSpectrumCount = Int32.Parse(xmlForeignStatistics[0]);
          ForeignBatchCount    = Int32.Parse(xmlForeignStatistics[1]);
          ForeignSubstanceCount = Int32.Parse(xmlForeignStatistics[2]);
          ForeignCustomerCount    = Int32.Parse(xmlForeignStatistics[3]);
        }
        else
        {
          // The evaluation header is accepted only with exactly five fields; otherwise the same
          // record falls through and is tried as the weighted header, then as the substance list.
          if (item.Value == null && xmlEvaluationStatistics == null)
          {
            xmlEvaluationStatistics = item.Key.Split(';');

            // A length check is used here but not for the first two headers, whose Int32.Parse
            // calls would throw on malformed or short input.
            if (xmlEvaluationStatistics.Length == 5)
            {
              PermissibleMisIdentificationCount = Int32.Parse(xmlEvaluationStatistics[0]);
              
              PositiveEvaluationValue           = Double.Parse(xmlEvaluationStatistics[1], CultureInfo.InvariantCulture);
              PositiveEvaluationPrefix          = xmlEvaluationStatistics[2];
                        
              NegativeEvaluationValue           = Double.Parse(xmlEvaluationStatistics[3], CultureInfo.InvariantCulture);
              NegativeEvaluationPrefix          = xmlEvaluationStatistics[4];
              
              continue;
            }
          }

          if (item.Value == null && xmlWeightedStatistics == null)
          {
            xmlWeightedStatistics = item.Key.Split(';');

            // Eight fields are required, matching the format written by WriteXml.
            if (xmlWeightedStatistics.Length == 8)
            {
              WeightedTruePositiveRuleOfThreeRateValue = Double.Parse(xmlWeightedStatistics[0], CultureInfo.InvariantCulture);
              WeightedTruePositiveRateValue            = Double.Parse(xmlWeightedStatistics[2], CultureInfo.InvariantCulture);
              WeightedTruePositiveRuleOfThreeRatePrefix= xmlWeightedStatistics[3];

              WeightedTrueNegativeRuleOfThreeRateValue = Double.Parse(xmlWeightedStatistics[4], CultureInfo.InvariantCulture);
              WeightedTrueNegativeRateValue            = Double.Parse(xmlWeightedStatistics[6], CultureInfo.InvariantCulture);
              WeightedTrueNegativeRuleOfThreeRatePrefix= xmlWeightedStatistics[7];
              
              __obsolete1 = xmlWeightedStatistics[1];
              __obsolete2 = xmlWeightedStatistics[5];

              continue;
            }
          }

          if (item.Value == null && xmlPermissibleMisIdSubstancesStatistics == null)
          {
            // Empty lines are dropped, and each remaining name is stripped of '\r', so a list
            // written as "A\nB\n" yields {A, B}.
            xmlPermissibleMisIdSubstancesStatistics = item.Key.Split(new [] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            
            if (item.Value == null)
            {
              foreach (string xmlPermissibleMisIdSubstance in xmlPermissibleMisIdSubstancesStatistics)
              {
                if (!String.IsNullOrEmpty(xmlPermissibleMisIdSubstance?.Trim('\r')))
                {
                  PermissibleMisIdentificationSubstances.Add(xmlPermissibleMisIdSubstance.Trim('\r'));
                }
              }

              continue;
            }
          }

          // Records that reach this point go through the checking Add below, not directly into the
          // base dictionary.
          Add(item.Key, item.Value);
        }
      }

      // Consumes the wrapper end element so the caller's reader continues after this object.
      reader.Read();
    }


    /// <summary>
    /// Hides the base Add, so the Id check runs only when the call is made through a
    /// SampleDictionary reference.
    /// </summary>
    public void Add(string key, SampleInfo sample)
    {
      // The id is the text before the first "::"; "B17::C3::S9" gives "B17", and a key without
      // "::" uses the whole key.
      string id = key.Split(new [] { "::" }, StringSplitOptions.None)[0];

      // A sample with an empty or null Id is accepted under any key; a non-empty Id must equal the
      // id segment, or ArgumentException is thrown.
      if (!String.IsNullOrEmpty(sample.Id) && sample.Id != id)
      {
        throw new ArgumentException(Obrinex.Unix.Catalog.GetString("Cannot add batch info: Dictionary key and batch info ID must be consistent."));
      }

      base.Add(key, sample);
    }
    
    
    /// <remarks>Has not been implemented and is a stub only!</remarks>
    public virtual XmlSchema GetSchema()
    {
      return null;
    }


    #endregion
    #endregion


    #region statistics computation

    public int TotalSpectrumCount
    {
      get
      {
        var spectrumCount = 0;
        
        // Adds up SpectrumCount over all entries, so an empty dictionary gives 0.
        foreach (SampleInfo batch in Values)
        {
          spectrumCount += batch.SpectrumCount;
        }

        return spectrumCount;
      }
    }


    public int TotalCustomerCount
    {
      get
      {
        var customer = new HashSet<string>();

        foreach (string key in Keys)
        {
          // Counts distinct second segments; a key with fewer than two segments makes this getter
          // throw IndexOutOfRangeException.
          string c = key.Split(new [] { "::" }, StringSplitOptions.None)[1];
          customer.Add(c);
        }

        return customer.Count;
      }
    }
    
    
    public int TotalCustomerSampleCount
    {
      get
      {
        var ids = new HashSet<string>();

        foreach (string key in Keys)
        {
          // Counts distinct third segments across all keys, so the same third segment under
          // different customers is counted once.
          string c = key.Split(new [] { "::" }, StringSplitOptions.None)[2];
          ids.Add(c);
        }

        return ids.Count;
      }
    }
    #endregion


    #region nested type: Pair<TKey, TValue>

    /// <summary>
    /// A mutable key/value holder with public fields, which XmlSerializer can both write and
    /// populate when reading.
    /// </summary>
    public struct Pair<TKey, TValue>
    {
      public TKey   Key;
      public TValue Value;

      
      public Pair(KeyValuePair<TKey, TValue> pair)
      {
        Key   = pair.Key;
        Value = pair.Value;
      }
    }
    #endregion
  }
}
