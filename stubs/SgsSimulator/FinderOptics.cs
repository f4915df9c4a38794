// Stand-in for the optics of a finder (the hardware can't be had here): what the light source's light meets at each
// position of the reference wheel (or motor) before it reaches the detector, as a reflectance per wavelength.
// Position 2 holds the wavelength reference (oxide), as the tables of 006 Processing/WavelengthReferences give it;
// position 3 the black reference of a Finder X; the sample window (positions 5 and up) shows what a test or program
// places on it (Sample). Other positions reflect fully. A Finder X's motor is moved in steps (as DeviceNt1_6 moves it):
// the steps of its positions are mapped back to the position.
using System;
using System.Collections.Generic;

namespace SgsSimulator
{
    public class FinderOptics
    {
        // absorption bands of the oxide: center [nm], depth, width [nm]
        static readonly double[,] OXIDE_BANDS = {
            { 1000, 0.15, 12 }, { 1130, 0.25, 15 }, { 1260, 0.20, 12 }, { 1370, 0.15, 15 }, { 1450, 0.30, 18 },
            { 1540, 0.20, 14 }, { 1680, 0.30, 16 }, { 1800, 0.20, 15 }, { 1950, 0.25, 18 }, { 2050, 0.20, 15 },
        };

        public const double BLACK = 0.03;

        static readonly Dictionary<int, int> MOTOR_STEPS = new Dictionary<int, int> {
            { -3840, 1 }, { 71168, 2 }, { 93952, 3 }, { 141312, 4 }, { 185600, 5 },
            { 90386, 6 }, { 177920, 7 }, { 17920, 8 }, { 39680, 10 },
        };

        /// <summary>Share of the light source's light that reaches the detector, relative to the scan engine's own lamp.</summary>
        public double Gain { get; set; } = 1.0;

        /// <summary>Reflectance of what lies on the sample window, per wavelength [nm].</summary>
        public Func<double, double> Sample { get; set; } = wavelength => 1.0;

        public static double Oxide(double wavelength)
        {
            double r = 0.85;
            for (int i = 0; i < OXIDE_BANDS.GetLength(0); i++) {
                r -= OXIDE_BANDS[i, 1] * Math.Exp(-0.5 * Math.Pow((wavelength - OXIDE_BANDS[i, 0]) / OXIDE_BANDS[i, 2], 2));
            }
            return r;
        }

        public double Reflectance(int position, double wavelength)
        {
            return Gain * WheelReflectance(position, wavelength);
        }

        double WheelReflectance(int position, double wavelength)
        {
            if (MOTOR_STEPS.TryGetValue(position, out var wheel_position)) {
                position = wheel_position;
            }
            switch (position) {
                case 2:  return Oxide(wavelength);
                case 3:  return BLACK;
                default: return position >= 5 ? Sample(wavelength) : 1.0;
            }
        }
    }
}
