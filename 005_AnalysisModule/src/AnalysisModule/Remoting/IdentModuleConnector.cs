/*
 * Connects to the identification server. It reuses RemoteConnector's process and gRPC handling and
 * adds spectrum classification, the substance change log download, and the settings for starting
 * and locating this server. Analyse stores its outcome in Result, which stays there until the next
 * Analyse, DiscardResult or Clear.
 */
using Obrinex.AnalysisModule;
using Obrinex.AnalysisModule.Identification;
using Obrinex.AnalysisModule.Identification.Result;
using Obrinex.Common;
using Obrinex.Common.Remoting;
using Obrinex.Spectroscopy;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;

namespace Obrinex.AnalysisModule.Remoting
{
    using Obrinex.Common.RegistryManagement;
    using System.IO;

    public class IdentModuleConnector : RemoteConnector<IIdentServer>
    {
        public IdentModuleConnector(GrpcClientConfiguration config) : base(config)
        {
        }

        public byte[] GetSubstanceChangeLog()
        {
            return Client.Service.GetUpdateChangesFile();
        }

        public override void Analyse(Spectrum spectrum)
        {
            try
            {
                var request = new AnalysisRequest
                {
                    Spectrum             = spectrum,
                    AuthentificationSet  = Authentication,
                };
                // The as cast leaves Result null when the returned object is not an
                // ApoIdentResultSet, and HasValidResult then reports false.
                Result = Client.Service.Classify(request) as ApoIdentResultSet;
            }
            catch (System.Exception)
            {
                // Any earlier result is dropped before the exception is rethrown unchanged, so
                // callers never see a stale result after a failure.
                DiscardResult();
                throw;
            }
        }

        public override void DiscardResult()
        {
            Result = null;
        }

        public List<IdentModelClass> ModelClasses
        {
            get
            {
                var lmc = LoadedModelClasses;
                if (lmc == null)
                {
                    return null;
                }

                // Each element is cast directly, so a loaded model class of another type throws
                // InvalidCastException; each call returns a new list.
                return lmc.Select(m => (IdentModelClass) m).ToList();
            }
        }

        public override bool HasValidResult
        {
            get
            {
                return Result != null;
            }
        }

        public ApoIdentResultSet Result { get; private set; }

        public override bool IsDebug
        {
            get
            {
                // Only the exact value "1" enables debug mode.
                return Environment.GetEnvironmentVariable("IDENTMODULE_DEBUG") == "1";
            }
        }

        protected override string UnixCommand
        {
            get
            {
                return "/usr/bin/identserver";
            }
        }

        [SupportedOSPlatform("windows")]
        protected override HSRegistryEntry ModuleRegistryEntry
        {
            get
            {
                return MSRegistry.Create().IdentModule;
            }
        }

        protected override string ProductName
        {
            get
            {
                return DefaultNames.IdentServer.PRODUCTNAME;
            }
        }
    }
}
