/*
 * Gathers the inputs for an access-database build and the tables the build steps fill in.
 * Construction reads the access-definition file if one is configured, recreates an empty temporary
 * directory tree, and maps model file names found under the model directory to their paths. After
 * that, all tables start empty. The creator steps then write into DeviceTable, ModelClassTable,
 * DeviceModelClassTable and ModelTable, and ADB takes those references; most other properties
 * expose arguments, while subclasses supply locale, time and application identity.
 */
#region using directives
using System;
using System.Collections.Generic;
using System.IO;

using Obrinex.AnalysisModule.Compiler;
using Obrinex.AnalysisModule.CustomClassification;
using Obrinex.AnalysisModule.Quantification;
using Obrinex.Common.Cryptography;
using static Obrinex.Common.Cryptography.StandardAes;
using Obrinex.Common.I18n;
using Obrinex.Common.LogWriter;
using Obrinex.Spectroscopy.Method;
using Obrinex.Unix;
#endregion

namespace Obrinex.AnalysisModule.Access
{
    public abstract class ADBData
    {
        #region members
        private string customer_id;
        #endregion

        #region constructors
        /// <summary>
        /// Init runs inside the constructor, so Args, CryptorArgs and AllowOnlyOneModel are set
        /// first; InitModelDir reads both Args and AllowOnlyOneModel.
        /// </summary>
        public ADBData(ArgsTemplate adb_args, CryptorArgs cryptor_args, bool allow_only_one_model)
        {
            Args = adb_args;
            AllowOnlyOneModel = allow_only_one_model;
            CryptorArgs = cryptor_args;

            Init();
        }
        #endregion

        #region protected methods
        /// <summary>
        /// The tables are created after the directory and model scans, so a failing scan, such as
        /// the one-model check, throws before any table exists.
        /// </summary>
        protected void Init()
        {
            InitAccessDefinition();
            InitTmpDir();
            InitModelDir();

            DeviceTable = new Dictionary<string, DeviceEntry>();
            FlattenModelTable  = new Dictionary<string, ModelCryptorEntry>();
            ModelTable = new Dictionary<string, ModelCryptorEntry>();
            DeviceModelClassTable = new HashSet<DeviceModelClassPrivateKey>();
            ModelClassTable = new Dictionary<string, AnalysisModelClass>();
        }

        private void InitAccessDefinition()
        {
            // Without definitions, AccessDefinition stays null, and the device steps check
            // HasAccessDefinitions before touching it.
            if (this.HasAccessDefinitions)
            {
                LogWriter.AddEntry(LogType.Debug, Catalog.GetString("Initializing access definitions ..."), true);
                this.AccessDefinition = new AccessDefinition(Args.AccessDefinitionFile);
            }
            else
            {
                LogWriter.AddEntry(LogType.Warning, Catalog.GetString("There are no access definitions. All devices have access to all model classes."), true);
            }
        }

        /// <summary>
        /// Only path strings are computed here. Of the whole tree, only TmpInstallDataDir is
        /// created on disk, together with its parent TmpDir.
        /// </summary>
        private void InitTmpDir()
        {
            // temporary mgs dir
            TmpDir = Path.Combine(Path.GetTempPath(), this.OutFileSuffix);

            // temporary mgs dir/install data dir
            TmpInstallDataDir = Path.Combine(TmpDir, "InstallData");

            // temporary mgs dir/install data dir/msi dir
            TmpInstallDataMsiDir = Path.Combine(TmpInstallDataDir, "Msi");

            // temporary mgs dir/install data dir/adb dir
            this.ADBTmpDir = Path.Combine(TmpInstallDataDir, "ADB");
            
            // temporary mgs dir/msi dir
            TmpMsiDir = Path.Combine(TmpDir, "Msi");

            LogWriter.AddEntry(LogType.Debug, string.Format(Catalog.GetString("Initializing adb tmp dir {0} ..."), this.ADBTmpDir), true);
            
            // Any leftover tree from an earlier run with the same suffix is removed recursively,
            // so the build starts from an empty directory.
            if (Directory.Exists(TmpDir))
            {
                Directory.Delete(TmpDir, true);
            }

            Directory.CreateDirectory(TmpInstallDataDir);
        }
        
        /// <summary>
        /// Keys are bare file names and values are full paths, so two model files with the same
        /// name in different subdirectories make Dictionary.Add throw.
        /// </summary>
        private void InitModelDir()
        {
            LogWriter.AddEntry(LogType.Debug, string.Format(Catalog.GetString("Initializing model directory {0} ..."), Args.ModelDir.Value), true);
            
            ModelDir = new Dictionary<string, string>();

            foreach (AnalysisResultType result_type in Enum.GetValues(typeof(AnalysisResultType)))
            {
                switch (result_type)
                {
                    // None and Rnn are skipped. Every other result type uses its lowercased name
                    // as the extension; for example, a value named Abc yields the recursive
                    // pattern *.abc.
                    case AnalysisResultType.None:
                        break;

                    case AnalysisResultType.Rnn:
                        break;

                    default:
                        var fext = "*." + result_type.ToString().ToLower();
                        var files = Directory.GetFiles(Args.ModelDir, fext, SearchOption.AllDirectories);
                        foreach (var file in files)
                        {
                            var rel_file = Path.GetFileName(file);
                            ModelDir.Add(rel_file, file);
                        }
                        break;
                }
            }

            // The count is taken before the custom classifier is added, so with AllowOnlyOneModel
            // exactly one model file must exist; zero or two files throw.
            if (ModelDir.Count != 1 && this.AllowOnlyOneModel)
            {
                throw new Exception(Catalog.GetString("Only one model is allowed."));
            }
            
            // The classifier is added after the check, so it never counts toward the one-model
            // limit. A name clash with a model file makes Add throw.
            if (this.HasCustomClassifier)
            {
                var rel_file = Path.GetFileName(this.CustomClassifierFile);
                ModelDir.Add(rel_file, this.CustomClassifierFile);
            }
        }

        public void DeleteTmpData()
        {
            // Any exception from the deletion is swallowed, so cleanup cannot abort the caller.
            // When KeepTmpData is set, the tree is left in place.
            try
            {
                if (!(bool)Args.KeepTmpData)
                {
                    LogWriter.AddEntry(LogType.Debug, string.Format(Catalog.GetString("Deleting temporary data ..."), Args.ModelDir.Value), true);
                    if (Directory.Exists(TmpDir))
                    {
                        Directory.Delete(TmpDir, true);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void CheckOverwriting()
        {
            Args.CheckOverwritingOutput();
        }
        #endregion

        #region public properties
        public string SgsDir { get { return (string)Args.SgsDir; } }
        
        public bool HasAccessDefinitions
        {
            get
            {
                return Args.HasAccessDefinitions;
            }
        }

        public string ADBValidationDocDir
        {
            get
            {
                return Path.Combine(this.ADBTmpDir, "ValidationDocuments");
            }
        }

        public string IncludeDir { get { return Args.IncludeDir; } }

        public string ADBAdditionalTestDocDir
        {
            get
            {
                return Path.Combine(this.ADBTmpDir, "AdditionalTests");
            }
        }

        public bool CreateArchive { get { return (bool)Args.CreateArchive; } }

        public string OutDir { get { return Args.OutputDir; } }

        public string OutName
        {
            get
            {
                return Args.OutputFileName;
            }
            set
            {
                Args.OutputFileName.Value = value;
            }
        }

        public string LogFileName { get { return (string)Args.LogFile; } }

        public string OutFileSuffix
        {
            get
            {
                return Args.OutFileSuffix;
            }
        }

        public bool IsLogging { get { return (bool)Args.ActivateLogging; } }

        public bool UseSigTool { get { return (bool)Args.UseSignTool; } }

        public bool ListAccessDevices { get { return (bool)Args.ListAccessDevices; } }

        public bool ListNoAccessDevices { get { return (bool)Args.ListNoAccessDevices; } }

        /// <summary>
        /// A null or empty CustomClassifierFile means there is no custom classifier.
        /// </summary>
        public bool HasCustomClassifier { get { return !string.IsNullOrEmpty(this.CustomClassifierFile); } }
        
        public string CustomClassifierFile { get { return Args.CustomClassifierFile; } }

        /// <summary>
        /// Each read calls CustomClassifierLoader.GetInstance with the file path.
        /// </summary>
        public ICustomClassifier CustomClassifierInstance { get { return CustomClassifierLoader.GetInstance(this.CustomClassifierFile); } }

        public string CustomerId
        {
            get
            {
                // Cached on first read as the classifier file name without its extension; for
                // example, lib/foo.dll gives foo.
                if (this.customer_id == null)
                {
                    this.customer_id = Path.GetFileNameWithoutExtension(this.CustomClassifierFile);
                }

                return this.customer_id;
            }
        } 
        #endregion

        #region private properties
        /// <summary>
        /// Filled by InitModelDir, mapping each model file name to its full path.
        /// </summary>
        public Dictionary<string, string> ModelDir { get; private set; }
        
        public string TmpDir { get; private set; }

        public string ADBTmpDir { get; private set; }

        public string TmpInstallDataDir { get; private set; }

        public string TmpInstallDataMsiDir { get; private set; }

        public string TmpMsiDir { get; private set; }

        public CryptorArgs CryptorArgs { get; private set; }
        
        public AccessDefinition AccessDefinition { get; private set; }

        public bool AllowOnlyOneModel { get; set; }

        /// <summary>
        /// Has a public setter because DeviceModelClassEntriesCreator replaces this table with only
        /// the devices that got at least one model class.
        /// </summary>
        public Dictionary<string, DeviceEntry> DeviceTable { get; set; }

        public HashSet<DeviceModelClassPrivateKey> DeviceModelClassTable { get; private set; }

        public Dictionary<string, ModelCryptorEntry> ModelTable { get; private set; }

        public Dictionary<string, ModelCryptorEntry> FlattenModelTable { get; private set; }

        public Dictionary<string, AnalysisModelClass> ModelClassTable { get; private set; }

        /// <summary>
        /// Each concrete data class provides these abstract members.
        /// </summary>
        public abstract CatalogLocale.LocaleType Locale { get; protected set; }

        public abstract DateTime CreationTime { get; protected set; }

        public abstract AnalysisType AnalysisType { get; protected set; }

        public abstract Guid ApplicationGuid { get; protected set; }

        public abstract string ApplicationId { get; protected set; }

        protected ArgsTemplate Args { get; set; }
        #endregion
    }
}
