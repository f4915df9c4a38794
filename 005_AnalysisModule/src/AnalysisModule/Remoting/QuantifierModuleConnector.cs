/*
 * Connects to the quantification server on top of RemoteConnector. It adds spectrum
 * quantification, the download of a model class's additional test PDF, and the settings for
 * starting and locating this server. Results are kept in Result until the next Analyse,
 * DiscardResult or Clear.
 */
using Obrinex.AnalysisModule;
using Obrinex.AnalysisModule.PlsnStructure;
using Obrinex.AnalysisModule.Quantification;
using Obrinex.Common;
using Obrinex.Common.Remoting;
using Obrinex.Spectroscopy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using Obrinex.Unix;

namespace Obrinex.AnalysisModule.Remoting
{
    using Obrinex.Common.RegistryManagement;
    using System.IO;

    public class QuantifierModuleConnector : RemoteConnector<IQuantifierServer>
    {
        public QuantifierModuleConnector(GrpcClientConfiguration config) : base(config)
        {
        }

        public byte[] GetAdditionalTestPdf(AnalysisModelClass model_class)
        {
            // Before the request, Authentication is pointed at this model class and its database,
            // with substance id "NOID". Authentication must already exist, which RegisterDevice
            // ensures.
            UpdateAuthentificationSet(model_class);
            return Client.Service.GetAdditionalTestPdf(Authentication);
        }

        public override void Analyse(Spectrum spectrum)
        {
            try
            {
                var request = new AnalysisRequest
                {
                    Spectrum            = spectrum,
                    AuthentificationSet = Authentication,
                };
                Result = Client.Service.Quantify(request);
            }
            catch (Exception e)
            {
                // The old result is dropped first. The original exception then becomes the inner
                // exception of a new one that carries the same message.
                DiscardResult();
                throw new Exception(e.Message, e);
            }
        }

        public override void DiscardResult()
        {
            Result = null;
        }

        public List<QuantifierModelClass> ModelClasses
        {
            get
            {
                var lmc = LoadedModelClasses;
                if (lmc == null)
                {
                    return null;
                }

                // Each element is cast directly, so any loaded model class that is not a
                // QuantifierModelClass throws InvalidCastException. Each call returns a new list.
                return lmc.Select(m => (QuantifierModelClass) m).ToList();
            }
        }

        public override bool HasValidResult
        {
            get
            {
                return Result != null;
            }
        }

        public PlsnResultSet Result { get; private set; }

        public override bool IsDebug
        {
            get
            {
                // Debug mode needs the variable set to exactly "1".
                return Environment.GetEnvironmentVariable("QUANTIFIERMODULE_DEBUG") == "1";
            }
        }

        protected override string UnixCommand
        {
            get
            {
                // Used off Windows both to launch the server and, through File.Exists, by
                // IsInstalled.
                return "/usr/bin/quantifierserver";
            }
        }

        [SupportedOSPlatform("windows")]
        protected override HSRegistryEntry ModuleRegistryEntry
        {
            get
            {
                return MSRegistry.Create().QuantifierModule;
            }
        }

        protected override string ProductName
        {
            get
            {
                return DefaultNames.QuantifierServer.PRODUCTNAME;
            }
        }
    }
}
