/*
 * Describes a PLS model: a dimension chosen up to a maximum, its wavelength grid, algorithm and
 * preprocessing settings (polynomial order, window size, derivative order), and prediction for one
 * spectrum.
 */
using System.Collections.Generic;
using Obrinex.Spectroscopy;

namespace Obrinex.PlsnLib
{
    public interface IPlsModel
    {
        int MaxPlsDimension { get; }

        int PlsDimension { get; set; }

        List<double> Wavelengths { get; }

        PlsAlgorithmType Algorithm { get; set; }

        int PolynomialOrder { get; }

        int WindowSize { get; }

        int DerivativeOrder { get; }

        PlsPreprocessingType Preprocessing { get; set; }

        PlsResult GetPlsPredictionResult (Spectrum spectrum);
    }
}
