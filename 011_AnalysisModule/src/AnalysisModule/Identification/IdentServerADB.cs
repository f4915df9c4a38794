/*
 * Identifies a spectrum against the models of an ADB-backed server and packages the outcome as a
 * result set. Open builds lookup tables for each model class, mapping substance and sample ids to
 * classifications and substances; every later name and id lookup relies on them. Classify runs a
 * spectrum through a PCA model and follows sub-models keyed by the top match until none is found
 * or a custom DLL classifier takes over. It then prints the result and builds either an
 * identification or a validation result set. PCA and RNN scores are normalized so that a value
 * exactly at its threshold rates MIN_RATING after squaring.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Catalogue = Obrinex.Unix.Catalog;

using Obrinex.Spectroscopy;
using Obrinex.Spectroscopy.Method;
using Obrinex.Chemometrics.Method.PCA;
using Obrinex.AnalysisModule.CustomClassification;
using Obrinex.AnalysisModule.Identification.Result;
using Obrinex.AnalysisModule.Server;
using Obrinex.AnalysisModule.Authentication;
using Obrinex.AnalysisModule.NeighborResults;

namespace Obrinex.AnalysisModule.Identification
{
    /// <summary>
    /// Identification server working on ADB files.
    /// </summary>
    public class IdentServerADB: ServerAdb
    {
        #region Internal Const / Static Fields

         /// <summary>
         /// precalculated sqrt for easy "normalize" (see normalize functions)
         /// </summary>
         protected static readonly double MIN_RATING_SQRT = Math.Sqrt(MIN_RATING);

        /// <summary>
        /// Minimum value for a valid identification
        /// </summary>
        protected const double MIN_RATING = 0.98;

        /// <summary>
        /// version of the pca analyse method
        /// </summary>
        protected const string PCA_VERSION = "PCA: 3.2";

        /// <summary>
        /// version of the rnn analyse method
        /// </summary>
        protected const string RNN_VERSION = "RNN: 1.0";

        #endregion Internal Const Properties

        #region Protected Properties

        /// <summary>
        /// Gets or sets the a dB resolver.
        /// </summary>
        /// <value>The a dB resolver.</value>
        protected IdentADBResolver ADBResolver { get; set; } = new IdentADBResolver();

        #endregion Protected Properties

        #region Private fields

        /// <summary>
        /// 0 - is not debug, 1 - is debug
        /// </summary>
        private bool? is_debug;

        #endregion

        #region Constructors & Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Obrinex.AnalysisModule.Identification.IdentServerADB"/> class.
        /// </summary>
        /// <param name="dir">The directory.</param>
        public IdentServerADB(string dir): base(dir)
        {
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Open the specified authentication set.
        /// </summary>
        /// <param name="authentication">Authentication.</param>
        public override void Open(AuthentificationSet authentication)
        {
            // InitResolver reads ModelClassTable, so it runs only after the base class has opened
            // the authentication set.
            base.Open(authentication);
            InitResolver();
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Inits the resolver.
        /// </summary>
        protected void InitResolver()
        {
            // Clearing first makes the tables reflect only the current ModelClassTable when Open
            // is called again.
            ADBResolver.Clear();

            foreach (AnalysisModelClass analysis_model_class in ModelClassTable.Values)
            {
                // Every entry is used as an IdentModelClass; for any other type the cast yields
                // null and the Name access below throws.
                IdentModelClass model_class = analysis_model_class as IdentModelClass;

                // Each model class name gets its own resolvers, so the same id can map differently
                // in different model classes.
                ADBResolver.Add(model_class.Name, new Resolvers());
                var resolvers = ADBResolver[model_class.Name];

                // Three tables are filled: substance id to classification, sample id to
                // classification and sample id to substance, covering every sample of every
                // substance.
                foreach (IdentClassification classification in model_class.Classifications)
                {
                    foreach (IdentSubstance substance in classification.Substances)
                    {
                        // SubstanceIdClassificationResolver
                        resolvers.SubstanceIdClassificationResolver.Add(substance.Id, classification);

                        foreach (IdentSample sample in substance.Samples)
                        {
                            // SampleIdClassificationResolver
                            resolvers.SampleIdClassificationResolver.Add(sample.Id, classification);

                            // SampleIdSubstanceResolver
                            resolvers.SampleIdSubstanceResolver.Add(sample.Id, substance);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Classify the specified spectrum by ADB File.
        /// </summary>
        /// <returns>The result set.</returns>
        /// <param name="analysis_request">Analysis request with the spectrum to classify.</param>
        public ResultSet Classify(AnalysisRequest analysis_request)
        {
            // NaN values are rejected with a NotFiniteNumberException before any model is touched.
            if (analysis_request.Spectrum.Absorbance.ContainsNaN)
            {
                throw new NotFiniteNumberException(Catalogue.GetString("Spectrum contains non-valid numbers."));
            }

            IMResultData im_result = new IMResultData();
            im_result.Spectrum = analysis_request.Spectrum;
            im_result.Authentication = analysis_request.AuthentificationSet;
            // GetModel supplies the top-level model entry; ClassifySpectrum may later replace it
            // with a sub-model.
            im_result.ModelEntry = GetModel(analysis_request.AuthentificationSet);
            im_result.ModelClass = ModelClassTable[analysis_request.AuthentificationSet.ModelClassName];

            // The order matters: the console output and the result set both read what
            // classification stored in im_result.
            ClassifySpectrum(im_result);
            WriteResult(im_result);

            return CreateResultSet(im_result);
        }

        /// <summary>
        /// Classifies the spectrum.
        /// </summary>
        /// <param name="result_data">Result data.</param>
        private void ClassifySpectrum(IMResultData result_data)
        {
            // Dispatch uses the current entry's type, which changes as PCA steps descend into
            // sub-models; any type other than Pca or Dll throws.
            if (result_data.ModelEntry.ModelType == AnalysisResultType.Pca)
            {
                ClassifyPca(result_data);
            }
            else if (result_data.ModelEntry.ModelType == AnalysisResultType.Dll)
            {
                // The custom classifier fills result_data itself. AddMethodResult later accepts
                // only Pca or Rnn as FinalAnalysisType, so the classifier must leave one of those
                // set.
                ClassifyCustomDll(result_data);
            }
            else
            {
                throw new Exception(String.Format(Catalogue.GetString("Classification for model type {0} is not supported."), result_data.ModelEntry.ModelType));
            }
        }

        /// <summary>
        /// Runs one PCA step and records it as the final analysis. PcaData is replaced on each
        /// step, so after a chain only the last PCA model's data remains.
        /// </summary>
        private void ClassifyPca(IMResultData result_data)
        {
            PcaModel pca_model = (PcaModel)result_data.ModelEntry.Model;
            PcaResult pca_result = pca_model.Classify(result_data.Spectrum);
            result_data.PcaData = new PcaData();
            result_data.FinalAnalysisType = AnalysisResultType.Pca;
            result_data.PcaData.Model = pca_model;
            result_data.PcaData.Result = pca_result;

            // When the top match has no sub-model, the chain stops here and this PCA result is
            // final.
            if (!SetSubModel(result_data))
            {
                return;
            }

            // Recursion continues with the sub-model, which may be another PCA model or a custom
            // DLL classifier.
            ClassifySpectrum(result_data);
        }

        /// <summary>
        /// Classifies the custom DLL.
        /// </summary>
        /// <param name="result_data">Result data.</param>
        private void ClassifyCustomDll(IMResultData result_data)
        {
            ((ICustomClassifier)result_data.ModelEntry.Model).Classify(result_data);
        }

        private bool SetSubModel(IMResultData result_data)
        {
            // The sub-model is looked up by the model class id together with the id of the
            // rank-one PCA match.
            ModelCryptorEntry sub_entry = result_data.ModelEntry.GetSubModel(result_data.ModelClass.Id, result_data.PcaData.Result[0].Id);
            if (sub_entry == null)
            {
                return false;
            }

            // Replacing ModelEntry is what makes the recursive ClassifySpectrum call use the
            // sub-model.
            result_data.ModelEntry = sub_entry;
            return true;
        }

        private ResultSet CreateResultSet(IMResultData im_result)
        {
            ResultSet result_set = null;

            // Validation mode gets a ValidationResultSet and every other request an
            // ApoIdentResultSet; each Add*ResultSet call below returns early for the other type.
            if (!im_result.Authentication.IsValidationMode)
            {
                result_set = new ApoIdentResultSet();
            }
            else
            {
                result_set = new ValidationResultSet();
            }

            result_set.MinRating = IdentServerADB.MIN_RATING;
            result_set.AnalysisMethodVersion = GetMethodVersion(im_result);

            // AddMethodResult must come first because it sets MatchRating and RnnResult, which the
            // identification set reads.
            AddMethodResult(im_result, result_set);
            AddApoIdentResultSet(im_result, result_set);
            AddValidationResultSet(im_result, result_set);

            return result_set;
        }

        /// <summary>
        /// Adds the validation result set.
        /// </summary>
        /// <param name="im_result">Im result.</param>
        /// <param name="result_set">Result set.</param>
        private void AddValidationResultSet(IMResultData im_result, ResultSet result_set)
        {
            if (!(result_set is ValidationResultSet))
            {
                return;
            }

            ValidationResultSet validation_result_set = (ValidationResultSet)result_set;
            // The filter is copied even when there is no PCA data to compare.
            validation_result_set.Filter = im_result.Filter;

            if (!im_result.HasPcaData)
            {
                return;
            }

            PcaModel model = im_result.PcaData.Model;
            PcaResult pca_result = im_result.PcaData.Result;

            //contains nominal sample id all values of nominal substance-id (in the authentification set)
            var authentified_sample_ids = GetSampleIdsOfSubstance(im_result.Authentication);
            // When the nominal substance is unknown the set is null and no nominal values are
            // written; the foreign search below then takes the very first match.
            if (authentified_sample_ids != null)
            {
                // Matches are scanned in result order. The first nominal sample found supplies the
                // distance and the correlation between the preprocessed spectrum and that
                // identity's mean spectrum.
                foreach (PcaMatch pca_match in pca_result)
                {
                    // seek for distance to reference spectrum of nominal md id
                    if (authentified_sample_ids.Contains(pca_match.Id))
                    {
                        validation_result_set.NominalDistance = pca_match.Distance;

                        // Without an identity or a mean spectrum, the distance is kept but the
                        // correlation is left unset.
                        if (!model.Identities.ContainsKey(pca_match.Id))
                        {
                            break;
                        }

                        DataSet ms = model.Identities[pca_match.Id].MeanSpectrum;
                        if (ms == null)
                        {
                            break;
                        }

                        DataSet sc = new DataSet(model.Preprocess(im_result.Spectrum).Y, ms.Y);
                        validation_result_set.NominalCorrelation = sc.Corr();
                        break;
                    }
                }
            }

            // seek for distance to reference spectrum of foreign md id
            foreach (PcaMatch pca_match in pca_result)
            {
                // The foreign match is the first one not belonging to the nominal substance, such
                // as the best-ranked match on a different substance.
                if (authentified_sample_ids == null || !authentified_sample_ids.Contains(pca_match.Id))
                {
                    validation_result_set.ForeignSampleId = pca_match.Id;
                    validation_result_set.ForeignDistance = pca_match.Distance;

                    // A missing identity or mean spectrum leaves ForeignCorrelation unset, while
                    // the id and distance are already stored.
                    if (!model.Identities.ContainsKey(pca_match.Id))
                    {
                        return;
                    }

                    DataSet ms = model.Identities[pca_match.Id].MeanSpectrum;
                    if (ms == null)
                    {
                        break;
                    }

                    DataSet sc = new DataSet(model.Preprocess(im_result.Spectrum).Y, ms.Y);
                    validation_result_set.ForeignCorrelation = sc.Corr();
                    break;
                }
            }
        }

        protected string GetClassificationName(string class_name, string match_id)
        {
            // A substance id is first turned into a sample id, so both kinds of response id
            // resolve through the sample tables.
            match_id = GetSampleId(class_name, match_id);
            if (!ADBResolver[class_name].SampleIdClassificationResolver.ContainsKey(match_id))
            {
                // Ids unknown to this model class are reported as "NOID".
                return "NOID";
            }

            IdentClassification classification = ADBResolver[class_name].SampleIdClassificationResolver[match_id];
            string substance_name = classification.Name;
            // User-defined classifications are shown by their own name; any other type shows the
            // default name of the substance that owns the matched sample.
            if (classification.ClassificationType != ClassificationType.UserDefined)
            {
                substance_name = ADBResolver[class_name].SampleIdSubstanceResolver[match_id].PrimaryDefaultName;
            }

            return substance_name;
        }

        /// <summary>
        /// Gets the sample id by the response id.
        /// If the response_id is a sample_id, the response_id is returned.
        /// If the response_id is a substance id, the sample_id of the first sample of the first substance of its classification is returned.
        /// Otherwise the response_id is returned.
        /// </summary>
        /// <returns>The sample id.</returns>
        /// <param name="response_id">response id - sample_id or substance id.</param>
        protected string GetSampleId(string class_name, string response_id)
        {
            if (ADBResolver[class_name].SampleIdClassificationResolver.ContainsKey(response_id))
            {
                return response_id;
            }

            // try to find classification and return the id of its first sample
            if (ADBResolver[class_name].SubstanceIdClassificationResolver.ContainsKey(response_id))
            {
                // First throws InvalidOperationException when none of the classification's
                // substances has a sample.
                return ADBResolver[class_name].SubstanceIdClassificationResolver[response_id].Substances.SelectMany(s => s.Samples).First().Id;
            }

            return response_id;
        }

        /// <summary>
        /// Gets the classification identifier by authentication.
        /// Return "NOID" if not a known classification.
        /// </summary>
        /// <returns>The classification identifier.</returns>
        /// <param name="authentication">Authentication.</param>
        protected string GetClassificationId(AuthentificationSet authentication)
        {
            string substance_id = authentication.SubstanceId;
            if (!ADBResolver[authentication.ModelClassName].SubstanceIdClassificationResolver.ContainsKey(substance_id))
            {
                return "NOID";
            }
            // Returns the classification's id rather than the substance id, so all substances in
            // one classification report the same value.
            return ADBResolver[authentication.ModelClassName].SubstanceIdClassificationResolver[substance_id].Id;
        }

        /// <summary>
        /// Compares two Classification for IsEqual.
        /// </summary>
        /// <returns>True, if classification is equals</returns>
        /// <param name="im_result">Im result.</param>
        protected bool IsSameClassification(IMResultData im_result)
        {
            string response_id = GetResponseId(im_result);
            // The PCA or RNN response id is normalized to a sample id, so substance ids and sample
            // ids can both be compared.
            string sample_id = GetSampleId(im_result.Authentication.ModelClassName, response_id);
            string authentication_substance_id = im_result.Authentication.SubstanceId;
            string model_class = im_result.Authentication.ModelClassName;

            // NOTE: This function return false if no match
            //       is existent.
            if (!ADBResolver[model_class].SubstanceIdClassificationResolver.ContainsKey(authentication_substance_id))
            {
                return false;
            }
            // An unknown response id, including one that GetSampleId returned unchanged, gives
            // false.
            if (!ADBResolver[model_class].SampleIdClassificationResolver.ContainsKey(sample_id))
            {
                return false;
            }

            IdentClassification authentication_classification = ADBResolver[model_class].SubstanceIdClassificationResolver[authentication_substance_id];
            // A match also counts when it hit a different substance, as long as that sample lies
            // in the same classification as the authenticated substance.
            return ADBResolver[model_class].SampleIdClassificationResolver[sample_id] == authentication_classification;
        }

        /// <summary>
        /// Returns all ids of nominal identity
        /// </summary>
        /// <returns>The sample ids of substance.</returns>
        /// <param name="authentication">Authentication.</param>
        protected HashSet<string> GetSampleIdsOfSubstance(AuthentificationSet authentication)
        {
            if (!ADBResolver[authentication.ModelClassName].SubstanceIdClassificationResolver.ContainsKey(authentication.SubstanceId))
            {
                return null;
            }
            // First always finds the substance, because the resolver maps a substance id only to a
            // classification that lists it. Only that substance's samples are returned, not those
            // of the whole classification.
            return ADBResolver[authentication.ModelClassName].SubstanceIdClassificationResolver[authentication.SubstanceId].Substances
                .First(s => s.Id == authentication.SubstanceId).Samples.Select(s => s.Id).ToHashSet();
        }

        #endregion Private Methods

        #region Console Debug

        private void WriteResult(IMResultData im_result)
        {
            // Output is suppressed only for validation requests without debug; normal requests
            // always print.
            if (!IsDebug && im_result.Authentication.IsValidationMode)
            {
                return;
            }

            Console.WriteLine("== Classify result ==");

            // Sections print independently, so a result that holds both PCA and RNN data prints
            // both.
            if (im_result.HasPcaData)
            {
                WritePcaResultToConsole(im_result);
            }
            if (im_result.HasRNNData)
            {
                WriteRnnResultToConsole(im_result);
            }
            if (im_result.HasFilter)
            {
                WriteFilterResultToConsole(im_result);
            }
            Console.WriteLine("======================");
        }

        /// <summary>
        /// Writes the filter result to console.
        /// </summary>
        /// <param name="im_result">Im result.</param>
        private void WriteFilterResultToConsole(IMResultData im_result)
        {
            string result = GetFormattedString("Filter used in", 0, im_result.Filter.IdentifierName);
            result += GetFormattedString("=> Analysis type", 2, im_result.Filter.AnalysisType);
            result += GetFormattedString("=> Passed", 2, im_result.Filter.Passed);
            // The threshold and correlation lines appear only when the filter has a correlation
            // threshold.
            if (im_result.Filter.HasCorrelationThreshold)
            {
                result += GetFormattedString("=> CorrelationThreshold", 4, im_result.Filter.CorrelationThreshold.ToString("f3"));
                result += GetFormattedString("=> Correlation", 4, im_result.Filter.Correleation.ToString("f3"));
            }
            Console.WriteLine(result);
        }

        /// <summary>
        /// Builds one aligned line: left_indent spaces, the label with a colon, padding up to
        /// column 30, then the value. For indent 2 and "=&gt; Passed" the label ends at column 12,
        /// so 18 spaces follow. A label reaching column 30 gets no padding, and a null value prints
        /// as empty.
        /// </summary>
        private string GetFormattedString(string left_text, int left_indent, object right_text)
        {
            string result = string.Empty;

            int current_pos = left_indent;

            for (int i = 0; i < left_indent; i++)
            {
                result += " ";
            }

            left_text += ":";
            result += left_text;
            current_pos += left_text.Length;

            for (int i = current_pos; i < 30; i++)
            {
                result += " ";
            }

            result += (right_text != null ? right_text.ToString() : string.Empty) + "\n";

            return result;
        }

        #endregion

        #region Get or Checks

        /// <summary>
        /// Adds the method result.
        /// </summary>
        /// <param name="im_result">Im result.</param>
        /// <param name="result_set">Result set.</param>
        private void AddMethodResult(IMResultData im_result, ResultSet result_set)
        {
            // FinalAnalysisType comes from the last classification step. Each branch sets the
            // overall rating and the common fields, then adds per-match detail for identification
            // sets.
            switch (im_result.FinalAnalysisType)
            {
                case AnalysisResultType.Pca:
                    result_set.MatchRating = GetPcaRating(im_result);
                    AddCommonPcaResult(im_result, result_set);
                    AddApoIdentPcaResultSet(im_result, result_set);
                    break;
                case AnalysisResultType.Rnn:
                    result_set.MatchRating = GetRnnRating(im_result);
                    AddCommonRnnResult(im_result, result_set);
                    AddApoIdentPnnResultSet(im_result, result_set);
                    break;
                default:
                    throw new Exception(string.Format(Catalogue.GetString("FinalAnalysisType {0} is not supported."), im_result.FinalAnalysisType ));
            }
        }

        /// <summary>
        /// Gets the method version.
        /// </summary>
        /// <returns>The method version.</returns>
        /// <param name="im_result">Im result.</param>
        private string GetMethodVersion(IMResultData im_result)
        {
            // Versions are listed with PCA first, so a result holding both kinds of data reports
            // "PCA: 3.2 / RNN: 1.0".
            List<string> result = new List<string>();
            if (im_result.HasPcaData)
            {
                result.Add(GetPcaVersion());
            }
            if (im_result.HasRNNData)
            {
                result.Add(GetRnnVersion());
            }
            // A result with neither PCA nor RNN data throws rather than returning an empty
            // version.
            if (result.Count == 0)
            {
                throw new Exception(string.Format(Catalogue.GetString("No analyse method version found.")));
            }

            return string.Join(" / ", result.ToArray());
        }

        private void AddApoIdentResultSet(IMResultData im_result, ResultSet result_set)
        {
            if (!(result_set is ApoIdentResultSet))
            {
                return;
            }

            ApoIdentResultSet apo_ident_result_set = (ApoIdentResultSet)result_set;
            apo_ident_result_set.ClassificationId = GetClassificationId(im_result.Authentication);

            // Only a match inside the authenticated substance's classification keeps the method
            // rating; any other match rates 0, however close it was.
            if (IsSameClassification(im_result))
            {
                apo_ident_result_set.ClassificationMatch = true;
                apo_ident_result_set.Rating = result_set.MatchRating;
            }
            else
            {
                apo_ident_result_set.ClassificationMatch = false;
                apo_ident_result_set.Rating = 0;
            }
        }

        /// <summary>
        /// Throws for the same final types that AddMethodResult rejects.
        /// </summary>
        protected string GetResponseId(IMResultData im_result)
        {
            switch (im_result.FinalAnalysisType)
            {
                case AnalysisResultType.Pca:
                    return GetPcaResponseId(im_result);
                case AnalysisResultType.Rnn:
                    return GetRnnResponseId(im_result);
                default:
                    throw new Exception(string.Format(Catalogue.GetString("FinalAnalysisType {0} is not supported."), im_result.FinalAnalysisType));
            }
        }

        #endregion

        #region IsDebug

        private bool IsDebug
        {
            get
            {
                // The environment variable is read once per instance and cached; only the exact
                // value "1" turns debug output on.
                if (!is_debug.HasValue)
                {
                    is_debug = System.Environment.GetEnvironmentVariable("IDENTMODULE_DEBUG") == "1";
                }

                return is_debug.Value;
            }
        }

        #endregion

        #region PCA

        /// <summary>
        /// Calculates the pca rating.
        /// </summary>
        /// <returns>The pca rating.</returns>
        protected double GetPcaRating(IMResultData im_result)
        {
            // A failed filter or a confidence of exactly zero rates 0 before any normalization.
            if (im_result.HasFilter && !im_result.Filter.Passed)
            {
                return 0;
            }

            if (im_result.PcaData.Match.Confidence.Equals(0))
            {
                return 0;
            }

            PcaMatch pca_match = im_result.PcaData.Match;
            PcaResult pca_result = im_result.PcaData.Result;

            // rating is the lowest of three normalized values
            double sgn_calc = ((1 - MIN_RATING_SQRT) / (1 - pca_result.SignificanceThreshold)) * (pca_match.Significance - 1) + 1; // Significance
            // Each metric is mapped linearly so that 1 stays 1 and its threshold becomes
            // sqrt(MIN_RATING), which puts the threshold at exactly 0.98 after squaring. With a
            // threshold of 0.9 the slope is (1 - 0.98995) / 0.1 ≈ 0.1005. A value of 0.95 then
            // maps to about 0.99497, which rates about 0.99 after squaring.
            double drat_calc = ((1 - MIN_RATING_SQRT) / (1 - pca_result.ConfidenceThreshold)) * (pca_match.Confidence - 1) + 1; // Distance Ratio
            double corr_calc = ((1 - MIN_RATING_SQRT) / (1 - pca_result.CorrelationThreshold)) * (pca_match.Correlation - 1) + 1; // Correlation

            double rating = sgn_calc < drat_calc ? sgn_calc : drat_calc;
            if (corr_calc < rating) rating = corr_calc;
            // Zero, negative and NaN minimums all give 0, since the test is written as !(rating >
            // 0).
            if (!(rating > 0)) return 0;

            // The weakest metric decides, and squaring the minimum keeps the overall rating on the
            // same threshold-to-0.98 scale.
            return rating * rating;
        }

        protected string GetPcaVersion()
        {
            return PCA_VERSION;
        }

        /// <summary>
        /// Adds the common pca result.
        /// </summary>
        /// <param name="im_result">Im result.</param>
        /// <param name="result_set">Result set.</param>
        protected void AddCommonPcaResult(IMResultData im_result, ResultSet result_set)
        {
            result_set.IdentifierName = im_result.PcaData.Model.Name;
            result_set.Date = im_result.PcaData.Model.Timestamp;
            result_set.MatchId = im_result.PcaData.MatchId;
            // PositiveIdentified comes from the PCA result's own first-match check, which is
            // separate from the normalized rating.
            result_set.PositiveIdentified = im_result.PcaData.Result.CheckFirstMatch();
        }

        private void AddApoIdentPcaResultSet(IMResultData im_result, ResultSet result_set)
        {
            if (!(result_set is ApoIdentResultSet))
            {
                return;
            }

            ApoIdentResultSet apo_ident_result_set = (ApoIdentResultSet)result_set;
            PcaModel model = im_result.PcaData.Model;
            PcaResult pca_result = im_result.PcaData.Result;
            PcaMatch match = im_result.PcaData.Match;

            // Only the first RankingLimit matches are exported. Their classification names are
            // written back onto the shared PCA matches as well as into the normalized copies.
            for (int i = im_result.PcaData.RankingLimit, j = 0; j < i; j++)
            {
                pca_result[j].ClassificationName = GetClassificationName(im_result.Authentication.ModelClassName, pca_result[j].Id);

                // Calculate back-projection for those model matches without a precalculated BP.
                if (pca_result[j].BackProjection == null)
                {
                    // The fallback back-projection uses the identity's means, so every listed
                    // match id must exist in model.Identities.
                    pca_result[j].BackProjection = model.GetBackProjection(model.Identities[pca_result[j].Id].Means);
                }

                apo_ident_result_set.PcaMatches.Add(NormalizePcaMatch(pca_result[j], pca_result));
            }

            // The measured spectrum is preprocessed, projected and back-projected so it can be
            // compared with the top match's back-projection below.
            apo_ident_result_set.SpectrumBackProjection = model.GetBackProjection(model.GetProjection(im_result.PcaData.Model.Preprocess(im_result.Spectrum)));
            // The loop has already filled the back-projection of pca_result[0] whenever
            // RankingLimit is at least one.
            apo_ident_result_set.MatchBackProjection = pca_result[0].BackProjection;
        }

        private NormalizedPcaMatch NormalizePcaMatch(PcaMatch pca_match, PcaResult pca_result)
        {
            NormalizedPcaMatch result = new NormalizedPcaMatch();
            result.ClassificationName = pca_match.ClassificationName;
            result.SampleId = pca_match.Id;
            // Uses the same linear mapping as GetPcaRating but keeps each metric separately:
            // negatives are clamped to 0 and each value is squared, without taking a minimum.
            result.Significance = ((1 - MIN_RATING_SQRT) / (1 - pca_result.SignificanceThreshold)) * (pca_match.Significance - 1) + 1;
            result.Correlation = ((1 - MIN_RATING_SQRT) / (1 - pca_result.CorrelationThreshold)) * (pca_match.Correlation - 1) + 1;
            result.Confidence = ((1 - MIN_RATING_SQRT) / (1 - pca_result.ConfidenceThreshold)) * (pca_match.Confidence - 1) + 1;
            result.Distance = pca_match.Distance;

            if (result.Confidence < 0)
            {
                result.Confidence = 0;
            }
            if (result.Correlation < 0)
            {
                result.Correlation = 0;
            }
            if (result.Significance < 0)
            {
                result.Significance = 0;
            }

            result.Significance *= result.Significance;
            result.Correlation *= result.Correlation;
            result.Confidence *= result.Confidence;

            return result;
        }

        /// <summary>
        /// Return the response id of the match with rank one or an empty result.
        /// </summary>
        /// <returns>The response identifier.</returns>
        /// <param name="Im_result">pca result</param>
        protected string GetPcaResponseId(IMResultData Im_result)
        {
            return Im_result.PcaData.MatchId;
        }

        protected void WritePcaResultToConsole(IMResultData im_result)
        {
            string result = GetFormattedString("Analysis type", 0, AnalysisResultType.Pca);
            result += GetFormattedString("=> Match Id", 2, im_result.PcaData.MatchId);
            result += GetFormattedString("=> Significance", 2, im_result.PcaData.Match.Significance.ToString("f3"));
            result += GetFormattedString("=> Confidence", 2, im_result.PcaData.Match.Confidence.ToString("f3"));
            result += GetFormattedString("=> Correlation", 2, im_result.PcaData.Match.Correlation.ToString("f3"));

            Console.WriteLine(result);
        }

        #endregion

        #region RNN

        /// <summary>
        /// Calculates the rnn rating.
        /// Rnn result is a probability value.
        /// </summary>
        /// <returns>The rnn rating.</returns>
        /// <param name="im_result">Im Result.</param>
        protected double GetRnnRating(IMResultData im_result)
        {
            if (im_result.HasFilter && !im_result.Filter.Passed)
            {
                return 0;
            }

            // A first row with neutral values rates 0 without any normalization.
            if (im_result.RNNData.NeighborResult.HasFirstRowNeutralValues)
            {
                return 0;
            }
            NeighborResultRow match = im_result.RNNData.NeighborResult[0];

            List<double> normalized_values = new List<double>();
            // Every classifier unit of the top row is normalized and the weakest one decides; Min
            // throws InvalidOperationException if the row has no units.
            foreach (NeighborClassifierResultUnit unit in match.SingleResults)
            {
                normalized_values.Add(GetRnnNormalizedValue(unit));
            }
            double min = normalized_values.Min();

            // Squared like the PCA rating, so a probability exactly at its threshold rates 0.98.
            return min * min;
        }

        protected string GetRnnVersion()
        {
            return RNN_VERSION;
        }

        /// <summary>
        /// Adds the common rnn result.
        /// </summary>
        /// <param name="im_result">Im result.</param>
        /// <param name="result_set">Result set.</param>
        protected void AddCommonRnnResult(IMResultData im_result, ResultSet result_set)
        {
            result_set.IdentifierName = im_result.RNNData.IdentifierName;
            result_set.Date = im_result.RNNData.TimeStamp;
            result_set.MatchId = im_result.RNNData.MatchId;
            result_set.PositiveIdentified = im_result.RNNData.NeighborResult.IsFirstRowPositiveIdentified;
            // RnnResult is stored on the result set because AddApoIdentPnnResultSet later reads
            // the rows from there.
            result_set.RnnResult = im_result.RNNData.NeighborResult;
        }

        protected void AddApoIdentPnnResultSet(IMResultData im_result, ResultSet result_set)
        {
            if (!(result_set is ApoIdentResultSet))
            {
                return;
            }

            //convert classification ids to classification names
            for (int i = 0; i < result_set.RnnResult.Count; i++)
            {
                NeighborResultRow single_result = result_set.RnnResult[i];

                // Each row's response id is turned into a display name through the same resolver
                // lookup used for PCA matches.
                single_result.IMClassificationName = GetClassificationName(im_result.Authentication.ModelClassName, single_result.ResponseId);

                List<double> normalized_values = new List<double>();
                foreach (NeighborClassifierResultUnit unit in single_result.SingleResults)
                {
                    normalized_values.Add(GetRnnNormalizedValue(unit));
                }

                // The per-row rating is the minimum normalized value left unsquared, unlike
                // MatchRating.
                double rating = normalized_values.Min();
                single_result.Rating = rating;
            }
        }

        /// <summary>
        /// Maps a probability linearly so that 1 stays 1 and the unit's threshold becomes
        /// sqrt(MIN_RATING). With threshold 0.9, a probability of 0.95 gives about 0.99497. Results
        /// below 0 are clamped to 0.
        /// </summary>
        private double GetRnnNormalizedValue(NeighborClassifierResultUnit unit)
        {
            double denom = 1 - unit.Threshold;
            double value = (1 - MIN_RATING_SQRT) / denom * (unit.Probability - 1) + 1;
            if (value < 0)
            {
                value = 0;
            }
            return value;
        }

        protected string GetRnnResponseId(IMResultData Im_result)
        {
            return Im_result.RNNData.MatchId;
        }

        protected void WriteRnnResultToConsole(IMResultData im_result)
        {
            string result = GetFormattedString("Analysis type", 0, AnalysisResultType.Rnn);
            result += GetFormattedString("=> Match Id", 2, im_result.RNNData.MatchId);
            // Only the top row is printed, with one block per classifier unit.
            foreach (NeighborClassifierResultUnit classifier_result in im_result.RNNData.NeighborResult[0].SingleResults)
            {
                result += GetFormattedString("=> Name", 4, classifier_result.Name);
                result += GetFormattedString("=> ClassificationName", 6, classifier_result.ClassificationName);
                result += GetFormattedString("=> Probability", 6, classifier_result.Probability.ToString("f3"));
                result += GetFormattedString("=> ResultType", 6, classifier_result.ResultType);
            }
            Console.WriteLine(result);
        }

        #endregion
    }
}
