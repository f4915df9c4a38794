/*
 * Holds a named set of classifications together with train-time data: a scores matrix, columns and
 * specifications. Only Id, Name and Classifications are data members, so Read and Write through
 * DataSerializer carry just those; the other three are marked as ignored and can be dropped with
 * ClearTrainData. Classification and column names must be unique ignoring case. GetClassifications
 * resets the stored objects' probabilities and hands out a new list of the same objects, which
 * callers such as RNNClassifier then fill with results.
 */
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.Serialization;

using MathNet.Numerics.LinearAlgebra;

using Obrinex.Unix;
using Obrinex.Common.IO;

namespace Obrinex.Chemometrics.Method.XNNClassifier
{
    /// <summary>For storing more than one classifications</summary>
    // ----------------------------------------------------------------------
    [DataContract]
    public class XNNClassificationDefinitions
    {
        // ----------------------------------------------------------------------
        public void AddClassification(XNNClassification classification)
        {
            // A null or empty id is rejected before the duplicate check, which calls ToLower on
            // the id.
            if (string.IsNullOrEmpty(classification.Id))
            {
                throw new System.Exception(Catalog.GetString("Classification id must not be empty."));
            }

            // The comparison ignores case, so "ABC" is rejected when "abc" already exists.
            if (Classifications.Any(c => c.Id.ToLower() == classification.Id.ToLower()))
            {
                throw new System.Exception(string.Format(Catalog.GetString("Classification id {0} already existis."), classification.Id));
            }

            Classifications.Add(classification);
        }

        // ----------------------------------------------------------------------
        public void AddSpecification(XNNClassification classification, string specification_name)
        {
            // Specifications is null until the first add and again after ClearTrainData, so it is
            // created here on demand.
            if (Specifications == null)
            {
                Specifications = [];
            }

            XNNSpecification specification = new(classification, specification_name);

            // HashSet.Add returns false when an equal specification is already present; what
            // counts as equal is decided by XNNSpecification.
            if (!Specifications.Add(specification))
            {
                throw new System.Exception(string.Format(Catalog.GetString("Specification name {0} already exists."), specification_name));
            }
        }

        // ----------------------------------------------------------------------
        public void AddColumn(string column_name)
        {
            if (Columns == null)
            {
                Columns = [];
            }

            // Column names are compared ignoring case, just like classification ids.
            if (Columns.Any(c => c.Name.ToLower() == column_name.ToLower()))
            {
                throw new System.Exception(string.Format(Catalog.GetString("Column name {0} already exists."), column_name));
            }

            XNNColumn column = new(column_name);
            Columns.Add(column);
        }

        // ----------------------------------------------------------------------
        public List<XNNClassification> GetClassifications()
        {
            // The reset is applied to the stored objects themselves. The returned list is new but
            // holds those same instances, so each call wipes the previous results, and any
            // probability a caller sets is visible here too.
            for (int i = 0; i < Classifications.Count; i++)
            {
                Classifications[i].ResultProbability = 0.0;
            }

            return [.. Classifications];
        }

        // ----------------------------------------------------------------------
        public List<XNNSpecification> GetSpecifications()
        {
            // A null set yields an empty list rather than null.
            return [.. Specifications ?? Enumerable.Empty<XNNSpecification>()];
        }

        // ----------------------------------------------------------------------
        public List<XNNColumn> GetColumns()
        {
            return [.. Columns ?? Enumerable.Empty<XNNColumn>()];
        }

        // ----------------------------------------------------------------------
        public static XNNClassificationDefinitions Read(string file_path)
        {
            return DataSerializer.Read<XNNClassificationDefinitions>(file_path);
        }

        // ----------------------------------------------------------------------
        public static XNNClassificationDefinitions Read(Stream stream)
        {
            return DataSerializer.Read<XNNClassificationDefinitions>(stream);
        }

        // ----------------------------------------------------------------------
        public static void Write(XNNClassificationDefinitions data, string file_path)
        {
            DataSerializer.Write(data, file_path);
        }

        // ----------------------------------------------------------------------
        public override string ToString()
        {
            // Prints the name and, for each classification, its name, id and identities; columns
            // and specifications are left out.
            string s = string.Format("Classification definition name {0}\n", Name);

            s += "  Classifications:\n";

            foreach (XNNClassification c in Classifications)
            {
                s += string.Format("    Classification name {0}\n", c.Name);
                s += string.Format("    => Classification id = {0}\n", c.Id);
                s += string.Format("    => Identities        = {0}\n", string.Join(", ", [.. c.Identities]));
            }

            return s;
        }

        // ----------------------------------------------------------------------
        public void ClearTrainData()
        {
            // Drops only the train-time data; Id, Name and the classifications are kept.
            Scores = null;
            Columns = null;
            Specifications = null;
        }

        // ----------------------------------------------------------------------
        [DataMember(Order = 1)]
        public string Id { get; set; } = string.Empty;

        // ----------------------------------------------------------------------
        [DataMember(Order = 2)]
        public string Name { get; set; } = string.Empty;

        // ----------------------------------------------------------------------
        [DataMember(Order = 3)]
        private List<XNNClassification> Classifications { get; set; } = [];

        // ----------------------------------------------------------------------
        [IgnoreDataMember]
        public Matrix<double> Scores { get; set; }

        // ----------------------------------------------------------------------
        [IgnoreDataMember]
        private List<XNNColumn> Columns { get; set; }

        // ----------------------------------------------------------------------
        [IgnoreDataMember]
        private HashSet<XNNSpecification> Specifications { get; set; }
    }
}
