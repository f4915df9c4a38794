/*
 * Carries lamp counters as public fields: operating seconds and switch cycles for each of three
 * lamps, the total system operating seconds and a write cycle count. ToString prints one line for
 * each counter, in field order.
 */
namespace Obrinex.SGS.Benchtop.LightSourceControl
{
    public class LightSourceOperatingTimes
    {
        /// <summary>
        /// As a UInt32, a seconds counter covers up to about 136 years of operation.
        /// </summary>
        public UInt32 Lamp1OperatingTimeSeconds;

        public UInt32 Lamp1SwitchedCycles;

        public UInt32 Lamp2OperatingTimeSeconds;

        public UInt32 Lamp2SwitchedCycles;

        public UInt32 Lamp3OperatingTimeSeconds;

        public UInt32 Lamp3SwitchedCycles;

        public UInt32 SystemOperatingTimeSeconds;

        public UInt32 WriteCycleCount;

        public override string ToString()
        {
            string rep = "Lamp 1 seconds    = {0}\n" +
            "Lamp 1 switces    = {1}\n" +
            "Lamp 2 seconds    = {2}\n" +
            "Lamp 2 switces    = {3}\n" +
            "Lamp 3 seconds    = {4}\n" +
            "Lamp 3 switces    = {5}\n" +
            "System seconds    = {6}\n" +
            "Write cycle count = {7}";
            // Placeholders {0} to {7} follow the field order given above, so a new counter must be
            // added to the format string and to the argument list at the same position.
            return string.Format(rep,
            Lamp1OperatingTimeSeconds,
            Lamp1SwitchedCycles,
            Lamp2OperatingTimeSeconds,
            Lamp2SwitchedCycles,
            Lamp3OperatingTimeSeconds,
            Lamp3SwitchedCycles,
            SystemOperatingTimeSeconds,
            WriteCycleCount
            );
        }
    }
}
