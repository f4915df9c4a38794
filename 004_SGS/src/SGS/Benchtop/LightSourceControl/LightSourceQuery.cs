/*
 * Snapshot of the light source status: its state, the selected lamp, the set voltage, and the
 * measured voltage and current. Clone copies all five properties into a new object, so a stored
 * reading does not change when the original is updated later. ToString formats them as indented
 * lines.
 */
using Obrinex.SGS.Common;

namespace Obrinex.SGS.Benchtop.LightSourceControl
{
    public class LightSourceQuery
    {
        /// <summary>
        /// Copies all five properties into a new object, so changing the copy's properties leaves
        /// this instance unchanged.
        /// </summary>
        public LightSourceQuery Clone()
        {

            LightSourceQuery ret = new LightSourceQuery();
            ret.SetLampVoltage_mV = this.SetLampVoltage_mV;
            ret.ActLampCurrent_mA = this.ActLampCurrent_mA;
            ret.ActLampVoltage_mV = this.ActLampVoltage_mV;
            ret.LampSelection = this.LampSelection;
            ret.State = this.State;

            return ret;
        }

        public override string ToString()
        {
            string rep = "Lightsource state;\n"
                    + string.Format("\tState         : {0}\n", State)
                    + string.Format("\tLamp selection: {0}\n", LampSelection)
                    + string.Format("\tSet voltage   : {0}mV\n", SetLampVoltage_mV)
                    + string.Format("\tAct voltage   : {0}mV\n", ActLampVoltage_mV)
                    + string.Format("\t Act current  : {0}mA\n", ActLampCurrent_mA)
                    ;
            return rep;
        }

        public LightSourceState State
        {
            get;
            set;
        }

        public LampSelection LampSelection
        {
            get;
            set;
        }

        public ushort SetLampVoltage_mV
        {
            get;
            set;
        }

        /// <summary>
        /// Measured voltage in millivolts, which can differ from SetLampVoltage_mV.
        /// </summary>
        public ushort ActLampVoltage_mV
        {
            get;
            set;
        }

        /// <summary>
        /// Measured current in milliamperes. It is a float, unlike the whole-millivolt voltages.
        /// </summary>
        public float ActLampCurrent_mA
        {
            get;
            set;
        }
    }
}
