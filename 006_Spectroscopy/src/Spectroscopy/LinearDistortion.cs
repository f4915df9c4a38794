using System;
using System.Runtime.Serialization;

namespace Obrinex.Spectroscopy
{
    /// <summary>
    /// Linear distortion of an intensity spectrum: corrected = raw * Factor + Offset.
    /// Offset corrects electronic noise, Factor corrects changes in timing.
    /// (0.0, 1.0) is the identity.
    /// </summary>
    [Serializable]
    [DataContract(Name = "LinearDistortion", Namespace = "http://www.obrinex.com/spectroscopy")]
    public class LinearDistortion
    {
        [DataMember(Order = 1)]
        public double Offset { get; private set; }

        [DataMember(Order = 2)]
        public double Factor { get; private set; }

        public LinearDistortion(double offset, double factor)
        {
            Offset = offset;
            Factor = factor;
        }

        public LinearDistortion(LinearDistortion linear_distortion)
          : this(linear_distortion.Offset, linear_distortion.Factor)
        {
        }
    }
}
