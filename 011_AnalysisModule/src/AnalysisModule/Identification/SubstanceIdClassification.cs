/*
 * Groups string-keyed lookup tables used in identification. Two dictionaries map strings to
 * IdentClassification values and one maps strings to IdentSubstance values. Resolvers bundles one
 * of each, and IdentADBResolver keys a Resolvers bundle by string. Each type only adds a
 * parameterless constructor to its base dictionary, so lookups, duplicate keys and missing keys
 * behave exactly as in Dictionary.
 */
using System.Collections.Generic;

namespace Obrinex.AnalysisModule.Identification
{
  public class SubstanceIdClassificationResolver : Dictionary<string, IdentClassification>
  {
    #region Constructors


    public SubstanceIdClassificationResolver() : base()
    {
    }


    #endregion
  }


  public class SampleIdClassificationResolver : Dictionary<string, IdentClassification>
  {
    #region Constructors


    public SampleIdClassificationResolver() : base()
    {
    }


    #endregion
  }


  public class SampleIdSubstanceResolver : Dictionary<string, IdentSubstance>
  {
    #region Constructors


    public SampleIdSubstanceResolver() : base()
    {
    }


    #endregion
  }


  public class Resolvers
  {
    #region Constructors


    public Resolvers() : base()
    {
      // All three tables start empty but non-null, so callers can add entries without creating the
      // tables first.
      SubstanceIdClassificationResolver   = new();
      SampleIdClassificationResolver      = new();
      SampleIdSubstanceResolver           = new();
    }


    #endregion
    #region Public Members


    public SubstanceIdClassificationResolver SubstanceIdClassificationResolver
    {
      get;
      set;
    }


    public SampleIdClassificationResolver SampleIdClassificationResolver
    {
      get;
      set;
    }


    public SampleIdSubstanceResolver SampleIdSubstanceResolver
    {
      get;
      set;
    }


    #endregion
  }


  public class IdentADBResolver : Dictionary<string, Resolvers>
  {
    #region Constructors


    public IdentADBResolver() : base()
    {
    }


    #endregion
  }
}
