/*
 * Builds the quantifier module's analysis database and installer by overriding steps of the shared
 * QuantifierCompiler. Run creates the compiler and calls Compile with the template directory and a
 * factory for QuantifierMsiCreator. The factory reads ADBData and ServerInfo only when it is
 * invoked. The overrides give the device-key cryptor arguments, the quantifier ADB data and
 * creator, and the server name quantifierserver. They also copy one validation PDF and one
 * additional test PDF per application of the model structure.
 */
using System;
using System.IO;
using Obrinex.AnalysisModule.Compiler;
using Obrinex.AnalysisModule.Quantification;
using Obrinex.Common.IO;
using Obrinex.Common.LogWriter;
using Obrinex.Unix;
using static Obrinex.Common.Cryptography.StandardAes;

namespace Obrinex.QuantifierCompiler
{
    public class QuantifierModuleCompiler : AnalysisModule.Quantification.QuantifierCompiler
    {
        private QuantifierModuleCompiler(QuantifierADBArgs args) : base(args) {}

        /// <summary>
        /// Compiles the quantifier module: the steps of CompilerTemplate in their order.
        /// </summary>
        public static void Run(QuantifierADBArgs args)
        {
            var compiler = new QuantifierModuleCompiler(args);
            compiler.Compile(args.TemplateDir, () => new QuantifierMsiCreator(compiler.ADBData, compiler.ServerInfo));
        }

        protected override CryptorArgs InitializeCryptorArgs()
        {
            return DeviceKeyCryptorArgs.Create(QuantifierADBArgs);
        }

        protected override void InitializeADBData(CryptorArgs cryptor_args)
        {
            ADBData = new QuantifierADBData(QuantifierADBArgs, cryptor_args);
            // The creator gets the ADBData assigned on the line above, so these two assignments
            // must stay in this order.
            ADBCreator = new QuanfierADBCreator(ADBData);
        }

        protected override string ServerName => "quantifierserver";

        /// <summary>
        /// Copies the validation document of each application into the ADB, named after its model class.
        /// </summary>
        protected override void CopyValidationDocuments()
        {
            base.CopyValidationDocuments();

            foreach (var application in QuantifierADBData.ModelStructure.Applications)
            {
                // The target name comes from the application's name, not from the source file.
                CopyDocument(application.ValidationFilePath, ADBData.ADBValidationDocDir, application.Description.ApplicationName);
            }
        }

        /// <summary>
        /// Copies the additional test document of each application into the ADB, named after its model class.
        /// </summary>
        protected override void CopyAdditionalTestDocuments()
        {
            base.CopyAdditionalTestDocuments();

            foreach (var application in QuantifierADBData.ModelStructure.Applications)
            {
                CopyDocument(application.AdditionalTestFilePath, ADBData.ADBAdditionalTestDocDir, application.Description.ApplicationName);
            }
        }

        /// <summary>
        /// A null or empty path means the application has no such document and nothing is copied.
        /// </summary>
        private static void CopyDocument(string file, string dir, string model_class_name)
        {
            if (string.IsNullOrEmpty(file))
            {
                return;
            }

            Directory.CreateDirectory(dir);
            // The file is named after the converted model class name plus ".pdf" and overwrites an
            // existing one. Two applications whose names convert to the same file name leave only
            // the later copy.
            File.Copy(file, Path.Combine(dir, FileIOHelper.ConvertToValidFilename(model_class_name) + ".pdf"), true);
        }

        protected override void InitializeServerDlls()
        {
            CopyServerFiles();
        }
    }
}
