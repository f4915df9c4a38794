/*
 * Specialises the database creator for quantification: model classes come from
 * QuantifierModelClassCreator, and the custom classifier step does nothing.
 */
using Obrinex.AnalysisModule.Access;
using static Obrinex.Common.Cryptography.StandardAes;


namespace Obrinex.AnalysisModule.Quantification
{
  public class QuanfierADBCreator : ADBCreator
  {
    #region Constructors

    
    public QuanfierADBCreator( ADBData adb_data ) : base(adb_data)
    {
    }


    #endregion
    #region Private Members


    protected override void CreateModelClasses()
    {
      // The as-cast yields null if the data is not a QuantifierADBData.
      QuantifierModelClassCreator.Run(ADBData as QuantifierADBData);
    }


    protected override void CreateCustomClassifier()
    {
    }


    #endregion
  }
}
