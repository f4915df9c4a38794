// Stand-in for a customer's classifier assembly (outside code): the ICustomClassifier that identcompiler puts into the ADB
// (custom-classifier-file) and that identserver loads with CustomClassifierLoader. Its parameters (custom-parameters.xml,
// CustomClassifierParameters) are built in as a resource. Classify runs one RNNClassifier per RNN definition on the PCA scores
// of the spectrum (trained with the scores of the PCA model that the server has classified with), maps the RNN responses to the
// in-model response (CustomPositiveIMResponses, else CustomNegativeIMResponse) and fills the filter, RNNData and FinalAnalysisType.
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using Obrinex.AnalysisModule;
using Obrinex.AnalysisModule.CustomClassification;
using Obrinex.AnalysisModule.Identification;
using Obrinex.AnalysisModule.NeighborResults;
using Obrinex.Chemometrics.CID.ModelStructure;
using Obrinex.Chemometrics.Method.PCA;
using Obrinex.Chemometrics.Method.XNNClassifier;

namespace CustomerClassifier
{
    public class CustomClassifier : ICustomClassifier
    {
        public CustomClassifier()
        {
            using var stream = typeof(CustomClassifier).Assembly.GetManifestResourceStream(CustomClassifierParameters.DEFAULT_FILE_NAME);
            Parameters = CustomClassifierParameters.Read(stream);
        }

        public bool IsTestMode => false;

        /// <summary>One entry per RNN definition: the model class it classifies in and the identities it was trained with.</summary>
        public List<CustomClassificationInfo> GetInfo()
        {
            var infos = new List<CustomClassificationInfo>();

            foreach (var definition in Parameters.RnnParameters.RnnDefinitions)
            {
                var assignment = new SubmodelAssignment(Parameters.RnnParameters.Id, definition.Id);
                foreach (var classification in definition.ClassificationDefinitions.GetClassifications())
                {
                    assignment.PrimaryModelIdentityIds.UnionWith(classification.Identities);
                }

                infos.Add(new CustomClassificationInfo
                {
                    ModelClassId   = Parameters.RnnParameters.Id,
                    ClassifierName = Parameters.RnnParameters.Name,
                    ModelName      = definition.Name,
                    Assignment     = assignment,
                });
            }

            return infos;
        }

        public void Classify(IMResultData result_data)
        {
            PcaModel pca_model = result_data.PcaData.Model;
            List<double> projection = pca_model.GetProjection(pca_model.Preprocess(result_data.Spectrum));
            Vector<double> score = Vector<double>.Build.DenseOfEnumerable(projection.Take(pca_model.PcaDimension));

            // the filter: the correlation of the spectrum with the first PCA match
            if (Parameters.Filter != null)
            {
                result_data.Filter = Parameters.Filter.Clone();
                result_data.Filter.Correleation   = result_data.PcaData.Match.Correlation;
                result_data.Filter.IdentifierName = Parameters.RnnParameters.Name;
                result_data.Filter.AnalysisType   = AnalysisResultType.Rnn;
            }

            // one response per RNN definition: its most probable classification
            var responses = new List<CustomRnnResponse>();
            var firsts    = new List<XNNClassification>();
            foreach (var definition in Parameters.RnnParameters.RnnDefinitions)
            {
                XNNTrainDataExtractor.Run(definition.ClassificationDefinitions, pca_model);
                var classifier = new RNNClassifier(definition.RnnParameter);
                classifier.Train(definition.ClassificationDefinitions);

                XNNClassification first = classifier.Predict(score).First();
                firsts.Add(first);
                responses.Add(new CustomRnnResponse { ResponseId = first.Id, ResponseName = first.Name, ModelId = definition.Id, ModelName = definition.Name });
            }

            CustomRnnToIMResponseConverter im_response = Parameters.RnnParameters.PositiveIMReponses?.GetIMResponse(responses);

            var row = new NeighborResultRow
            {
                ResponseId = im_response != null ? im_response.IMResponseId : Parameters.RnnParameters.NegativeIMResponse.IMResponseId,
            };
            for (int i = 0; i < firsts.Count; i++)
            {
                XNNClassification first = firsts[i];
                row.SingleResults.Add(new NeighborClassifierResultUnit
                {
                    Id                 = responses[i].ModelId,
                    Name               = responses[i].ModelName,
                    ClassificationName = first.Name,
                    Probability        = first.ResultProbability,
                    Threshold          = first.Threshold,
                    ResultType         = first.IsNoResultClassification ? NeighborClassifierResultType.Neutral
                                       : im_response != null && first.ResultProbability >= first.Threshold ? NeighborClassifierResultType.Positive
                                       : NeighborClassifierResultType.Negative,
                });
            }

            var neighbor_result = new NeighborClassifierResult();
            neighbor_result.AddResult(row);

            result_data.RNNData = new RnnData
            {
                IdentifierName = Parameters.RnnParameters.Name,
                TimeStamp      = pca_model.Timestamp,
                NeighborResult = neighbor_result,
            };
            result_data.FinalAnalysisType = AnalysisResultType.Rnn;
        }

        private CustomClassifierParameters Parameters { get; }
    }
}
