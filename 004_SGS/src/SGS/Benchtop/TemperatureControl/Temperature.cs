/*
 * Keeps a bounded history of temperature readings keyed by the local time they were added. Add
 * drops the oldest reading when the history is full. GradientDegreePerHour fits a straight line to
 * the readings from the last TimeIntervallSec seconds before the newest one, and LastTemperature
 * returns the newest reading. Both read the newest entry as the last one in the dictionary, so the
 * entries must stay in the order they were added.
 */
using Obrinex.SGS.Common;
using Obrinex.Spectroscopy;

namespace Obrinex.SGS.Benchtop.TemperatureControl
{
    public class Temperature
    {
        public int TimeIntervallSec { get; protected set; }
        public int MaxHistoryCount { get; protected set; }
        public Dictionary<DateTime, double> Temperatures { get; set; } = new();

        public Temperature(int history_count = 10, int time_interval_sec = 300)
        {
            MaxHistoryCount = history_count;
            TimeIntervallSec = time_interval_sec;
        }

        /// <summary>
        /// Two calls with the same DateTime.Now value make Dictionary.Add throw on the duplicate
        /// key.
        /// </summary>
        public void Add(double temperature)
        {
            var timestamp = DateTime.Now;

            // Eviction happens only when the count equals the limit. With a limit of 0, the first
            // call finds no oldest key, and First throws.
            if (Temperatures.Count == MaxHistoryCount)
            {
                var first = Temperatures.OrderBy(x => x.Key).Select(t => t.Key).First();
                Temperatures.Remove(first);
                // Rebuilding the dictionary keeps the entries in the order they were added, which
                // the Last() calls below rely on to find the newest reading.
                var remaining = Temperatures.ToList();
                Temperatures.Clear();
                foreach (var entry in remaining)
                    Temperatures.Add(entry.Key, entry.Value);
            }

            Temperatures.Add(timestamp, temperature);
        }

        //!< Clone constructor
        public Temperature Clone()
        {
            // The readings are copied into a new dictionary, so adding to the copy leaves this
            // history unchanged.
            return new Temperature()
            {
                MaxHistoryCount = this.MaxHistoryCount,
                TimeIntervallSec = this.TimeIntervallSec,
                Temperatures = new Dictionary<DateTime, double>(this.Temperatures)
            };
        }

        public double GradientDegreePerHour
        {
            get
            {
                if (Temperatures.Count < 2)
                    return double.NaN;

                // Window start: with a 300 s interval and readings at t-360 s, t-240 s and t, only
                // the last two fall inside the window. They get x = 0.01667 h and 0.08333 h,
                // measured from t-300 s.
                DateTime past = Temperatures.Keys.Last().AddSeconds(-TimeIntervallSec);

                var relevant = Temperatures.Where(t => t.Key >= past).Select(t => t.Value).ToArray();
                // Fewer than two readings in the window cannot define a slope, so the result is
                // NaN.
                if (relevant.Count() < 2)
                    return double.NaN;

                // The same filter applied to the same dictionary gives the times in the same order
                // as the values, so each x lines up with its temperature.
                var x = Temperatures.Where(t => t.Key >= past).Select(t => (t.Key - past).TotalHours).ToArray();

                var ds = new DataSet(x, relevant);
                // The slope is in °C per hour. In the example above, 40.0 °C then 40.5 °C gives
                // 0.5 / 0.06667 = 7.5 °C/h.
                var m = ds.LinearRegression().Slope;

                return m;
            }
        }

        /// <summary>
        /// Returns NaN for an empty history. Otherwise it returns the reading added most recently.
        /// </summary>
        public double LastTemperature
        {
            get
            {
                if (Temperatures.Count <= 0)
                    return double.NaN;
                else
                    return Temperatures.Values.Last();
            }
        }

        /// <summary>
        /// The gradient is shown with five decimals, or as "n/a" when it is NaN.
        /// </summary>
        public override string ToString()
        {
            double gradient = GradientDegreePerHour;
            string gradStr = string.Empty;
            if (Double.IsNaN(gradient))
            {
                gradStr = "n/a";
            }
            else
            {
                gradStr = string.Format("{0:F5}°C/h", gradient);
            }

            return string.Format("Temperature = {0}°C; Gradient = {1}", LastTemperature, gradStr);
        }
    }
}
