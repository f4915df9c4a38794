/*
 * Tracks the capsule heater: set temperature and hysteresis, a history of actual readings, and the
 * heater mode with its heater and fan flags. ConvertToMode unpacks a status byte into these
 * properties and ModeAsBitMask packs them back the same way. IsStable judges stability from the
 * history's gradient and latest reading, compared against the two limits.
 */
namespace Obrinex.SGS.Benchtop.TemperatureControl
{
    public class CapsuleTemperature
    {
        /// <summary>
        /// Compared with the absolute gradient in degrees per hour.
        /// </summary>
        public int GradientLimit { get; set; } = 20; //!< temperature gradient limit for stability estimation

        public int MinStableTemperature { get; set; } = 30; //!< minimal stable temperature for stability estimation

        public double SetTemperature { get; set; } = double.NaN; //!< set temperature of Peltier element
        public double SetHysteresisTemperature { get; set; } = double.NaN;  //!< hysteresis of the set temperature

        /// <summary>
        /// The history keeps up to history_count readings, and the gradient uses those from the
        /// last interval_sec seconds.
        /// </summary>
        public CapsuleTemperature(int history_count = 10, int interval_sec = 300)
        {
            ActualTemperature = new Temperature(history_count, interval_sec);
        }

        //!< Clone constructor
        public CapsuleTemperature Clone()
        {
            // The new object starts from the default constructor, but its history is then replaced
            // by a copy of this one, which brings along this history's size and interval.
            return new CapsuleTemperature()
            {
                SetTemperature = this.SetTemperature,
                SetHysteresisTemperature = this.SetHysteresisTemperature,
                ActualTemperature = this.ActualTemperature.Clone(),
                Mode = this.Mode,
                FanOn = this.FanOn,
                HeaterOn = this.HeaterOn,
                GradientLimit = this.GradientLimit,
                MinStableTemperature = this.MinStableTemperature
            };
        }

        public CapsuleHeaterMode Mode { get; set; }
        public bool HeaterOn { get; set; }
        public bool FanOn { get; set; }

        //!< Actual temperature of capsule
        public Temperature ActualTemperature { get; protected set; }

        //!< Convert a byte array of the heater mode into separated properties
        public virtual void ConvertToMode(byte data)
        {
            // Bit layout: bit 0 is the fan, bit 1 is the heater, and bits 6 and 7 are the mode.
            // For example, 0x83 gives mode 2 with the heater and the fan on.
            this.HeaterOn = ((data & 0x02) != 0);
            this.FanOn = ((data & 0x01) == 1);
            this.Mode = (CapsuleHeaterMode)((data >> 6) & 0x03);

        }

        public override string ToString()
        {
            string rep = "Capsule Temperature Data:\n"
                       + string.Format("\tSet temperature   : {0:F2}°C\n", SetTemperature)
                       + string.Format("\tSet hysteresis    : {0:F2}°C\n", SetHysteresisTemperature)
                       + string.Format("\tActual temperature: {0}\n", ActualTemperature)
                       + string.Format("\tHeater mode       : {0}\n", Mode)
                       + string.Format("\tHeater on         : {0}\n", HeaterOn)
                       + string.Format("\tFan on            : {0}\n", FanOn);
            return rep;
        }

        public bool IsStable
        {
            get
            {
                // A NaN gradient (fewer than two readings in the interval) or a NaN last reading
                // makes the comparison false, so the result is not stable. With the defaults, a
                // gradient of -5 °C/h and a reading of 35 °C count as stable.
                return Math.Abs(ActualTemperature.GradientDegreePerHour) < this.GradientLimit && ActualTemperature.LastTemperature > this.MinStableTemperature;
            }
        }

        public virtual byte ModeAsBitMask
        {
            get
            {
                // Puts the mode in bits 6 and 7. The byte cast drops any higher bits, so only mode
                // values 0 to 3 come through intact.
                byte ret = (byte)((byte)Mode << 6);
                if (HeaterOn)
                {
                    // Mode 2 with the heater and the fan on gives 128 + 2 + 1 = 131 (0x83), which
                    // ConvertToMode reads back to the same values.
                    ret += 2;
                }
                if (FanOn)
                {
                    ret += 1;
                }

                return ret;
            }
        }
    }
}
