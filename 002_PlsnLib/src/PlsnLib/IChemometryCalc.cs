/*
 * Loads model data from a string, then turns a spectrum into named string results.
 */
using System.Collections.Generic;
using Obrinex.Spectroscopy;

namespace Obrinex.PlsnLib
{
    public interface IChemometryCalc
    {
        string Version { get; }

        void SetModelData (string model_data);

        Dictionary<string, string> Calculate (Spectrum spectrum);
    }
}
