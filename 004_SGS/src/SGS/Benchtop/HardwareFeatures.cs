/*
 * Bit flags naming optional hardware features of a device.
 */
using System;

namespace Obrinex.SGS.Benchtop
{
    /// <summary>
    /// Each feature takes one bit, so features combine: StartButton | FastWarmup is 1 + 64 = 65,
    /// and None is 0.
    /// </summary>
    [Flags]
    public enum HardwareFeatures
    {
        None                     = 0,
        StartButton              = (1 << 0),
        CaseFan                  = (1 << 1),
        TemperatureStabilization = (1 << 2),
        LightSourceMonitor       = (1 << 3),
        LightSourceStabilization = (1 << 4),
        SmartPcb                 = (1 << 5),
        FastWarmup               = (1 << 6),
    }
}
