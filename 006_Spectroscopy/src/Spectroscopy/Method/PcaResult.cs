using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace Obrinex.Spectroscopy.Method
{
    /// <summary>
    /// Class that holds the results of a Principle Components Analysis
    /// (PCA) matching.
    /// </summary>
    [DataContract(Name = "PcaResult", Namespace = "http://www.obrinex.com/spectroscopy/method")]
    public class PcaResult : IEnumerable<PcaMatch>, IExtensibleDataObject
    {
        /*
         * ranking is 0 for best match!
         * 
         **/
        [DataMember(Name = "PcaMatches", Order = 4)]
        private readonly List<PcaMatch> matches;

        [NonSerialized]
        private ExtensionDataObject? extension_data;


        /// <summary>
        /// Not a data member, so OnDeserialized rebuilds it from matches.
        /// </summary>
        private Dictionary<string, PcaMatch> matches_by_name;


        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // DataContractSerializer does not run constructors, so without this line the
            // dictionary would be null here. Spectrum and Group are not data members either, and
            // they stay null after deserialization. A duplicate Id in the stored list makes Add
            // throw.
            matches_by_name = [];
            if(matches != null)
                foreach(PcaMatch match in matches)
                    matches_by_name.Add(match.Id, match);
        }


        /// <summary>
        /// Gets the significance threshold.
        /// </summary>
        [DataMember(Order = 0)]
        public double SignificanceThreshold { get; set; }


        /// <summary>
        /// Gets the confidence threshold.
        /// </summary>
        [DataMember(Order = 1)]
        public double ConfidenceThreshold { get; set; }


        /// <summary>
        /// Gets the correlation threshold.
        /// </summary>
        [DataMember(Order = 2)]
        public double CorrelationThreshold { get; set; }


        /// <summary>
        /// Gets/sets whether the spectrum is sorted or not.
        /// </summary>
        [DataMember(Order = 3)]
        public bool IsSorted { get; set; }


        /// <summary>
        /// Gets the spectrum.
        /// </summary>
        public Spectrum? Spectrum { get; }


        /// <summary>
        /// Gets or sets the group of the substances.
        /// </summary>
        public string Group { get; set; }


        /// <summary>
        /// Constructor (needed by ADO.NET/LINQ).
        /// </summary>
        public PcaResult()
        {
            matches_by_name = [];
            matches = [];
            IsSorted = false;
            Group = string.Empty;

            SignificanceThreshold = 0;
            ConfidenceThreshold = 0;
            // -1 is the lowest correlation possible, so with the inclusive checks this default
            // admits every correlation.
            CorrelationThreshold = -1; // FinderXLineScan spectra can have correlations < 0
        }


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="spectrum">spectrum on which the PCA was performed</param>
        public PcaResult(Spectrum spectrum) : this()
        {
            Spectrum = spectrum;
        }


        /// <summary>
        /// Add a match.
        /// </summary>
        /// <param name="match">matche to add</param>
        public void Add(PcaMatch match)
        {
            // Any addition invalidates the order and the rankings.
            IsSorted = false;
            matches.Add(match);
            // Ids must be unique and non-null, because Dictionary.Add throws otherwise.
            matches_by_name.Add(match.Id, match);
        }


        /// <summary>
        /// Sorts by descending significance and numbers the rankings 0, 1, 2 and so on. For
        /// example, significances 0.2, 0.9, 0.5 end as 0.9 (rank 0), 0.5 (rank 1), 0.2 (rank 2).
        /// IsSorted is a data member, so a deserialized result can skip this.
        /// </summary>
        private void Sort()
        {
            if(IsSorted)
                return;

            matches.Sort();
            // Reverse turns the ascending CompareTo order into best-first.
            matches.Reverse();

            for(int i = 0; i < matches.Count; i++)
                matches[i].SetRanking(i);

            IsSorted = true;
        }


        /// <summary>
        /// Gets an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>An enumerator that can be used to iterate through the collection.</returns>
        public IEnumerator<PcaMatch> GetEnumerator()
        {
            // Does not sort. Matches come in their current order, which is insertion order until
            // an indexer, HasMatch or CheckFirstMatch has sorted them.
            foreach(PcaMatch match in matches)
                yield return match;
        }


        /// <summary>
        /// Gets an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>An enumerator that can be used to iterate through the collection.</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }


        /// <summary>
        /// Checks, if a match exceeds the thresholds.
        /// </summary>
        /// <param name="match">match</param>
        /// <returns></returns>
        public bool ExceedsThresholds(PcaMatch match)
        {
            // Every check is inclusive, so a value equal to its threshold passes.
            return match.Significance >= SignificanceThreshold && match.Confidence >= ConfidenceThreshold
                && match.Correlation >= CorrelationThreshold;
        }


        /// <summary>
        /// Checks, if the first match meets the threshold criteria
        /// </summary>
        /// <returns>parameter</returns>
        public bool CheckFirstMatch()
        {
            // Throws when there are no matches. These comparisons are strict, unlike in
            // ExceedsThresholds and HasMatch, so a value equal to its threshold fails here.
            Sort();
            PcaMatch first_match = matches[0];
            return first_match.Correlation > CorrelationThreshold && first_match.Confidence > ConfidenceThreshold
                && first_match.Significance > SignificanceThreshold;
        }


        /// <summary>
        /// Gets a match by name.
        /// </summary>
        /// <param name="name">classification name of the match</param>
        public PcaMatch this[string name]
        {
            get
            {
                // Sorting first makes the returned match's Ranking current.
                Sort();
                return matches_by_name[name];
            }
        }


        /// <summary>
        /// Gets the count of matches.
        /// </summary>
        public int Count
        {
            get { return matches.Count; }
        }


        /// <summary>
        /// Gets a match by ranking.
        /// </summary>
        /// <param name="ranking">ranking</param>
        public PcaMatch this[int ranking]
        {
            get
            {
                Sort();
                // After Sort the index equals the match's Ranking. An index out of range throws.
                return matches[ranking];
            }
        }


        /// <summary>
        /// Gets whether a match was found that exceeds the thresholds.
        /// </summary>
        public bool HasMatch
        {
            get
            {
                Sort();
                // Applies the same inclusive checks as ExceedsThresholds to the top-ranked match.
                // Returns false when there are no matches.
                return matches.Count >= 1 && matches[0].Significance >= SignificanceThreshold
                    && matches[0].Confidence >= ConfidenceThreshold
                    && matches[0].Correlation >= CorrelationThreshold;
            }
        }

        #region Writing
        /// <summary>
        /// Writes a PcaResult object to a file.
        /// </summary>
        /// <param name="pca_result">result to serialize</param>
        /// <param name="file_path">path to write</param>
        public static void Write(PcaResult pca_result, string file_path)
        {
            XmlWriterSettings settings = new()
            {
                Indent = true,
                IndentChars = "\t",
                NewLineChars = "\n"
            };

            using(XmlWriter xmlWriter = XmlWriter.Create(file_path, settings))
            {
                DataContractSerializer serializer = new(typeof(PcaResult));

                serializer.WriteStartObject(xmlWriter, pca_result);
                // Attributes can only be written while the root start tag is open, so these go
                // between WriteStartObject and WriteObjectContent. Declaring the array and schema
                // namespaces once on the root lets nested elements use these short prefixes.
                xmlWriter.WriteAttributeString("xmlns", "p", null, "http://schemas.microsoft.com/2003/10/Serialization/Arrays");
                xmlWriter.WriteAttributeString("xmlns", "q", null, "http://www.w3.org/2001/XMLSchema");
                serializer.WriteObjectContent(xmlWriter, pca_result);
                serializer.WriteEndObject(xmlWriter);
            }
        }
        #endregion

        #region IExtensibleDataObject Members

        /// <summary>
        /// Extension data object from the DataContract.
        /// </summary>
        public ExtensionDataObject? ExtensionData
        {
            get { return extension_data; }
            set { extension_data = value; }
        }
        #endregion
    }
}
