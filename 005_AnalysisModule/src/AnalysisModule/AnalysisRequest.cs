/*
 * Carries one spectrum together with the connector's current AuthentificationSet; the connectors
 * build a new one for each Analyse call.
 */
using Obrinex.AnalysisModule.Authentication;
using Obrinex.Spectroscopy;
using System;
using System.Runtime.Serialization;

namespace Obrinex.AnalysisModule
{
    [Serializable]
    [DataContract]
    public class AnalysisRequest
    {
        [DataMember(Order = 1)]
        public AuthentificationSet AuthentificationSet { get; set; }

        [DataMember(Order = 2)]
        public Spectrum Spectrum { get; set; }
    }
}
