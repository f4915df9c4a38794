/*
 * Turns the staged install data into a Windows installer by running WiX tools, setupbld, chmod and
 * a signing tool as external processes from the MSI directory. The constructor derives every file
 * path from ADBData, and CreateLicenseFiles must run before CreateInstaller. CreateInstaller fixes
 * the order: wixgen builds Runtime.wxs from its template, placeholders in it are replaced, and
 * WixTable.txt is filled from it. Then candle compiles, light links Installer.msi, and setupbld
 * wraps it with a setup stub into Installer.exe. The process's current directory points at the MSI
 * directory during the run and is restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Obrinex.Common.Checksum;
using Obrinex.Common.I18n;
using Obrinex.Common.IO;
using Obrinex.Unix;
using Obrinex.AnalysisModule.Access;

namespace Obrinex.AnalysisModule.Compiler.MSI {
    public abstract class MsiCreator {
        public HashSet<string> DefinedDlls { get; set; } = new HashSet<string>();
        private string StashedDirPath { get; set; }
        protected string Indent { get; set; } = "  ";

        /// <summary>
        /// Maps placeholders to values and is filled by PrepareForModelExtensions; Dictionary.Add
        /// makes a second call on the same instance throw.
        /// </summary>
        private Dictionary<string, string> WixVariables { get; set; } = new Dictionary<string, string>();

        private void EnterMsiDir() {
            // Saved so ExitMsiDir can restore it; the current directory is process-wide, so other
            // threads see the change meanwhile.
            StashedDirPath = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(MsiDirPath);
        }

        private void ExitMsiDir() {
            Directory.SetCurrentDirectory(StashedDirPath);
        }

        protected string GenerateGuid(string value, bool prefix = true) {
            // MD5 of the value in hex with dashes removed, first 32 characters; the same input
            // always gives the same GUID, so a product name keeps its GUID across builds.
            value = new StringChecksum(BaseChecksum.HashType.MD5, value).ComputeHash().Replace("-", string.Empty).Substring(0, 32);
            var guid = new Guid(value);
            return guid.ToString();
        }

        public MsiCreator(ADBData data, AnalysisServerInfo server_info = null) {
            InstallerDataDirPath = data.TmpInstallDataDir;
            MsiDirPath = data.TmpMsiDir;
            IncludeDir = data.IncludeDir;
            Locale = data.Locale;
            ServerInfo = server_info;
            UseSignTool = data.UseSigTool;

            WixTableFile     = Path.Combine(InstallerDataDirPath, "WixTable.txt");
            InstallerWxsFile = Path.Combine(MsiDirPath, "Installer.wxs");
            InstallerWixObjFile = Path.Combine(MsiDirPath, "Installer.wixobj");

            RuntimeWxstFile  = Path.Combine(MsiDirPath, "Runtime.wxs_t");
            RuntimeWxsFile   = Path.Combine(MsiDirPath, "Runtime.wxs");
            RuntimeWixObjFile = Path.Combine(MsiDirPath, "Runtime.wixobj");

            MsiFile          = Path.Combine(MsiDirPath, "Installer.msi");
            ExeFile          = Path.Combine(MsiDirPath, "Installer.exe");

            // The .wxl name follows the MSI locale, e.g. de-de.wxl, and is passed to light from
            // the MSI directory.
            WxlFile = string.Format("{0}.wxl", GetMsiLocoale());
            WxlFile = Path.Combine(MsiDirPath, WxlFile);

            SetupStubFile = Path.Combine(MsiDirPath, "setup_stub.exe");
        }

        public void CreateLicenseFiles() {
            string rtf_name_src = string.Format("license.{0}.rtf", GetLicenseLocale());
            string license_rtf_src = Path.Combine(IncludeDir, rtf_name_src);

            if (!File.Exists(license_rtf_src)) {
                string message = string.Format(Catalog.GetString("Cannot find license file: {0}"), license_rtf_src);
                throw new FileNotFoundException(message);
            }

            // copy license.rtf to the msi dir
            File.Copy(license_rtf_src, Path.Combine(MsiDirPath, "license.rtf"));

            // create license.txt in the installer data dir
            // cat the rtf license file, convert it to utf8, and replace unix endlines with
            // dos endlines
            string license_txt_src = Path.Combine(InstallerDataDirPath, "license.txt");
            string command = "-c \"catdoc -d UTF-8 " + QuoteForShell(license_rtf_src) + " | todos > " + QuoteForShell(license_txt_src) + "\"";
            ExternalProcess.Run("/usr/bin/bash", command, null);
        }

        private static string QuoteForShell(string value) {
            // Wraps the value in single quotes and turns each ' into '\'' (close, escaped quote,
            // reopen): it's becomes 'it'\''s'.
            return "'" + value.Replace("'", "'\\''") + "'";
        }

        public void CreateInstaller(string product_name = null) {
            try {
                CopyRuntimeConfig();
                EnterMsiDir();
                // WixTable.txt exists but is empty while wixgen runs, and gets its contents in
                // CreateMsiFile.
                CreateEmptyWxsTableFile();
                RunWixGen();
                // Reads Runtime.wxs, so it relies on wixgen having produced it.
                CreateMsiFile(product_name);
                RunCandle();
                RunLight();
                RunChmod();
                // The MSI is signed before setupbld embeds it and the exe afterwards; both are
                // skipped when UseSignTool is false.
                RunSignTool(MsiFile);
                RunResHacker();
                RunSignTool(ExeFile);
            } catch (Exception e) {
                // Printed to the console and rethrown unchanged; the finally block restores the
                // directory either way.
                Console.WriteLine(e);
                throw;
            } finally {
                ExitMsiDir();
            }
        }

        protected void CopyRuntimeConfig() {
            string config_dir = Path.Combine(this.InstallerDataDirPath, "windows_config");
            // Takes whichever file Directory.GetFiles lists first; an empty folder makes First
            // throw.
            string file = Path.GetFileName(Directory.GetFiles(config_dir).First());
            string source = Path.Combine(config_dir, file);
            string destination = Path.Combine(this.InstallerDataDirPath, file);
            File.Copy(source, destination, true); // overwrite existing files       
        }

        protected void CreateMsiFile(string product_name) {
            PrepareForModelExtensions(product_name);
            CreateWixTableFile();
        }

        protected void RunWixGen() {
            string path = "/usr/bin/wixgen.exe";
            string args = GetWixgenArgs();
            ExternalProcess.Run(path, args, MsiDirPath);
        }

        protected void RunCandle() {
            string path = "/usr/bin/candle.exe";
            string args = GetCandleArgs();
            ExternalProcess.Run(path, args, MsiDirPath);
        }

        protected void RunLight() {
            string path = "/usr/bin/light.exe";
            string args = GetLightArgs();
            ExternalProcess.Run(path, args, MsiDirPath);
        }

        protected void RunChmod() {
            string path = "/usr/bin/chmod";
            string args = string.Format("775 {0}", Path.GetFileName(MsiFile));
            ExternalProcess.Run(path, args, MsiDirPath);
        }

        protected void RunSignTool(string file) {
            if (!UseSignTool) return;
            // Found through PATH, unlike the other tools, which have absolute paths.
            string path = "obrinex-signtool";
            string args = file;
            ExternalProcess.Run(path, args, MsiDirPath);
        }

        protected void RunResHacker() {
            string path = "/usr/bin/setupbld.exe";
            string args = "-out " + Path.GetFileName(ExeFile);
            args += " -ms " + Path.GetFileName(MsiFile);
            args += " -setup " + Path.GetFileName(SetupStubFile);
            // File names are relative and resolve against MsiDirPath, the working directory given
            // to the process.
            ExternalProcess.Run(path, args, MsiDirPath);
        }

        protected virtual string GetWixgenArgs() {
            string args = "-wix3 -t " + Path.GetFileName(RuntimeWxstFile);
            return args;
        }

        protected virtual string GetCandleArgs() {
            string args =
                "-wix3" + " " +
                Path.GetFileName(InstallerWxsFile) + " " +
                Path.GetFileName(RuntimeWxsFile);
            // Dereferences ServerInfo, so this default works only for instances built with server
            // info.
            args += " -dVersion=" + ServerInfo.Version.ShortAssemblyVersion;
            args += " -dReleaseId=" + ServerInfo.Version.ModuleVersion;
            args += " -dFullVersion=" + ServerInfo.Version.FullVersion;
            args += " -dLocale=" + ServerInfo.Locale;
            args += " -dLicense_rtf=license.rtf";
            return args;
        }

        protected virtual string GetLightArgs() {
            // For de_DE this gives "-cultures:de-de -loc de-de.wxl".
            string loc = " -cultures:" + this.GetMsiLocoale() + " -loc ";
            string args =
                "-wix3" + " " +
                Path.GetFileName(InstallerWixObjFile) + " " +
                Path.GetFileName(RuntimeWixObjFile) +
                loc + Path.GetFileName(WxlFile);
            args += " -ext WixUIExtension";
            args += " -ext WixUtilExtension";
            args += " -out "+ Path.GetFileName(MsiFile);
            return args;
        }

        protected string GetLicenseLocale() {
            string locale = "en-us";
            // Only de_DE and pt_BR have their own license file; every other locale uses en-us.
            switch (Locale) {
                case CatalogLocale.LocaleType.de_DE: locale = "de-de"; break;
                case CatalogLocale.LocaleType.pt_BR: locale = "pt-br"; break;
            }
            return locale;
        }

        protected string GetMsiLocoale() {
            string locale = "en-us";
            // Only de_DE has its own MSI culture, so a pt_BR build gets en-us installer texts with
            // a pt-br license.
            switch (Locale) {
                case CatalogLocale.LocaleType.de_DE: locale = "de-de"; break;
            }
            return locale;
        }

        protected string InstallerDataDirPath { get; set; }
        protected string MsiDirPath { get; set; }
        protected string IncludeDir { get; set; }
        protected CatalogLocale.LocaleType Locale { get; set; }
        protected AnalysisServerInfo ServerInfo { get; set; }

        protected string RuntimeWixObjFile { get; set; }
        protected string RuntimeWxsFile { get; set; }
        protected string RuntimeWxstFile { get; set; }

        protected string InstallerWixObjFile { get; set; }
        protected string InstallerWxsFile { get; set; }
        protected string WixTableFile { get; set; }
        protected string WxlFile { get; set; }
        protected string SetupStubFile { get; set; }
        protected string MsiFile { get; set; }
        public string ExeFile { get; protected set; }
        private bool UseSignTool { get; set; }

        private void CreateEmptyWxsTableFile() {
            using (StreamWriter sw = new StreamWriter(WixTableFile, false, Encoding.ASCII)) {
                sw.Write("");
            }
        }

        private void CreateWixTableFile() {
            using (StreamWriter sw = new StreamWriter(WixTableFile, false, Encoding.ASCII)) {
                XmlDocument doc = new XmlDocument();
                doc.Load(RuntimeWxsFile);
                // Starts three levels below the root element, so Runtime.wxs must keep its file
                // tree at that depth.
                XmlNode node = doc.DocumentElement.FirstChild.FirstChild.FirstChild;
                FindWxTableEntries(node, ".", sw);
            }
        }

        private void FindWxTableEntries(XmlNode node, string path, StreamWriter sw) {
            // Files of this node are written before its children are visited, each as 'Id' 'path'.
            foreach (XmlNode child in node.ChildNodes) {
                if (child.Name == "File") {
                    string id   = child.Attributes["Id"].Value;
                    string name = child.Attributes["Name"].Value;
                    name = Path.Combine(path, name);
                    sw.WriteLine("'{0}' '{1}'", id, name);
                }
            }

            foreach (XmlNode child in node.ChildNodes) {
                string local = path;
                // Only Directory children extend the path: File Id f1, Name a.dll inside Directory
                // bin gives 'f1' './bin/a.dll'. Other children are searched with the path
                // unchanged.
                if (child.Name == "Directory") local = Path.Combine(path, child.Attributes["Name"].Value);
                FindWxTableEntries(child, local, sw);
            }
        }

        protected bool IsInit {
            get {
                // No server info means a model extension build; with server info, a non-release
                // build counts as init.
                if (ServerInfo == null) return false;
                return !ServerInfo.IsRelease;
            }
        }

        protected bool IsModelExtension {
            get { return ServerInfo == null; }
        }

        public void PrepareForModelExtensions(string product_name) {
            // Without a product name Runtime.wxs is left as wixgen produced it.
            if (string.IsNullOrEmpty(product_name)) return;
            product_name = FileIOHelper.ConvertToValidFilename(product_name);


            WixVariables.Add("xxPRODUCT_NAMExx", product_name);
            WixVariables.Add("xxPRODUCT_DTRxx", product_name);
            WixVariables.Add("xxUPGRADE_GUIDxx", GenerateGuid(product_name));
            WixVariables.Add("xxEXTENSION_CABxx", product_name + ".cab");
            WixVariables.Add("xxEXTENSION_VALUExx", "Obrinex " + product_name);
            // Derived from the upgrade GUID string, so both change only when the product name
            // does.
            WixVariables.Add("xxCOMPONENT_GUIDxx", GenerateGuid(WixVariables["xxUPGRADE_GUIDxx"]));

            string file_content = string.Empty;
            using (StreamReader sr = new StreamReader(RuntimeWxsFile, Encoding.UTF8)) {
                file_content = sr.ReadToEnd();
                foreach (string key in WixVariables.Keys) {
                    // Plain text replacement of every occurrence anywhere in the file.
                    file_content = file_content.Replace(key, WixVariables[key]);
                }
            }
            File.WriteAllText(RuntimeWxsFile, file_content, Encoding.UTF8);
        }
    }
}
