using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Obrinex.Chemometrics.CID.ModelStructure;
using Obrinex.Chemometrics.CID.Validation;
using Obrinex.Common;
using Obrinex.Common.LogWriter;
using Obrinex.Spectroscopy;
using Obrinex.Unix;

namespace Obrinex.Chemometrics.IO.ModelStructure;

public static class ParameterFiles
{
    #region spectra listing files

    /// <summary>
    /// Sorted with the default string comparer, not SampleIdComparer as the blacklists are.
    /// </summary>
    public static IEnumerable<string> GetWhitelist(Model model)
    {
        // one entry per sample
        var id_list = model.CalibrationSampleIds.ToList();
        id_list.Sort();
        return id_list;
    }

    /// <summary>
    /// A sample whose usage lacks Calibration is listed once in place of its excluded spectra. It
    /// is listed only if it is among the calibration samples; otherwise neither it nor those
    /// spectra appear. For example, excluded S1_a and S1_b of a sample without the Calibration flag
    /// yield just S1.
    /// </summary>
    public static IEnumerable<string> GetBlacklistA(Model model)
    {
        // check for spectrum-ids and resolve corresponding sample-ids
        var id_list         = model.ExcludedCalibrationSpectrumIds.ToList();
        var sample_id_array = id_list.Select(SpectrumId.GetSampleId).Distinct();

        // exclude samples completely if they are not considered for calibration
        var excluded_sample_ids = new HashSet<string>();
        foreach (string s in sample_id_array)
        {
            // Every sample referenced by an excluded calibration spectrum must exist in the model;
            // there is no ContainsSample check here.
            var sample = model.GetSample(s);
            if (!sample.SampleUsage.HasFlag(SampleUsageType.Calibration))
            {
                excluded_sample_ids.Add(s);
            }
        }

        // don't include spectrum ids if corresponding sample is already listed for complete exclusion
        id_list = id_list.
                  Where(id => !excluded_sample_ids.Contains(SpectrumId.GetSampleId(id))).
                  ToList();

        // exclusion must only be listed for samples already added to calibration
        var calibration_sample_ids = model.CalibrationSampleIds;

        var blacklist_ids = excluded_sample_ids.
                            Where(id => calibration_sample_ids.Contains(id)).
                            Concat(id_list).
                            ToList();

        // blacklist identifier constitute the ids of each sample which are to be excluded from training.
        // Since resampling samples constitutes a completely new sample given that not only the spectrum
        // but perhaps also the raw file is different, not necessarily the spectrum id but the sample id
        // is listed in the blacklist for exclusion.

        blacklist_ids.Sort(new SampleIdComparer());

        // remaining spectra where the sample is completely included have to be wiped manually.
        return blacklist_ids;
    }

    public static IEnumerable<string> GetBlacklistB(Model model)
    {
        // check for spectrum-ids and resolve corresponding sample-ids
        var id_list                           = model.ExcludedValidationSpectrumIds.ToList();
        var calibration_sample_ids            = model.CalibrationSampleIds;
        var excluded_calibration_spectrum_ids = model.ExcludedCalibrationSpectrumIds;
        var validation_values = id_list.

                                    // keep ids whose sample is not calibrated or whose spectrum is excluded from calibration
                                    Where(id => !calibration_sample_ids.Contains(SpectrumId.GetSampleId(id)) ||
                                                excluded_calibration_spectrum_ids.Contains(id))
                                    .ToList();

        // exclude ids which can only be calibrated
        var sample_id_array = validation_values.Select(SpectrumId.GetSampleId).Distinct();
        var excluded_sample_ids = new HashSet<string>();
        foreach (string s in sample_id_array)
        {
            if (!model.ContainsSample(s))
            {
                excluded_sample_ids.Add(s);
            }
            else
            {
                var sample = model.GetSample(s);
                // Listed as a whole sample when Validation is missing and Excluded and Deactivated
                // are each either absent or the only flag. For example, Calibration alone or
                // Excluded alone is listed as a sample. Calibration|Excluded is not, so its
                // spectra stay listed one by one.
                if (!sample.SampleUsage.HasFlag(SampleUsageType.Validation) && (!sample.SampleUsage.HasFlag(SampleUsageType.Excluded) || sample.SampleUsage == SampleUsageType.Excluded) && (!sample.SampleUsage.HasFlag(SampleUsageType.Deactivated) || sample.SampleUsage == SampleUsageType.Deactivated))
                {
                    excluded_sample_ids.Add(s);
                }
            }
        }

        // don't include spectrum ids if corresponding sample is already listed for complete exclusion
        validation_values = validation_values.
                            Where(id => !excluded_sample_ids.Contains(SpectrumId.GetSampleId(id))).
                            ToList();

        // Whole-sample ids go first, but the sort below decides the final order.
        var validation_keys = excluded_sample_ids.Concat(validation_values).ToList();
        validation_keys.Sort(new SampleIdComparer());

        // remaining spectra where the sample is completely included have to be wiped manually.
        return validation_keys;
    }

    public static IEnumerable<string> GetBlacklistC(Structure structure)
    {
        var id_list = structure.ExcludedCustomerSpectrumIds.ToList();
        id_list.Sort(new SampleIdComparer());
        return id_list;
    }

    /// <summary>
    /// A sample replaces its spectrum ids only when every known spectrum of it is excluded. For
    /// example, with S1_1 and S1_2 known, excluding S1_1 lists S1_1, and excluding both lists S1. A
    /// sample with no known spectra counts as fully excluded (zero equals zero).
    /// </summary>
    public static IEnumerable<string> GetBlacklistAB(Structure structure)
    {
        var excluded_spectrum_ids = structure.ExcludedSpectrumIds.ToList();
        var sample_id_array       = excluded_spectrum_ids.Select(SpectrumId.GetSampleId).Distinct();
        var known_spectrum_ids    = structure.KnownSpectrumIds.ToList();

        // Used only as a lock object, because HashSet is not safe for concurrent Add from the
        // parallel loop.
        var mutex = new Mutex();

        // only exclude sample completely if all spectra have been excluded. Otherwise, exclude only
        // the spectra.
        var excluded_sample_ids = new HashSet<string>();
        Parallel.ForEach(sample_id_array, sample_id =>
        {
            var ids = excluded_spectrum_ids.Where(id => SpectrumId.GetSampleId(id) == sample_id);
            if (known_spectrum_ids.Intersect(ids).Count() !=
                known_spectrum_ids.Count(id => SpectrumId.GetSampleId(id) == sample_id))
            {
                return;
            }

            lock (mutex)
            {
                excluded_sample_ids.Add(sample_id);
            }
        });

        excluded_spectrum_ids = excluded_spectrum_ids.
                                Where(id => !excluded_sample_ids.Contains(SpectrumId.GetSampleId(id))).
                                ToList();

        // Unlike the other lists this one is not sorted. Sample ids come first, in set order.
        return excluded_sample_ids.Concat(excluded_spectrum_ids).ToList();
    }

    #endregion
    #region validation

    public static ValidationDefinition GetValidationDefinition(ModelClass model_class, CID.SubstanceStructure.Structure substance_structure)
    {
        if (substance_structure == null)
        {
            throw new ArgumentNullException(nameof(substance_structure));
        }

        // Unknown substance ids are logged as warnings and skipped, so the definition may hold
        // fewer substances than the model class lists.
        var validation_def = new ValidationDefinition(model_class.Id, model_class.Name);

        foreach (var substance_id in model_class.ValidationSubstanceIds)
        {
            if (!substance_structure.ContainsSubstance(substance_id))
            {
                var message = string.Format(Catalog.GetString("Found unknown Substance ID in Validation Definition: {0}"), substance_id);
                LogWriter.AddEntry(LogType.Warning, message, true);
                continue;
            }

            var substance            = substance_structure.GetSubstance(substance_id);
            var validation_substance = new ValidationSubstance(substance);
            validation_def.ValidationSubstances.Add(validation_substance);
        }

        return validation_def;
    }
    #endregion
}
