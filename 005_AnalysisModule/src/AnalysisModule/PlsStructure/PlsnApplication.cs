/*
 * Holds one application's description as a data contract and decides which classifier a
 * measurement result falls into. Classify walks Classifiers in list order and returns the first
 * classifier whose detection criteria accept every single result, falling back to
 * NoResultClassifier. Compare applies one limit operator. Read and Write hand whole objects to
 * DataSerializer, and the numbered DataMember orders fix the member sequence in the serialized
 * form.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using AnalysisModule.PlsnStructure;
using Obrinex.AnalysisModule.PlsnStructure;
using Obrinex.Common.IO;
using Obrinex.GuiExtensions.GuiDescrptions;
using Obrinex.Spectroscopy.Method;

namespace Obrinex.AnalysisModule.PlsStructure
{
    [DataContract]
    public class PlsnApplication
    {
        /// <summary>
        /// List order sets priority: when two classifiers both accept a result, the earlier one
        /// wins. An empty SingleResults list leaves isMatch true, so the first classifier is
        /// returned. An empty Classifiers list goes straight to NoResultClassifier.
        /// </summary>
        public PlsnClassifier Classify(PlsnResultSet result)
        {
            foreach (PlsnClassifier classifier in this.Classifiers)
            {
                bool isMatch = true;
                foreach (var single_result in result.SingleResults)
                {
                    // Each result's ModelId needs a criterion in every classifier reached, because
                    // First throws InvalidOperationException when none matches. Example: a lower
                    // limit of 10 with GreaterThanOrEqual and an upper limit of 20 with LessThan
                    // accept a content of 15 (15 >= 10, 15 < 20) but reject 20.
                    PlsnDetectionCriterion detectionCriterion = classifier.DetectionCriteria.First(c => c.ModelId == single_result.ModelId);
                    if (!Compare(detectionCriterion.LowerLimitComparisonOperator, detectionCriterion.LowerLimitInPercent, single_result.ContentInPercent))
                    {
                        isMatch = false;
                        break;
                    }
                    isMatch = Compare(detectionCriterion.UpperLimitComparisonOperator, detectionCriterion.UpperLimitInPercent, single_result.ContentInPercent);
                    if (!isMatch) break;
                }
                if (isMatch) return classifier;
            }
            return NoResultClassifier;
        }

        /// <summary>
        /// The measured value sits on the left of the operator, so GreaterThan with a reference of
        /// 5 means value &gt; 5. An operator outside the four known values yields false and so
        /// rejects the classifier.
        /// </summary>
        bool Compare(PlsnDetectionCriterion.ComparisonOperator operation, double reference_value, double value)
        {
            return operation switch
            {
                PlsnDetectionCriterion.ComparisonOperator.GreaterThanOrEqual => value >= reference_value,
                PlsnDetectionCriterion.ComparisonOperator.GreaterThan => value > reference_value,
                PlsnDetectionCriterion.ComparisonOperator.LessThanOrEqual => value <= reference_value,
                PlsnDetectionCriterion.ComparisonOperator.LessThan => value < reference_value,
                _ => false,
            };
        }

        #region Read/Write
        public static PlsnApplication Read(string file_path)
        {
            return DataSerializer.Read<PlsnApplication>(file_path);
        }

        public static PlsnApplication Read(Stream stream)
        {
            return DataSerializer.Read<PlsnApplication>(stream);
        }

        public static void Write(PlsnApplication data, string file_path)
        {
            DataSerializer.Write(data, file_path);
        }
        #endregion
        #region Serialization properties
        [DataMember(Order = 1)]
        public string ApplicationId { get; set; }
        [DataMember(Order = 2)]
        public string ApplicationName { get; set; }
        [DataMember(Order = 3)]
        public string AccessDefName { get; set; }
        [DataMember(Order = 4)]
        public string SubstanceName { get; set; }
        [DataMember(Order = 5)]
        public string LatinName { get; set; }
        [DataMember(Order = 6)]
        public Spectroscopy.Method.SubstanceType SubstanceType { get; set; }
        [DataMember(Order = 7)]
        public bool HasValidationDocument { get; set; }
        [DataMember(Order = 8)]
        public bool HasAdditionalTestDocument { get; set; }
        [DataMember(Order = 9)]
        public List<PlsnClassifier> Classifiers { get; set; } = new();
        /// <summary>
        /// The private setter stops callers from replacing the fallback instance. Classify returns
        /// it when no classifier matches.
        /// </summary>
        [DataMember(Order = 10)]
        public PlsnClassifier NoResultClassifier { get; private set; } = new();
        [DataMember(Order = 11)]
        public PlsnSep Sep { get; set; } = new();
        [DataMember(Order = 12)]
        public List<PlsnModelData> ModelData { get; set; } = new();
        [DataMember(Order = 13)]
        public string Advice { get; set; }
        [DataMember(Order = 14)]
        public Form SampleForm { get; set; }
        [DataMember(Order = 15)]
        public PrintForm TestReportSampleForm { get; set; }
        [DataMember(Order = 16)]
        public PrintForm LabelPrintForm { get; set; }

        #endregion
    }
}
