using System;
using System.Runtime.Serialization;

namespace Obrinex.Spectroscopy.Method
{
    /// <summary>
    /// Holds a single PCA match.
    /// </summary>
    [Serializable]
    [DataContract(Name = "PcaMatch", Namespace = "http://www.obrinex.com/spectroscopy/method")]
    public class PcaMatch : IComparable<PcaMatch>, IExtensibleDataObject
    {
        /// <summary>
        /// Gets the id of this match
        /// </summary>
        [DataMember(Order = 0)]
        public string Id { get; private set; }


        /// <summary>
        /// Gets the ranking (0 = best)
        /// </summary>
        [DataMember(Order = 1)]
        public int Ranking { get; private set; }


        /// <summary>
        /// Gets the significance of this match
        /// </summary>
        [DataMember(Order = 2)]
        public double Significance { get; private set; }


        /// <summary>
        /// Gets the confidence of this match
        /// </summary>
        [DataMember(Order = 3)]
        public double Confidence { get; private set; }


        /// <summary>
        /// Gets the correlation of this match
        /// </summary>
        [DataMember(Order = 4)]
        public double Correlation { get; private set; }


        /// <summary>
        /// Gets the stochastic distance of this match
        /// </summary>
        [DataMember(Order = 5)]
        public double Distance { get; private set; }


        /// <summary>
        /// Gets or sets the type
        /// </summary>
        [DataMember(Order = 6)]
        public string ClassificationName { get; set; }


        /// <summary>
        /// Gets or sets the back projection, i.e. a copy of the spectrum with only the significant components
        /// </summary>
        [DataMember(Order = 7)]
        public DataSet? BackProjection { get; set; }


        /// <summary>
        /// Every property stays at its default here, so Id is null and Distance is 0, unlike with
        /// the public constructor.
        /// </summary>
        private PcaMatch()
        {
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="PcaMatch"/> class.
        /// </summary>
        /// <param name="id">match id</param>
        /// <param name="significance">significance value</param>
        public PcaMatch(string id, double significance)
        {
            Ranking = 0;
            Id = id; 
            Significance = significance;
            Confidence = 0;
            Correlation = 0;
            // Positive infinity marks a distance that has not been set, so any finite distance
            // from SetDistance compares smaller.
            Distance = double.PositiveInfinity;
            ClassificationName = string.Empty;
            BackProjection = null;
        }


        /// <summary>
        /// Compares this instance with the specified PCA match.
        /// </summary>
        /// <param name="match">match to compare to</param>
        /// <returns>an integer that indicates whether this instance precedes, follows, or appears in the same position in the sort order as the input parameter.</returns>
        public int CompareTo(PcaMatch? match)
        {
            // A null match sorts before any instance.
            if(match == null)
                return 1;

            // Orders by Significance only, ascending, and double.CompareTo puts NaN below every
            // number. No other field counts, so two matches with equal significance compare as 0.
            return Significance.CompareTo(match.Significance);
        }


        /// <summary>
        /// Sets the ranking
        /// </summary>
        /// <param name="ranking">ranking</param>
        public void SetRanking(int ranking)
        {
            // PcaResult overwrites this on every re-sort, so a ranking set here lasts only until
            // the next sort.
            Ranking = ranking;
        }
        

        /// <summary>
        /// Sets the Significance
        /// </summary>
        /// <param name="significance">significance</param>
        public void SetSignificance(double significance)
        {
            // Changing significance does not clear the owning PcaResult's IsSorted flag. Rankings
            // keep their old order until an Add forces a re-sort.
            Significance = significance;
        }


        /// <summary>
        /// Sets the confidence.
        /// </summary>
        /// <param name="confidence">confidence</param>
        public void SetConfidence(double confidence)
        {
            Confidence = confidence;
        }


        /// <summary>
        /// Sets the correlation.
        /// </summary>
        /// <param name="correlation">correlation</param>
        public void SetCorrelation(double correlation)
        {
            Correlation = correlation;
        }


        /// <summary>
        /// Sets the distance.
        /// </summary>
        /// <param name="distance">distance</param>
        public void SetDistance(double distance)
        {
            Distance = distance;
        }


        /// <summary>
        /// Returns a <see cref="string" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="string" /> that represents this instance.</returns>
        public override string ToString()
        {
            return $"[PCAMatch: Name={Id}" +
                $", Ranking={Ranking}" +
                $", Significance={Significance}" +
                $", Confidence={Confidence}" +
                $", Correlation={Correlation}" +
                $", Distance={Distance}]";
        }


        /// <summary>
        /// Extension data object from the DataContract.
        /// </summary>
        public ExtensionDataObject? ExtensionData
        {
            get { return extension_data; }
            set { extension_data = value; }
        }


        /// <summary>
        /// Kept out of binary serialization. The data contract serializer reaches unknown members
        /// through the ExtensionData property instead.
        /// </summary>
        [NonSerialized]
        private ExtensionDataObject? extension_data;
    }
}
