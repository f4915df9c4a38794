using System.Collections.Generic;
using Obrinex.AnalysisModule.Identification;

namespace Obrinex.AnalysisModule.CustomClassification
{
    /// <summary>
    /// A customer's classifier, loaded from its assembly in the ADB (see CustomClassifierLoader).
    /// </summary>
    public interface ICustomClassifier
    {
        /// <summary>Whether the classifier runs in test mode</summary>
        bool IsTestMode { get; }

        /// <summary>What the classifier classifies: one entry per classification</summary>
        List<CustomClassificationInfo> GetInfo();

        /// <summary>Classifies result_data.Spectrum: fills RNNData and Filter and sets FinalAnalysisType</summary>
        void Classify(IMResultData result_data);
    }
}
