/*
 * Abstract base for quantification compilers: it stores the arguments, then builds cryptor
 * arguments and creates the database data from them.
 */
using Obrinex.AnalysisModule.Compiler;
using static Obrinex.Common.Cryptography.StandardAes;


namespace Obrinex.AnalysisModule.Quantification
{
  public abstract class QuantifierCompiler : CompilerTemplate
  {
    public QuantifierCompiler(QuantifierADBArgs quantifier_adb_args)
    {
      QuantifierADBArgs         = quantifier_adb_args;
 
      CryptorArgs cryptor_args  = InitializeCryptorArgs();
      InitializeADBData(cryptor_args);
   }


    protected QuantifierADBData QuantifierADBData
    {
      // The cast only succeeds when InitializeADBData has created a QuantifierADBData.
      get => (QuantifierADBData)ADBData;
    }


    protected QuantifierADBArgs QuantifierADBArgs
    {
      get;
      set;
    }
  }
}
