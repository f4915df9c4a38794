/*
 * Quantification installer creator that passes the database data and server info unchanged to
 * MsiCreator and adds nothing else.
 */
using Obrinex.AnalysisModule.Access;
using Obrinex.AnalysisModule.Compiler.MSI;


namespace Obrinex.AnalysisModule.Quantification
{
  public class QuantifierMsiCreator : MsiCreator
  {
    #region Constructors
    

    public QuantifierMsiCreator( ADBData data, AnalysisServerInfo server_info) : base(data, server_info)
    {
    }


    #endregion
  }
}
