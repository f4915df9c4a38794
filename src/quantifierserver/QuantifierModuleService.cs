/*
 * Remote service of the quantifier server. It opens a QuantifierServerADB from a directory and
 * answers two calls. Each call holds the AccessDatabaseSync lock, logs to the console, checks the
 * caller's authentication set against the databases and delegates to the ADB.
 */
using System;
using Obrinex.AnalysisModule;
using Obrinex.AnalysisModule.Authentication;
using Obrinex.AnalysisModule.PlsnStructure;
using Obrinex.AnalysisModule.Quantification;
using Obrinex.AnalysisModule.Server;

namespace Obrinex.QuantifierServer
{
    public class QuantifierModuleService : AnalysisModule.Server.RemoteService, IQuantifierServer
    {
        protected override ServerAdb InitADB(string adb_dir_path)
        {
            return new QuantifierServerADB(adb_dir_path);
        }

        protected QuantifierServerADB GetADB(AuthentificationSet authentification_set)
        {
            // The direct cast throws InvalidCastException if the access check returns an ADB of
            // another type.
            return (QuantifierServerADB) CheckAccessToDatabases(authentification_set);
        }

        public byte[] GetAdditionalTestPdf(AuthentificationSet authentication)
        {
            // Both calls share the same lock, so only one request at a time reaches the database.
            lock (AccessDatabaseSync) {
                Console.WriteLine("GetAdditionalTestPdf() called");
                return GetADB(authentication).GetAdditionalPdf(authentication);
            }
        }

        public PlsnResultSet Quantify(AnalysisRequest analysis_request)
        {
            lock (AccessDatabaseSync) {
                Console.WriteLine("Quantify() called.");
                return GetADB(analysis_request.AuthentificationSet).Quantify(analysis_request);
            }
        }

        protected override AnalysisModule.AnalysisType AnalysisType { get; } = AnalysisModule.AnalysisType.Quantification;
    }
}
