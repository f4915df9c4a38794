/*
 * Holds a sample's Id and Info strings, both defaulting to empty rather than null, and can copy
 * itself.
 */
using Obrinex.AnalysisModule.Authentication;
using Obrinex.Spectroscopy;
using System;
using System.Runtime.Serialization;

namespace Obrinex.AnalysisModule
{
    [Serializable]
    [DataContract]
    public class IdentSample
    {
        /// <summary>
        /// The copy shares the string instances, which is harmless because strings are immutable.
        /// </summary>
        public IdentSample Clone()
        {
            return new IdentSample()
            {
                Id   = Id,
                Info = Info
            };
        }

        [DataMember(Order = 1)]
        public string Id { get; set; } = string.Empty;

        [DataMember(Order = 2)]
        public string Info { get; set; } = string.Empty;
    }
}
