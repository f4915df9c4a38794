/*
 * Gathers the temperature query results for the device's subsystems. Each subsystem has a Supports
 * flag that only code in the same assembly can set, and the flag tells whether its member holds
 * data. Clone and ToString read a member only when its flag is set, so members of unsupported
 * subsystems can stay null without causing errors.
 */
namespace Obrinex.SGS.Benchtop.TemperatureControl
{
    //!< query result for the complete device (all subsystems)
    public class DeviceTemperatures
    {
        public CapsuleTemperature Capsule { get; set; }
        public DetectorTemperature Detector { get; set; }
        public Temperature Finder { get; set; }
        public Temperature ScanEngine { get; set; }
        public EnvironmentQuery Environment { get; set; }

        /// <summary>
        /// Copies each member only when its flag is set, so a set flag requires a non-null member.
        /// Members of unsupported subsystems stay null in the copy.
        /// </summary>
        public DeviceTemperatures Clone()
        {
            var queryResult = new DeviceTemperatures();

            if (this.SupportsCapsule)
            {
                queryResult.Capsule = this.Capsule.Clone();
            }

            if (this.SupportsDetector)
            {
                queryResult.Detector = this.Detector.Clone();
            }

            if (this.SupportsFinder)
            {
                queryResult.Finder = this.Finder.Clone();
            }

            if (this.SupportsScanEngine)
            {
                queryResult.ScanEngine = this.ScanEngine.Clone();
            }

            if (this.SupportsEnvironment)
            {
                queryResult.Environment = this.Environment.Clone();
            }

            // The flags are copied after the members, so the copy reports the same subsystems as
            // this instance.
            queryResult.SupportsCapsule = this.SupportsCapsule;
            queryResult.SupportsDetector = this.SupportsDetector;
            queryResult.SupportsFinder = this.SupportsFinder;
            queryResult.SupportsScanEngine = this.SupportsScanEngine;
            queryResult.SupportsEnvironment = this.SupportsEnvironment;

            return queryResult;
        }

        /// <summary>
        /// Output order is scan engine, finder, capsule, detector, environment. With no flag set
        /// the result is an empty string.
        /// </summary>
        public override string ToString()
        {
            string rep = string.Empty;

            if (this.SupportsScanEngine)
            {
                rep += string.Format("Scan Engine:\n\t{0}\n", ScanEngine);
            }

            if (this.SupportsFinder)
            {
                rep += string.Format("Finder Platine:\n\t{0}\n", Finder);
            }

            if (this.SupportsCapsule)
            {
                rep += this.Capsule.ToString();
            }

            if (this.SupportsDetector)
            {
                rep += this.Detector.ToString();
            }

            if (this.SupportsEnvironment)
            {
                rep += Environment.ToString();
            }

            return rep;

        }


        /// <summary>
        /// The internal setter lets only code in the same assembly decide which subsystems are
        /// supported.
        /// </summary>
        public bool SupportsCapsule
        {
            get;
            internal set;
        }
        public bool SupportsDetector
        {
            get;
            internal set;
        }
        public bool SupportsFinder
        {
            get;
            internal set;
        }
        public bool SupportsScanEngine
        {
            get;
            internal set;
        }
        public bool SupportsEnvironment
        {
            get;
            internal set;
        }
    }
}
