/*
 * A three-way setting: force bandwidth limiting on, leave it unchanged, or force it off.
 */
namespace Obrinex.Spectroscopy.Processing
{
    public enum LimitBandwidthMode
    {
        ForceSwitchOn,
        Unchangend,
        ForcedSwitchOff
    }
}
