/*
 * Database build data for quantification. The constructor loads the PLS model structure from the
 * model directory named in the arguments. It then copies that structure's locale, creation date,
 * GUID and release id into the overridden metadata properties. The base constructor runs first, so
 * Args is already set when InitPlsStructure reads ModelDir.
 */
using System;

using Obrinex.AnalysisModule.Access;
using Obrinex.AnalysisModule.PlsnStructure;


using Obrinex.Common;
using Obrinex.Common.I18n;
using Obrinex.Common.LogWriter;
using static Obrinex.Common.Cryptography.StandardAes;
using Obrinex.Unix;


namespace Obrinex.AnalysisModule.Quantification
{
  public class QuantifierADBData : Access.ADBData
  {
    public override AnalysisType AnalysisType 
    { 
      get; 
      protected set; 
    } = AnalysisType.Quantification;


    public QuantifierADBData( QuantifierADBArgs quantifier_args, CryptorArgs cryptor_args) : 
      base(quantifier_args, cryptor_args, false)
    {
      InitPlsStructure();
    }


    private void InitPlsStructure()
    {
      LogWriter.AddEntry(LogType.Info, Catalog.GetString("Initializing PLS model structure ..."), fixed_position: true);
      // Must come before the metadata copies below, which all read ModelStructure.ApplicationInfo.
      ModelStructure                        = new(QuantifierArgs.ModelDir);

      // meta data from model structure
      Locale                                = ModelStructure.ApplicationInfo.Locale;
      CreationTime                          = ModelStructure.ApplicationInfo.CreationDate;
      ApplicationGuid                       = ModelStructure.ApplicationInfo.Guid;
      ApplicationId                         = ModelStructure.ApplicationInfo.ReleaseId;
    }


    private QuantifierADBArgs QuantifierArgs
    {
      // This is a direct cast, so it throws InvalidCastException if Args holds any other argument
      // type.
      get => (QuantifierADBArgs)Args;
    }


    public PlsnModelStructure ModelStructure
    {
      get;
      set;
    }


    /// <summary>
    /// These setters are protected, and in this class the values are set only from the loaded model
    /// structure.
    /// </summary>
    public override CatalogLocale.LocaleType Locale
    {
      get;
      protected set;
    }


    public override System.DateTime CreationTime
    {
      get;
      protected set;
    }


    public override Guid ApplicationGuid
    {
      get;
      protected set;
    }


    public override string ApplicationId
    {
      get;
      protected set;
    }
  }
}
