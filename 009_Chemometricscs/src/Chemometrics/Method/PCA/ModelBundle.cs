/*
 * Picks, from an ordered list of PCA models, the first whose result it may answer for, using a
 * per-model table of accepted primary identity IDs. The constructor indexes the assignments by
 * submodel ID. Each classify call then walks the models in list order and classifies the spectrum
 * with each one until a model accepts it.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Obrinex.Unix;

using Obrinex.Spectroscopy;
using Obrinex.Spectroscopy.Method;
using Obrinex.Chemometrics.CID.ModelStructure;

namespace Obrinex.Chemometrics.Method.PCA
{
    // Encapsulates a bundle of PCA models with an assignment
    // mechanism used when prediction is performed
    public class ModelBundle : IPcaModel
    {
        // PCA models
        private readonly List<PcaModel> models;

        // Assignment table
        private readonly Dictionary<string, SubmodelAssignment> model_assignments;

        public ModelBundle(List<PcaModel> models, HashSet<SubmodelAssignment> model_assignments)
        {
            this.models = models;
            // ToDictionary throws when two assignments share a SubmodelId; each model's ModelId is
            // looked up in this table later.
            this.model_assignments = model_assignments.ToDictionary(a => a.SubmodelId);
        }

        // Classifies the spectrum with the first assigned PCA model
        public PcaResult Classify(Spectrum spectrum)
        {
            PcaModel pca_model;
            return Classify(spectrum, out pca_model);
        }

        // Classifies the spectrum with the first assigned PCA model and returns that model
        public PcaResult Classify(Spectrum spectrum, out PcaModel assigned_model)
        {
            PcaResult result_pca = null;

            // List order sets priority, so a model earlier in the list that accepts the spectrum
            // hides every later one.
            foreach (var pca_model in models)
            {
                if (!model_assignments.ContainsKey(pca_model.ModelId))
                {
                    throw new Exception(string.Format(
                        Catalog.GetString("No assignments found for model with ID {0}."),
                        pca_model.ModelId));
                }

                result_pca = pca_model.Classify(spectrum);

                // A result with no match is accepted at once, so the spectrum is reported against
                // the model that failed to match it instead of being passed on.
                if (!result_pca.HasMatch)
                {
                    assigned_model = pca_model;
                    return result_pca;
                }
                else
                {
                    // The first entry with a real ID that is also one of this model's primary
                    // identities accepts the result; otherwise the loop moves to the next model.
                    for (int j = 0; j < result_pca.Count; j++)
                    {
                        if (!SpectrumId.IsNoId(result_pca[j].Id) &&
                            model_assignments[pca_model.ModelId].PrimaryModelIdentityIds.Contains(result_pca[j].Id))
                        {
                            assigned_model = pca_model;
                            return result_pca;
                        }
                    }
                }
            }

            // Reached when no model accepted the spectrum; the message reports the top entry of
            // the last model's result.
            throw new Exception(string.Format(
                Catalog.GetString("Result ID {0} is not assigned to any model in model bundle."),
                result_pca[0].Id));
        }

        // Returns the identities of the first PCA model
        public Dictionary<string, PcaModel.Identity> Identities
        {
            get
            {
                // Comes from the first model only, so an empty model list makes this index throw.
                return models[0].Identities;
            }
        }
    }
}
