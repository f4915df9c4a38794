namespace Obrinex.Common.LogWriter
{
    // The first letter of the name goes into the log line ([I], [S], [W], [E], [C], [A], [D]).
    public enum LogType
    {
        /// <summary>
        /// Keep first letters distinct, since only the first letter tells entry types apart in the
        /// log.
        /// </summary>
        Info,
        Skip,
        Warning,
        Error,
        Critical,
        Abort,
        Debug,
    }

    /// <summary>
    /// Ordered from most to least detailed. Numeric values follow declaration order, starting with
    /// Debug = 0.
    /// </summary>
    public enum LogLevelType
    {
        Debug,
        Info,
        Warning,
        Error,
    }
}
