/*
 * Base for identification compilers. The constructor stores the arguments before building the
 * cryptor arguments and using them to initialize the database data. IdentADBData exposes that data
 * cast to its identification type.
 */
using Obrinex.AnalysisModule.Compiler;
using static Obrinex.Common.Cryptography.StandardAes;

namespace Obrinex.AnalysisModule.Identification
{
    public abstract class IdentCompiler : CompilerTemplate
    {
        public IdentCompiler(IdentADBArgs ident_adb_args)
        {
            this.IdentADBArgs = ident_adb_args;
            CryptorArgs cryptor_args = this.InitializeCryptorArgs();
            this.InitializeADBData(cryptor_args);
        }

        protected IdentADBData IdentADBData => (IdentADBData)this.ADBData;

        protected IdentADBArgs IdentADBArgs { get; set; }
    }
}
