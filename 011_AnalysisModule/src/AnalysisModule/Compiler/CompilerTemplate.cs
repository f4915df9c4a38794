/*
 * Builds a server module installer as a fixed sequence of steps in Compile; subclasses supply the
 * server name, the server DLLs and the cryptor and ADB setup. The steps share state through the
 * protected ADBData, ADB, ServerInfo and MsiCreator properties. ADBData and ADBCreator must
 * already be set when Compile starts, ADB comes from CreateADB and ServerInfo from
 * GetVersionFromServer. Files are staged in the temporary folders named by ADBData,
 * version-stamped and checksummed, packed by the MsiCreator and copied to the output folder, after
 * which the temporary data is deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Obrinex.AnalysisModule.Compiler.MSI;
using Obrinex.Common.Checksum;
using Obrinex.Common.Cryptography;
using Obrinex.Common.I18n;
using Obrinex.Common.IO;
using Obrinex.Common.LogWriter;
using Obrinex.Unix;
using Obrinex.AnalysisModule.Access;

namespace Obrinex.AnalysisModule.Compiler {
    public abstract class CompilerTemplate {
        protected ADB ADB { get; set; }
        protected ADBData ADBData { get; set; }
        protected ADBCreator ADBCreator { get; set; }
        protected MsiCreator MsiCreator { get; set; }
        protected AnalysisServerInfo ServerInfo { get; set; }

        protected CompilerTemplate() { }

        /// <summary>
        /// Compiles the module: the steps in their order; the installer is made by the MsiCreator the module asks for.
        /// </summary>
        protected void Compile(string template_dir, Func<MsiCreator> create_msi_creator) {
            CreateServerTmpDir(template_dir);
            // Reads creatorversion from the copied template and verifies its checksum, so it must
            // follow CreateServerTmpDir.
            CheckVersion();
            CreateADB(ADBData.OutFileSuffix);
            SaveADB();
            CopyValidationDocuments();
            CopyAdditionalTestDocuments();
            InitializeServerDlls();
            // Reads the server DLL from TmpInstallDataDir, so InitializeServerDlls must have put
            // it there; WriteServerInfo and the default OutName both use the ServerInfo built
            // here.
            GetVersionFromServer();
            WriteServerInfo();

            if (string.IsNullOrEmpty(ADBData.OutName)) {
                // The default name is the suffix and the full version joined by '-', made
                // filename-safe; CheckOverwriting runs only for this generated name.
                ADBData.OutName = FileIOHelper.ConvertToValidFilename(ADBData.OutFileSuffix + "-" + ServerInfo.Version.FullVersion);
                ADBData.CheckOverwriting();
            }

            MsiCreator = create_msi_creator();
            // license.txt is written into TmpInstallDataDir before WriteVersions, so the checksum
            // made there covers it.
            MsiCreator.CreateLicenseFiles();
            WriteVersions();
            CreateMsiInstaller();
            // CreateOutput copies MsiCreator.ExeFile and deletes the temp data, so it has to come
            // last.
            CreateOutput();
        }

        public void SaveADB() {
            LogWriter.AddEntry(LogType.Info, Catalog.GetString("Saving encrypted access database ..."));
            ADB.Write(ADBData);
        }

        public void CreateADB(string name) {
            ADB = ADBCreator.Create();
            // The name is set after creation and before SaveADB writes the database.
            ADB.Name = name;
        }

        protected void CreateServerTmpDir(string source_dir) {
            // The template is copied before the MSI folder is copied from TmpInstallDataMsiDir,
            // and the ADB temp folder is created empty; WriteServerInfo writes module-version.xml
            // into it.
            FileIOHelper.CopyDirectory(source_dir, ADBData.TmpInstallDataDir);
            FileIOHelper.CopyDirectory(ADBData.TmpInstallDataMsiDir, ADBData.TmpMsiDir);
            Directory.CreateDirectory(ADBData.ADBTmpDir);
        }

        protected abstract StandardAes.CryptorArgs InitializeCryptorArgs();
        protected abstract void InitializeADBData(StandardAes.CryptorArgs cryptor_args);

        protected virtual void CopyValidationDocuments() {
            LogWriter.AddEntry(LogType.Info, Catalog.GetString("Copying validation documents ..."));
        }

        protected virtual void CopyAdditionalTestDocuments() {
            LogWriter.AddEntry(LogType.Info, Catalog.GetString("Copying Additional Tests documents ..."));
        }

        protected abstract void InitializeServerDlls();

        /// <summary>
        /// Copies the server program's own files (its build output, in the folder Server/ServerName beside the compiler) into the install data.
        /// </summary>
        protected void CopyServerFiles() {
            LogWriter.AddEntry(LogType.Info, Catalog.GetString("Copying server files ..."));
            // ServerName from the subclass names both this source folder and the DLL read in
            // GetVersionFromServer.
            FileIOHelper.CopyDirectory(Path.Combine(AppContext.BaseDirectory, "Server", ServerName), ADBData.TmpInstallDataDir);
        }

        protected virtual void WriteServerInfo() {
            // Appends to the empty list made in GetVersionFromServer, so this must follow that
            // call.
            ServerInfo.ModelClassNames.AddRange(ADB.ModelClassTable.Keys);
            string message = string.Format(
                Catalog.GetString("Writing server info {0} ..."),
                ServerInfo.Version,
                CatalogLocale.FullName);
            LogWriter.AddEntry(LogType.Info, message);
            LogWriter.AddEntry(LogType.Info, Catalog.GetString("Writing server infos ..."));
            string server_info_file = Path.Combine(ADBData.ADBTmpDir, @"module-version.xml");
            AnalysisServerInfo.Write(ServerInfo, server_info_file);
        }

        protected void GetVersionFromServer(bool is_release = true) {
            DateTime creation_time = ADBData.CreationTime;
            // The revision counts half hours since ADBData.CreationTime: 3.7 h gives 3*2+1 = 7,
            // written "0007"; exactly 3.5 h gives 6, since rest must exceed 0.5.
            double total_hours = (DateTime.Now - creation_time).TotalHours;
            double rest = total_hours - (int)total_hours;
            int revision = (int)total_hours * 2 + ((rest > 0.5) ? 1 : 0);
            string revision_str = revision.ToString("D4");

            string dll_file = ServerName + ".dll";
            dll_file = Path.Combine(ADBData.TmpInstallDataDir, dll_file);
            string minor = AssemblyName.GetAssemblyName(dll_file).Version.ToString();
            minor = string.Join(".", minor.Split(new char[] { '.' }).Take(3).ToArray());

            ServerInfo = new AnalysisServerInfo();
            ServerInfo.AnalysisType = ADBData.AnalysisType;
            ServerInfo.CreationTimestamp = ADBData.CreationTime;
            ServerInfo.Guid = ADBData.ApplicationGuid;
            ServerInfo.IsRelease = is_release;
            ServerInfo.Locale = ADBData.Locale;
            ServerInfo.ModelClassNames = new List<string>();
            ServerInfo.PortNumber = -1;
            ServerInfo.Version = new AnalysisModuleVersion(minor, ADBData.ApplicationId, revision_str);
        }

        protected abstract string ServerName { get; }

        protected void WriteVersions() {
            LogWriter.AddEntry(LogType.Info, Catalog.GetString("Write versions ..."));
            string version = Assembly.GetEntryAssembly().GetName().Version.ToString();
            // Same three-part trim as CheckVersion; it is written with Write, without a newline,
            // so CheckVersion's exact string comparison can match.
            version = string.Join(".", version.Split(new char[] { '.' }).Take(3).ToArray());

            string file = System.IO.Path.Combine(ADBData.TmpInstallDataDir, "creatorversion");
            using (StreamWriter sw = new StreamWriter(file, false, System.Text.Encoding.UTF8)) {
                sw.Write(version);
            }

            // write checksum file after the version file with
            // a static salt
            Checksum checksum = new Checksum();
            checksum.InitChecksum(this.ADBData.TmpInstallDataDir, "CHECKSUM_SALT_PLACEHOLDER");
        }

        protected void CheckVersion() {
            LogWriter.AddEntry(LogType.Info, Catalog.GetString("Checking versions ..."));
            string version = Assembly.GetEntryAssembly().GetName().Version.ToString();
            version = string.Join(".", version.Split(new char[] { '.' }).Take(3).ToArray());

            string file = System.IO.Path.Combine(ADBData.TmpInstallDataDir, "creatorversion");
            using (StreamReader sr = new StreamReader(file, System.Text.Encoding.UTF8)) {
                string file_version = sr.ReadToEnd();
                // The comparison is exact: the file must hold the three-part version with no
                // trailing newline or spaces.
                if (file_version != version) {
                    string message = string.Format(Catalog.GetString("The Manager version {0} is invalid. Use Manager version {1}!"), version, file_version);
                    throw new InvalidOperationException(message);
                }
            }

            Checksum checksum = new Checksum();
            checksum.Verify(ADBData.TmpInstallDataDir);
        }

        protected virtual void CreateMsiInstaller() {
            LogWriter.AddEntry(LogType.Info, Catalog.GetString("Creating MSI installer ..."));
            MsiCreator.CreateInstaller();
        }

        protected void CompressToArchive(string zip_file, List<string> addiditional_directories) {
            // With CreateArchive false no zip is written to OutDir.
            if (!ADBData.CreateArchive) return;
            LogWriter.AddEntry(LogType.Info, Catalog.GetString("Creating archive ..."));
            using (Zip zip = new Zip(zip_file, true)) {
                // Extra directories go into the archive before the temp tree.
                if (addiditional_directories != null) foreach (string directory in addiditional_directories) zip.Add(directory);
                zip.Add(ADBData.TmpDir);
            }
        }

        protected virtual void CreateOutput(List<string> addiditional_zip_directories = null) {
            LogWriter.AddEntry(LogType.Info, Catalog.GetString("Creating output ..."));
            string exe_file = Path.Combine(ADBData.OutDir, ADBData.OutName + ".exe");
            File.Copy(MsiCreator.ExeFile, exe_file, true);
            string zip_file = Path.Combine(ADBData.OutDir, ADBData.OutName + ".zip");
            CompressToArchive(zip_file, addiditional_zip_directories);

            // Deletion comes after the exe copy and after the archive, which packs ADBData.TmpDir.
            ADBData.DeleteTmpData();

            string message = string.Format(Catalog.GetString("Server Module {0} successfully created."), exe_file);
            LogWriter.AddEntry(LogType.Info, message);
            // Any failure while writing the summary or moving the log is ignored; success has
            // already been logged.
            try {
                if (ADBData.IsLogging) {
                    string log_file = Path.Combine(ADBData.OutDir, ADBData.OutName + ".log");
                    LogWriter.WriteSummary();
                    // When logging already goes to OutDir/OutName.log the file stays; otherwise it
                    // is copied there and the original deleted.
                    if (ADBData.LogFileName != log_file) {
                        File.Copy(ADBData.LogFileName, log_file, true);
                        File.Delete(ADBData.LogFileName);
                    }
                }
            } catch (Exception) { }
        }
    }
}
