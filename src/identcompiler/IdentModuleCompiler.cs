/*
 * Builds the ident module's analysis database and installer by overriding steps of the shared
 * IdentCompiler. Run creates the compiler and calls Compile with the template directory and a
 * factory for IdentMsiCreator. The overrides supply device-key cryptor arguments and
 * IdentModuleADBData, whose model structure is read from model_structure.xml in the model
 * directory. They also set the server name identserver and copy PDF documents from the validation
 * document directory. InitializeADBData sets ADBData and ADBCreator together.
 */
using System;
using System.IO;
using Obrinex.AnalysisModule.Compiler;
using Obrinex.AnalysisModule.Identification;
using Obrinex.Common.LogWriter;
using Obrinex.Unix;
using static Obrinex.Common.Cryptography.StandardAes;

namespace Obrinex.IdentCompiler
{
    /// <summary>
    /// Ident module data: the model structure is the file model_structure.xml of the model directory.
    /// </summary>
    public class IdentModuleADBData : IdentADBData
    {
        public const string MODEL_STRUCTURE_FILE = "model_structure.xml";

        public IdentModuleADBData(IdentADBArgs args, CryptorArgs cryptor_args) : base(args, cryptor_args, true, false) {}

        protected override void InitializeModelStructure()
        {
            LogWriter.AddEntry(LogType.Debug, Catalog.GetString("Initializing model structure ..."), true);
            // The structure is read from the model directory joined with the file name, so
            // /models/a gives /models/a/model_structure.xml.
            ModelStructure = Chemometrics.CID.ModelStructure.Structure.Read(Path.Combine(Args.ModelDir, MODEL_STRUCTURE_FILE));
        }
    }

    public class IdentModuleCompiler : AnalysisModule.Identification.IdentCompiler
    {
        private IdentModuleCompiler(IdentADBArgs args) : base(args) {}

        /// <summary>
        /// Compiles the ident module: the steps of CompilerTemplate in their order.
        /// </summary>
        public static void Run(IdentADBArgs args)
        {
            var compiler = new IdentModuleCompiler(args);
            // The lambda reads compiler.ADBData and compiler.ServerInfo when Compile calls it, not
            // when Run passes it.
            compiler.Compile(args.TemplateDir, () => new IdentMsiCreator(compiler.ADBData, compiler.ServerInfo));
        }

        protected override CryptorArgs InitializeCryptorArgs()
        {
            return DeviceKeyCryptorArgs.Create(IdentADBArgs);
        }

        protected override void InitializeADBData(CryptorArgs cryptor_args)
        {
            ADBData = new IdentModuleADBData(IdentADBArgs, cryptor_args);
            // The creator receives the ADBData assigned just above, so swapping these two lines
            // would hand it the previous value.
            ADBCreator = new IdentADBCreator(ADBData);
        }

        protected override string ServerName => "identserver";

        /// <summary>
        /// Copies the validation documents (PDF files named after the model classes) of --validation-doc-dir into the ADB.
        /// </summary>
        protected override void CopyValidationDocuments()
        {
            // The base class copies its documents first; the PDFs are added afterwards.
            base.CopyValidationDocuments();

            // Without a validation document directory, only the base class's copying happens.
            if (string.IsNullOrEmpty(IdentADBData.ValidationDocDir))
            {
                return;
            }

            Directory.CreateDirectory(ADBData.ADBValidationDocDir);
            // Only PDFs directly in the directory are copied, not those in subdirectories. Each
            // keeps its file name and overwrites any file already there.
            foreach (string file in Directory.GetFiles(IdentADBData.ValidationDocDir, "*.pdf"))
            {
                File.Copy(file, Path.Combine(ADBData.ADBValidationDocDir, Path.GetFileName(file)), true);
            }
        }

        /// <summary>
        /// Copies additional-tests.pdf and update-changes.pdf of --validation-doc-dir, where present, to where the server reads them.
        /// </summary>
        protected override void CopyAdditionalTestDocuments()
        {
            base.CopyAdditionalTestDocuments();

            if (string.IsNullOrEmpty(IdentADBData.ValidationDocDir))
            {
                return;
            }

            CopyDocument("additional-tests.pdf", ADBData.ADBAdditionalTestDocDir);
            // The two documents go to different places: additional tests to the additional test
            // directory, update changes to the ADB's temporary directory.
            CopyDocument("update-changes.pdf", ADBData.ADBTmpDir);
        }

        /// <summary>
        /// A missing source file is skipped silently. Otherwise the target directory is created if
        /// needed and an existing copy is overwritten.
        /// </summary>
        private void CopyDocument(string name, string dir)
        {
            string file = Path.Combine(IdentADBData.ValidationDocDir, name);
            if (File.Exists(file))
            {
                Directory.CreateDirectory(dir);
                File.Copy(file, Path.Combine(dir, name), true);
            }
        }

        protected override void InitializeServerDlls()
        {
            // This step does nothing beyond copying the server files.
            CopyServerFiles();
        }
    }
}
