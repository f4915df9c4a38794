/*
 * Template for building an ADB. Create runs its steps in a fixed order against one shared ADBData,
 * and subclasses supply model-class and custom-classifier creation.
 */
#region using directives

using Obrinex.AnalysisModule.Compiler;
using Obrinex.AnalysisModule.CustomClassification;
using Obrinex.AnalysisModule.Identification;
using Obrinex.AnalysisModule.Quantification;
using Obrinex.Common.Cryptography;
using static Obrinex.Common.Cryptography.StandardAes;
using Obrinex.Common.LogWriter;
using Obrinex.Spectroscopy.Method;
using Obrinex.Unix;

#endregion

namespace Obrinex.AnalysisModule.Access
{
    public abstract class ADBCreator
    {
        #region public methods
        protected ADBCreator(ADBData adb_data)
        {
            this.ADBData = adb_data;
        }

        /// <summary>
        /// Order matters here. Device-model-class pairing needs both the model classes and the
        /// device entries, and it throws when either table is empty while access definitions exist.
        /// It also trims DeviceTable to referenced devices, and the ADB built at the end picks up
        /// that trimmed table.
        /// </summary>
        public ADB Create()
        {
            LogWriter.AddEntry(LogType.Debug, Catalog.GetString("Initializing model classes ..."), true);
            CreateModelClasses();

            LogWriter.AddEntry(LogType.Debug, Catalog.GetString("Initializing device entries ..."), true);
            DeviceEntriesCreator.Run(this.ADBData);
            
            LogWriter.AddEntry(LogType.Debug, Catalog.GetString("Initializing device-model-class entries ..."), true);
            DeviceModelClassEntriesCreator.Run(this.ADBData);
            
            LogWriter.AddEntry(LogType.Debug, Catalog.GetString("Initializing custom classifier ..."), true);
            CreateCustomClassifier();

            LogWriter.AddEntry(LogType.Debug, Catalog.GetString("Initializing file encryptor ..."), true);
            FileEncryptor.Run(this.ADBData);
            
            LogWriter.AddEntry(LogType.Debug, Catalog.GetString("Initializing file access database entries ..."), true);
            var adb = new ADB(this.ADBData);
            return adb;
        }
        #endregion

        #region abstract methods
        /// <summary>
        /// Must fill ADBData.ModelClassTable, because DeviceEntriesCreator takes a snapshot of its
        /// keys right after.
        /// </summary>
        protected abstract void CreateModelClasses();

        protected abstract void CreateCustomClassifier();
        #endregion

        #region private properties
        protected ADBData ADBData { get; set; }
        #endregion
    }
}
