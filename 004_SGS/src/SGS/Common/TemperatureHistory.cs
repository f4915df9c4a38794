using System;
using System.Globalization;
using System.Linq;

namespace Obrinex.SGS.Common
{
    /// <summary>
    ///   Spectrometer temperatures recorded by the device, one value per interval (ms), the last one being the newest.
    /// </summary>
    public class TemperatureHistory
    {
        public TemperatureHistory(ushort interval, double[] temperatures)
        {
            Interval = interval;
            Temperatures = temperatures;
            // Taken from the host's local clock when this object is built, not reported by the
            // device.
            Timestamp = DateTime.Now;
        }

        public ushort Interval { get; }

        public double[] Temperatures { get; }

        public DateTime Timestamp { get; }

        public override string ToString()
        {
            // Invariant culture keeps a dot as decimal separator on every host, e.g. 21.5 prints
            // as 21.50.
            return string.Format(CultureInfo.InvariantCulture, "Temperature history ({0} ms): {1}", Interval,
                                 string.Join(" ", Temperatures.Select(t => t.ToString("0.00", CultureInfo.InvariantCulture))));
        }
    }
}
