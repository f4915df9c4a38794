namespace Obrinex.Common.LogWriter
{
    // The first letter of the name goes into the log line ([I], [S], [W], [E], [C], [A], [D]).
    public enum LogType
    {
        Info,
        Skip,
        Warning,
        Error,
        Critical,
        Abort,
        Debug,

        INFO          = Info,
        WARNING       = Warning,
        ERROR         = Error,
        DEBUG         = Debug,
        CriticalError = Critical,
        Fatal         = Critical,
    }

    public enum LogLevelType
    {
        Debug,
        Info,
        Warning,
        Error,
    }
}
