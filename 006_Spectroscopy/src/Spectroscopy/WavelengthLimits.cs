/*
 * Stores a wavelength range and trims data sets to it. CorrectedSpectrum copies a data set, drops
 * points below Minimum and then above Maximum, and refuses when fewer than two points would remain
 * at or above Minimum. GetWavelengths builds evenly spaced wavelength lists for a range. Only the
 * constructors set the bounds, and both the data contract and SerializationInfo paths write them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Obrinex.Unix;
using System.Globalization;

namespace Obrinex.Spectroscopy
{
    [Serializable]
    [DataContract (Name = "Spectrum",
                   Namespace = "http://www.obrinex.com/spectroscopy")]
    public class WavelengthLimits : IExtensibleDataObject
    {
        [DataMember (Order = 1)]
        public double Minimum { get; private set; }

        [DataMember (Order = 2)]
        public double Maximum { get; private set; }

        [NonSerialized, IgnoreDataMember]
        private ExtensionDataObject extension_data;

        /// <summary>
        /// Private, so outside code must supply bounds; if this constructor runs, both bounds stay
        /// 0.
        /// </summary>
        private WavelengthLimits ()
        {
        }

        public WavelengthLimits (double min, double max)
        {
            this.Minimum = min;
            this.Maximum = max;
        }

        /// <summary>
        /// Takes the bounds from the data set's smallest and largest X.
        /// </summary>
        public WavelengthLimits (DataSet ds)
        {
            this.Minimum = ds.XMin ();
            this.Maximum = ds.XMax ();
        }

        public WavelengthLimits (WavelengthLimits limits)
        {
            this.Minimum = limits.Minimum;
            this.Maximum = limits.Maximum;
        }

        /// <summary>
        /// Reads the same two keys that GetObjectData writes, so Minimum and Maximum round-trip
        /// through SerializationInfo.
        /// </summary>
        public WavelengthLimits (SerializationInfo info, StreamingContext context)
        {
            this.Minimum = (double) info.GetValue ("Minimum", typeof (double));
            this.Maximum = (double) info.GetValue ("Maximum", typeof (double));
        }

        public void GetObjectData (SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue ("Minimum", Minimum);
            info.AddValue ("Maximum", Maximum);
        }

        public DataSet CorrectedSpectrum (DataSet ds)
        {
            DataSet d = new DataSet (ds);
            List<int> ranges = d.Find ('x', '<', Minimum);

            // Throws when fewer than two points lie at or above Minimum. With 10 points, 9 below
            // gives 9 > 8 and throws, while 8 below leaves 2 and passes.
            if (ranges.Count > d.Count - 2) {
                throw new Exception (Catalog.GetString ("Invalid Wavelength Limits or Wavelength Correction."));
            }

            d.RemoveAt (ranges);
            // Searches again after the first removal because the remaining points have new
            // positions.
            ranges = d.Find ('x', '>', Maximum);
            d.RemoveAt (ranges);

            return d;
        }

        public override string ToString ()
        {
            return ToString (CultureInfo.CurrentCulture);
        }

        public string ToString (CultureInfo culture)
        {
            return this.Minimum.ToString (culture) + culture.TextInfo.ListSeparator +
                   this.Maximum.ToString (culture);
        }

        /// <summary>
        /// Each read returns a new instance spanning 1000 to 1900.
        /// </summary>
        public static WavelengthLimits DefaultWavelengthLimits {
            get {
                return new WavelengthLimits (1000, 1900);
            }
        }

        public static System.Collections.Generic.IEnumerable<double> GetWavelengths (WavelengthLimits wavelength_limits)
        {
            return GetWavelengths (wavelength_limits.Minimum, wavelength_limits.Maximum);
        }

        public static System.Collections.Generic.IEnumerable<double> GetWavelengths (WavelengthLimits wavelength_limits, double step)
        {
            return GetWavelengths (wavelength_limits.Minimum, wavelength_limits.Maximum, step);
        }

        /// <summary>
        /// Uses a step of 1.0, so the default limits give 901 wavelengths.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<double> GetWavelengths (double min, double max)
        {
            return GetWavelengths (min, max, 1.0);
        }

        /// <summary>
        /// Builds by repeated addition from min, so later values carry accumulated rounding. The
        /// step must be positive, or the loop never ends; for example, 1000 to 1003 with step 1
        /// gives 1000, 1001, 1002 and 1003.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<double> GetWavelengths (double min, double max, double step)
        {
            var wls = new System.Collections.Generic.List<double> ();

            for (var wl = min; wl <= max + double.Epsilon; wl += step) {
                wls.Add (wl);
            }

            return wls;
        }

        public ExtensionDataObject ExtensionData {
            get {
                return extension_data;
            }

            set {
                extension_data = value;
            }
        }
    }
}
