/*
 * Base for the reference check results in this namespace. It records success, the measured
 * spectrum and its probe type, the reference system and any exception, and lets a result be tested
 * as a bool.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Obrinex.Spectroscopy.Processing;

namespace Obrinex.Spectroscopy.ReferenceChecks
{
    [Serializable]
    [DataContract]
    public abstract class ReferenceCheckResult
    {
        /// <summary>
        /// Exception and Spectrum carry no DataMember attribute, so data contract serialization
        /// leaves them out, and XmlIgnore keeps them out of XML serialization too.
        /// </summary>
        [XmlIgnore]
        public Exception Exception { get; private set; }

        [XmlIgnore]
        public Spectrum Spectrum { get; private set; }

        [DataMember]
        public ProbeType ProbeType { get; private set; }

        [DataMember]
        public InstrumentReferenceSystem InstrumentReferenceSystem {
            get;
            private set;
        }

        [DataMember]
        public bool Success { get; private set; }

        internal ReferenceCheckResult (bool success,
                                       Spectrum spectrum,
                                       InstrumentReferenceSystem intrument_reference_system,
                                       Exception exception)
        {
            this.InstrumentReferenceSystem = intrument_reference_system;
            this.Spectrum = spectrum;
            // ProbeType is read from the spectrum here, so a null spectrum makes construction
            // throw.
            this.ProbeType = spectrum.ProbeType;
            this.Success = success;
            this.Exception = exception;
        }

        /// <summary>
        /// Lets callers write if (result). A null result throws NullReferenceException instead of
        /// giving false.
        /// </summary>
        public static implicit operator bool (ReferenceCheckResult result)
        {
            return result.Success;
        }
    }
}
