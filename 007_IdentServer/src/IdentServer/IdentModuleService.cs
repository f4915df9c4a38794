/*
 * Exposes an identification analysis module as a remote service. It creates an IdentServerADB for
 * each database directory and returns two bundled PDF files from the local ADB folder.
 * Classification requests go to the database only after an access check. File reads share the
 * FileReadSync lock, and classification holds AccessDatabaseSync, so concurrent calls of each kind
 * run one at a time. On Windows, each identification extension found in the registry adds its own
 * ADB directory.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Obrinex.Common.RegistryManagement;
using Obrinex.Unix;

using Obrinex.AnalysisModule;

using dbz = Obrinex.AnalysisModule.Identification;
using Obrinex.AnalysisModule.Authentication;
using Obrinex.AnalysisModule.Server;
using Obrinex.AnalysisModule.Identification;

namespace Obrinex.IdentServer
{
    public class IdentModuleService : AnalysisModule.Server.RemoteService, IIdentServer
    {
        const double MIN_RATING = 0.98;

        protected override ServerAdb InitADB(string adb_dir_path)
        {
            return new IdentServerADB(adb_dir_path);
        }

        protected IdentServerADB GetADB(AuthentificationSet authentification_set)
        {
            // The cast depends on InitADB producing IdentServerADB instances; a database of any
            // other type would throw InvalidCastException here.
            return (IdentServerADB) CheckAccessToDatabases(authentification_set);
        }

        public byte[] GetAdditionalTestPdf()
        {
            lock (FileReadSync) {
                Console.WriteLine("GetAdditionalTestPdf() called");
                // The path is relative to ".", so it resolves against the process's current
                // working directory, not the executable's location.
                string path = Path.Combine(".", "ADB", "AdditionalTests", "additional-tests.pdf");
                return GetFileContent(path);
            }
        }

        public byte[] GetUpdateChangesFile()
        {
            lock (FileReadSync) {
                Console.WriteLine("GetUpdateChangesFile() called");
                string path = Path.Combine(".", "ADB", "update-changes.pdf");
                return GetFileContent(path);
            }
        }

        public dbz.Result.ResultSet Classify(AnalysisRequest analysis_request)
        {
            lock (AccessDatabaseSync) {
                Console.WriteLine("Classify() called.");
                // The lock covers both the access check and the classification, so a request is
                // classified against the same database state it was authorized for.
                IdentServerADB adb = GetADB(analysis_request.AuthentificationSet);
                return adb.Classify(analysis_request);
            }
        }

        protected override List<string> GetExtensionDirs()
        {
            List<string> extension_dirs = new List<string>();

            // Off Windows, the registry is not consulted and the returned list stays empty.
            if (OperatingSystem.IsWindows()) {
                MSRegistry registry = MSRegistry.Create();
                foreach (HSRegistryEntry extension in registry.IdentExtensions) {
                    // Each registered extension contributes "<InstallPath>/ADB", in registry
                    // enumeration order.
                    extension_dirs.Add(Path.Combine(extension.InstallPath, "ADB"));
                }
            }

            return extension_dirs;
        }

        protected override AnalysisModule.AnalysisType AnalysisType { get; } = AnalysisModule.AnalysisType.Identification;
    }
}
