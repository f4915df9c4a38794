/*
 * Command-line arguments for building an identification analysis database. On top of the shared
 * template options, it declares a required substance structure XML file and an optional validation
 * document directory. The constructor lets the base class handle the arguments first. It then
 * checks that the structure file was given and exists on disk, so later code can open
 * SubstanceStructureFile directly.
 */
using Obrinex.AnalysisModule.Compiler;
using Obrinex.Common.CommandLineArgsParser;
using Obrinex.Unix;

namespace Obrinex.AnalysisModule.Identification
{
    public class IdentADBArgs : ArgsTemplate
    {
        public IdentADBArgs(string program_name, string[] args) : base(program_name, args)
        {
            // This runs after the base constructor, so the options must already hold their parsed
            // values here.
            this.CheckSubstanceStructure();
        }

        public Option<string> SubstanceStructureFile
        {
            get;
            private set;
        }

        public Option<string> ValidationDocDir
        {
            get;
            private set;
        }

        public override string OutFileSuffix { get; } = AnalysisType.Identification.GetProductName();

        protected override void InitializeOptions()
        {
            base.InitializeOptions();

            this.SubstanceStructureFile = new Option<string>()
            {
                Value = string.Empty,
                LongName = "--substance-structure-file",
                HasParameter = true,
                ParameterName = "XML FILE",
                Parser = StandardParser.FileStringParser,
                Explanation = Catalog.GetString("Set substance structure XML FILE.")
            };

            // This option is not checked after parsing, and it stays empty when omitted.
            this.ValidationDocDir = new Option<string>()
            {
                Value = string.Empty,
                LongName = "--validation-doc-dir",
                HasParameter = true,
                ParameterName = "DIR",
                Parser = StandardParser.DirectoryStringParser,
                Explanation = Catalog.GetString("DIRectory of validation documents")
            };
        }

        private void CheckSubstanceStructure()
        {
            // Option<string> converts to its string value here. An empty value is reported with
            // true, and a path that does not exist is reported with false.
            if (string.IsNullOrEmpty(this.SubstanceStructureFile))
            {
                this.ThrowParameterException(this.SubstanceStructureFile.LongName, true);
            }

            if (!System.IO.File.Exists(this.SubstanceStructureFile))
            {
                this.ThrowParameterException(this.SubstanceStructureFile.LongName, false);
            }
        }
    }
}
