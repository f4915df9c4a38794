/*
 * Loads one application from its directory. The constructor reads application_description.xml into
 * Description, logs the name, then resolves the optional validation and additional-test PDFs. Both
 * PDFs are looked up in the validation_doc subfolder. A document flagged in the description but
 * missing on disk throws, so construction either completes or fails as a whole.
 */
using System;
using System.IO;
using Obrinex.AnalysisModule.PlsStructure;
using Obrinex.Common.IO;
using Obrinex.Common.LogWriter;
using Obrinex.Unix;


namespace Obrinex.AnalysisModule.PlsnStructure
{
    public class PlsnApplicationLoader
    {
        public PlsnApplicationLoader(string application_dir)
        {
            this.ApplicationDirPath = application_dir;
            ValidationDirPath = Path.Combine(application_dir, "validation_doc");

            string description_application_path = Path.Combine(this.ApplicationDirPath, "application_description.xml");
            // Description must be set before the two Add calls below, since both read its flags
            // and ApplicationName.
            Description = PlsnApplication.Read(description_application_path);
            LogWriter.AddEntry(LogType.Info, "Opening application " + Description.ApplicationName, true);
            AddValidationFilePath();
            AddAdditionalTestFilePath();
        }

        #region Auxiliary methods

        void AddValidationFilePath()
        {
            if (!Description.HasValidationDocument) return;

            LogWriter.AddEntry(LogType.Info, "Look for validation document.", true);
            // The path is built in three steps: the file-safe form of the application name, a
            // fixed suffix, then the folder. If the converted name were Foo, the result would be
            // validation_doc/Foo_validation.pdf under the application directory.
            this.ValidationFilePath = FileIOHelper.ConvertToValidFilename(Description.ApplicationName);
            this.ValidationFilePath += "_validation.pdf";
            this.ValidationFilePath = Path.Combine(ValidationDirPath, ValidationFilePath);
            if (!File.Exists(this.ValidationFilePath))
            {
                throw new Exception(string.Format(Catalog.GetString("Application '{0}' doesn't have a validation file {1}."), Description.ApplicationName, ValidationFilePath));
            }
        }

        void AddAdditionalTestFilePath()
        {
            // When the flag is false, AdditionalTestFilePath stays null.
            if (!Description.HasAdditionalTestDocument) return;

            LogWriter.AddEntry(LogType.Info, "Look for additional test document.", true);
            this.AdditionalTestFilePath = FileIOHelper.ConvertToValidFilename(Description.ApplicationName);
            this.AdditionalTestFilePath += "_additional_test.pdf";
            // This also uses ValidationDirPath, so both documents share the validation_doc folder.
            this.AdditionalTestFilePath = Path.Combine(ValidationDirPath, AdditionalTestFilePath);
            if (!File.Exists(this.AdditionalTestFilePath))
            {
                throw new Exception(string.Format(Catalog.GetString("Application '{0}' doesn't have a additional test file {1}."), Description.ApplicationName, AdditionalTestFilePath));
            }
        }

        #endregion
        #region Properties
        public PlsnApplication Description { get; private set; }

        string ApplicationDirPath { get; set; }
        string ValidationDirPath { get; set; }

        public string AdditionalTestFilePath { get; private set; }

        public string ValidationFilePath { get; private set; }
        #endregion
    }
}
