/*
 * Immutable record of one calibration: its time, frequency, time interval and frequency deviation,
 * all set once through the public constructor.
 */
using System;

namespace Obrinex.SGS.Common
{
	public class CalibrationInfo
	{
		public CalibrationInfo(DateTime dt, double freq, double interval, double deviation)
		{
			CalibrationTime = dt;
			CalibrationFreq = freq;
			TimeInterval = interval;
			FreqDeviation = deviation;
		}

		public DateTime CalibrationTime { get; }
		public double CalibrationFreq { get; }
		public double TimeInterval { get; }
		public double FreqDeviation { get; }
	}
}
