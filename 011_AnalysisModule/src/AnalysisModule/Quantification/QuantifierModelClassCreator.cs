/*
 * Fills a quantification database's tables from its PLS model structure. Run creates a private
 * instance and calls three steps in order. First, ModelTable gets one entry per application with
 * its sub-models nested beneath it. Next, FlattenModelTable gets every entry that is not None,
 * keyed by id; this is read from ModelTable, so it needs the first step. Last, ModelClassTable
 * gets one QuantifierModelClass per application, keyed by name.
 */
using Obrinex.AnalysisModule.Access;

using System.Collections.Generic;


using Obrinex.AnalysisModule.PlsnStructure;

namespace Obrinex.AnalysisModule.Quantification
{
  public class QuantifierModelClassCreator
  {
    public static void Run( QuantifierADBData adb_data )
    {
      QuantifierModelClassCreator creator = new(adb_data);
     
      // create model table
      creator.CreateModelEntries();
      creator.CreateFlattenModelTable();

      // create model classes by application
      creator.CreateQuantifierModelClassEntries();
    }


    private QuantifierModelClassCreator( QuantifierADBData adb_data )
    {
      ADBData       = adb_data;
    }


    private void CreateModelEntries()
    {
      // Entries are keyed by application id, so Dictionary.Add throws if two applications share an
      // id.
      foreach(PlsnApplicationLoader application in ADBData.ModelStructure.Applications)
      {
        // application is added first for ensuring first position in Dictionary
        ModelCryptorEntry application_model_cryptor_entry   = new()
        {
          Name                      = application.Description.ApplicationName,
          Id                        = application.Description.ApplicationId,
          ModelType                 = AnalysisResultType.None
        };

        // Sub-models become Plsn entries under the application entry. The application's own type
        // None marks it as a container that is not loaded itself.
        foreach(PlsnModelData sub_model in application.Description.ModelData)
        {
          ModelCryptorEntry sub_model_cryptor_entry   = new()
          {
            Name                      = sub_model.Name,
            Id                        = sub_model.Id,
            ModelType                 = AnalysisResultType.Plsn
          };
          application_model_cryptor_entry.SubModels.Add(sub_model_cryptor_entry);
        }

        ADBData.ModelTable.Add(application.Description.ApplicationId, application_model_cryptor_entry);
      }
    }


    /// <summary>
    /// Recursive: the first call passes no list and starts from all ModelTable values, and each
    /// nested call walks one entry's SubModels. For an application A with sub-models M1 and M2, A
    /// is skipped because its type is None, and M1 and M2 are added under their ids. An id that is
    /// already present is skipped rather than added twice.
    /// </summary>
    private void CreateFlattenModelTable( List<ModelCryptorEntry> models = null)
    {
      if(models == null)
      {
        models                        = new(ADBData.ModelTable.Values);
      }

      foreach(ModelCryptorEntry model in models)
      {
        if(model.ModelType != AnalysisResultType.None && !ADBData.FlattenModelTable.ContainsKey(model.Id))
        {
          ADBData.FlattenModelTable.Add(model.Id, model);
        }

        CreateFlattenModelTable(model.SubModels);
      }
    }


    private void CreateQuantifierModelClassEntries()
    {
      foreach(PlsnApplicationLoader application in ADBData.ModelStructure.Applications)
      {
        // The two Has document flags are true only when the application supplies a non-empty path,
        // and DefaultSupplierName is always empty.
        QuantifierModelClass quantifier_model_class   = new()
        {
          Id                        = application.Description.ApplicationId,
          Name                      = application.Description.ApplicationName,
          AccessDefinitionName      = application.Description.AccessDefName,
          DefaultSupplierName       = string.Empty,
          SubstanceType             = application.Description.SubstanceType,
          HasValidationDocument     = !string.IsNullOrEmpty(application.ValidationFilePath),
          HasAdditionalTestDocument = !string.IsNullOrEmpty(application.AdditionalTestFilePath),
          
          SubstanceName             = application.Description.SubstanceName, 
          LatinName                 = application.Description.LatinName,
          PdfFileAdditionalTest     = application.AdditionalTestFilePath,
          PlsnApplication           = application.Description
        };
        
        // Keyed by name, so two applications with the same name make Add throw.
        ADBData.ModelClassTable.Add(quantifier_model_class.Name, quantifier_model_class);
      }
    }


    private QuantifierADBData ADBData
    {
      get;
      set;
    }
  }
}
