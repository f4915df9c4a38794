/*
 * Holds the detector board's temperature control state: the set temperature, the PID coefficients,
 * histories for the transistor and the amplifier, enable and reset flags, heater state and sensor
 * type. Clone copies both histories and the PID settings into new objects, so the copy and the
 * original do not share a history or PID instance.
 */
namespace Obrinex.SGS.Benchtop.TemperatureControl
{
    //!< Temperature of detector platine
    public class DetectorTemperature
    {
        /// <summary>
        /// NaN until a value has been assigned.
        /// </summary>
        public double SetTemperature { get; set; } = double.NaN;

        /// <summary>
        /// A new PidControl starts with NaN components, which ToString shows as "n/a".
        /// </summary>
        public PidControl PidControl { get; protected set; } = new PidControl();

        /// <summary>
        /// Both histories use the same size and interval.
        /// </summary>
        public DetectorTemperature(int history_count = 10, int interval_sec = 300)
        {
            TransisitorTemperature = new Temperature(history_count, interval_sec);
            AmplifierTemperature = new Temperature(history_count, interval_sec);
        }

        //!< Clone constructor
        public DetectorTemperature Clone()
        {
            // The histories made by the default constructor are replaced right away by copies of
            // this object's histories, which keep their size and interval.
            return new DetectorTemperature()
            {
                AmplifierTemperature = this.AmplifierTemperature.Clone(),
                TransisitorTemperature = this.TransisitorTemperature.Clone(),

                Enable = this.Enable,
                Reset = this.Reset,
                Sensor = this.Sensor,
                State = this.State,

                SetTemperature = this.SetTemperature,
                PidControl = this.PidControl.Clone()
            };
        }

        public override string ToString()
        {
            string rep = "Detector Temperature Data:\n"
                       + string.Format("\tSet temperature       : {0:F2}°C\n", SetTemperature)
                       + string.Format("\tTransistor temperature: {0}\n", TransisitorTemperature)
                       + string.Format("\tAmplifier temperature : {0}\n", AmplifierTemperature)
                       + string.Format("\tHeater state          : {0}\n", State)
                       + string.Format("\tSensor                : {0}\n", Sensor)
                       + string.Format("\tEnable                : {0}\n", Enable)
                       + string.Format("\tReset                 : {0}\n", Reset)
                       + string.Format("\tHeatertPidControl     : {0}\n", PidControl)
                       ;
            return rep;
        }

        public bool Enable { get; set; }
        public bool Reset { get; set; }
        public HeaterState State { get; set; }
        public DetectorSensorType Sensor { get; set; }


        //!< Temperature of the transistor of the Intensity-Voltage transducer (TIA) on the detector platine
        public Temperature TransisitorTemperature { get; protected set; }

        /// <summary>
        /// Second history, kept separately from TransisitorTemperature with its own readings and
        /// gradient.
        /// </summary>
        public Temperature AmplifierTemperature { get; protected set; }
    }
}
