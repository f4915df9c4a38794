/*
 * Holds the lamp selection to use and its set voltage in millivolts, and formats both as indented
 * text. DefaultSetLampVoltage is a constant for callers, and it is not applied automatically.
 */
using Obrinex.SGS.Common;

namespace Obrinex.SGS.Benchtop.LightSourceControl
{
    public class LightSourceConfig
    {
        public const ushort DefaultSetLampVoltage = 3300;

        public LampSelection LampSelection
        {
            get;
            set;
        }

        /// <summary>
        /// Starts at 0 unless assigned, not at DefaultSetLampVoltage.
        /// </summary>
        public ushort SetLampVoltage_mV
        {
            get;
            set;
        }

        public override string ToString()
        {
            string rep = "Lightsource config;\n"
            + string.Format("\tLamp selection: {0}\n", LampSelection)
            + string.Format("\tSet voltage   : {0}mV\n", SetLampVoltage_mV)
            ;
            return rep;
        }
    }
}
