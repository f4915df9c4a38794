/*
 * Quantification server database. After the base class authenticates a device, it returns the
 * additional-test PDF for a model class. It also predicts a PLS concentration for each sub-model
 * of the requested class and returns them together.
 */
using System;
using System.IO;
using System.Linq;


using Obrinex.AnalysisModule;

using Obrinex.AnalysisModule.Quantification;

using Obrinex.AnalysisModule.PlsnStructure;
using Obrinex.AnalysisModule.Authentication;

using Obrinex.AnalysisModule.Server;
using Obrinex.PlsnLib;
using Obrinex.Unix;


namespace Obrinex.AnalysisModule.Quantification
{
  public class QuantifierServerADB : ServerAdb
  {
    #region Public Members


    public QuantifierServerADB( string dir ) : base(dir)
    {
    }


    public byte[] GetAdditionalPdf( AuthentificationSet authentication )
    {
      AuthenticateDevice(authentication);

      byte[] validationDocument = null;
      // The path is the AdditionalTests folder of the working directory plus the model class name
      // made filename-safe, with .pdf appended.
      var filepath = Path.Combine(Path.Combine(WorkingDirPath, "AdditionalTests"), 
        Common.IO.FileIOHelper.ConvertToValidFilename(authentication.ModelClassName) + ".pdf");

      using var stream_reader = new FileStream(filepath, FileMode.Open, FileAccess.Read);
      {
        validationDocument = new byte[stream_reader.Length];
        stream_reader.Read(validationDocument, 0, (int)stream_reader.Length);
      }

      return validationDocument;
    }


    public PlsnResultSet Quantify( AnalysisRequest analysis_request )
    {
      // Spectra with NaN absorbance are rejected before any model is loaded.
      if(analysis_request.Spectrum.Absorbance.ContainsNaN)
      {
        throw new NotFiniteNumberException(Catalog.GetString("Spectrum contains non-valid numbers."));
      }

      PlsnResultSet accumulated_result_set  = new();
      accumulated_result_set.Absorbance             = analysis_request.Spectrum.Absorbance;

      PlsModel   model            = null;

      // GetModel authenticates the device, checks access and loads the sub-models, so each entry's
      // Model is already set here.
      foreach(ModelCryptorEntry model_entry in GetModel(analysis_request.AuthentificationSet).SubModels)
      {
        model                     = (PlsModel)model_entry.Model;

        // Only the first property response of the first sample response from each prediction is
        // used.
        var result                = model.Predict("Spectrum", analysis_request.Spectrum).SampleResponses.Values.First().PropertyResponses.First();
        double concentration      = result.Value;

        // Clamps the prediction to the range 0 to 100 percent; for example, -3.2 becomes 0 and 104
        // becomes 100.
        if(concentration < 0)
        {
          concentration           = 0;
        }

        if(concentration > 100)
        {
          concentration           = 100;
        }

        double standardError;

        // The standard error depends on the clamped value: 5 gives 2.1, 20 gives 2.2, and any
        // value from 7 to 13 inclusive gives 0.9.
        if(concentration < 7)
        {
          standardError           = 2.1;
        }
        else if(concentration > 13)
        {
          standardError           = 2.2;
        }
        else
        {
          standardError           = 0.9;
        }

        PlsnSingleResult single_result = new()
        {
          ModelId                 = model_entry.Id,
          ModelName               = model_entry.Name,
          ContentInPercent        = concentration,
          StandardError           = standardError
        };
        accumulated_result_set.SingleResults.Add(single_result);

        Console.WriteLine($"{result.Key}: {concentration}");
      }
      // The identifier and version come from the last sub-model processed in the loop.
      accumulated_result_set.Identifier = model.Identifier;
      accumulated_result_set.AnalysisMethodeVersion = $"PLS: {model.PlsVersion}";

      return accumulated_result_set;
    }

    #endregion
  }
}
