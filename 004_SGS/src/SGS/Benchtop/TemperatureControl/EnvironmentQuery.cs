/*
 * Holds environmental readings: histories for two board temperatures, atmospheric pressure in hPa
 * and relative humidity in percent. Pressure and humidity start as NaN until they are set. Clone
 * copies both histories into new objects, so the copy and the original do not share them.
 */
namespace Obrinex.SGS.Benchtop.TemperatureControl
{
    public class EnvironmentQuery
    {
        /// <summary>
        /// Both histories use the same size and interval.
        /// </summary>
        public EnvironmentQuery(int history_count = 10, int interval_sec = 300)
        {
            TouchBoardTemperature = new Temperature(history_count, interval_sec);
            PeripheralBoardTemperature = new Temperature(history_count, interval_sec);

            // NaN marks a value that has not been measured yet, and it is printed as NaN.
            AtmosphericPressure = float.NaN;
            Humidity = float.NaN;
        }

        //!< Query printing
        public override string ToString()
        {
            string rep = "Environment Query;\n"
                       + string.Format("\tTouchBoardTemperature     : {0}°C\n", TouchBoardTemperature)
                       + string.Format("\tPeripheralBoardTemperature: {0}°C\n", PeripheralBoardTemperature)
                       + string.Format("\tAtmosphericPressure       : {0}hPa\n", AtmosphericPressure)
                       + string.Format("\tHumidity                  : {0}%\n", Humidity)
                       ;
            return rep;

        }

        //!< Clone constructor
        public EnvironmentQuery Clone()
        {
            // The histories made by the default constructor are replaced by copies, while pressure
            // and humidity are copied as plain values.
            return new EnvironmentQuery()
            {
                Humidity = this.Humidity,
                AtmosphericPressure = this.AtmosphericPressure,
                TouchBoardTemperature = this.TouchBoardTemperature.Clone(),
                PeripheralBoardTemperature = this.PeripheralBoardTemperature.Clone(),
            };
        }

        public Temperature TouchBoardTemperature { get; set; }
        public Temperature PeripheralBoardTemperature { get; set; }
        public float AtmosphericPressure { get; set; }
        public float Humidity { get; set; }
    }
}
