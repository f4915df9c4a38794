/*
 * Stores one set voltage in millivolts for each of three lamps, plus a reserved value.
 * GetVoltageByLamp picks the voltage that applies to a lamp selection, and ToString lists all four
 * values.
 */
using Obrinex.SGS.Common;

namespace Obrinex.SGS.Benchtop.LightSourceControl
{
    public class LightSourceSettings
    {
        public ushort Lamp1Voltage_mV
        {
            get;
            set;
        }

        public ushort Lamp2Voltage_mV
        {
            get;
            set;
        }

        public ushort Lamp3Voltage_mV
        {
            get;
            set;
        }

        public ushort Reserved
        {
            get;
            set;
        }

        public override string ToString()
        {
            string rep = "Lightsource voltages;\n"
                       + string.Format("\tSet voltage lamp 1  : {0}mV\n", Lamp1Voltage_mV)
                       + string.Format("\tSet voltage lamp 2  : {0}mV\n", Lamp2Voltage_mV)
                       + string.Format("\tSet voltage lamp 3  : {0}mV\n", Lamp3Voltage_mV)
                       + string.Format("\tSet reserved        : {0}mV\n", Reserved)
                       ;
            return rep;
        }

        /// <summary>
        /// Maps a selection to its voltage: Lamp1 gives Lamp1Voltage_mV, Lamp2 gives
        /// Lamp2Voltage_mV, Lamp1AndLamp2 and All give Lamp3Voltage_mV, and None gives 0. Any other
        /// value throws NotSupportedException.
        /// </summary>
        public ushort GetVoltageByLamp(LampSelection lamp)
        {
            switch (lamp)
            {
                case LampSelection.Lamp1:
                    return Lamp1Voltage_mV;

                case LampSelection.Lamp2:
                    return Lamp2Voltage_mV;

                // Both combined selections share the third stored voltage and do not use their own
                // slot.
                case LampSelection.Lamp1AndLamp2:
                case LampSelection.All:
                    return Lamp3Voltage_mV;

                case LampSelection.None: return 0;

                default: throw new NotSupportedException();
            }
        }
    }
}
