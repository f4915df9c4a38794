namespace Obrinex.SGS.Common
{
    /// <summary>
    ///   System statistics counters as read from the device.
    /// </summary>
    public class SystemStats
    {
        public SystemStats(uint[] values)
        {
            // Keeps the caller's array itself, so later changes to it show here.
            Values = values;
        }

        public uint[] Values { get; }
    }
}
