/*
 * Command-line arguments for building a quantification database, with output files tagged by the
 * quantification product name.
 */
using Obrinex.AnalysisModule.Compiler;

using Obrinex.Common.CommandLineArgsParser;


namespace Obrinex.AnalysisModule.Quantification
{
  public class QuantifierADBArgs : Compiler.ArgsTemplate
  {
    public override string OutFileSuffix 
    { 
      get; 
    } = AnalysisType.Quantification.GetProductName();


    #region Constructors


    public QuantifierADBArgs( string program_name, string[] args ) : base(program_name, args)
    {
    }


    #endregion
    #region Private Members


    protected override void InitializeOptions()
    {
      base.InitializeOptions();

      // Runs after the base options exist, so the custom classifier file option is already there
      // to be marked undocumented.
      CustomClassifierFile.Undocumented     = true;
    }


    #endregion
  }
}
