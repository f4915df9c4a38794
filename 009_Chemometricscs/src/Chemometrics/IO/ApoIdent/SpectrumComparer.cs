/*
 * Treats two spectrum file infos as equal when their SpectrumKey (serial plus timestamp) matches,
 * so hash sets and dictionaries collapse repeated acquisitions.
 */
using System.Collections.Generic;

namespace Obrinex.Chemometrics.IO.ApoIdent
{
    public class SpectrumComparer : IEqualityComparer<ExtendedSpectrumFileInfo>
    {
        public bool Equals(ExtendedSpectrumFileInfo x, ExtendedSpectrumFileInfo y)
        {
            return x.SpectrumKey == y.SpectrumKey;
        }

        public int GetHashCode(ExtendedSpectrumFileInfo obj)
        {
            return obj.SpectrumKey.GetHashCode();
        }
    }
}
