/*
 * Declares the levels that Logger and PerformanceLogger accept, together with alias names for the
 * same levels.
 */
namespace VALVINEX.Common.Logging
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error,
        Fatal,
        /// <summary>
        /// The aliases below reuse these values, so a switch case on Debug also matches Trace, and
        /// turning such a value into text may yield either name.
        /// </summary>
        Perfomance,
        DebugPerfomance,
        Operation,

        // Names the callers of the other parts use for the same levels.
        Trace = Debug,
        TRACE = Debug,
        Verbose = Debug,
        LowVerbose = Debug,
        DEBUG = Debug,
        Diagnostic = Debug,
        INFO = Info,
        Information = Info,
        NOTE = Info,
        WARN = Warn,
        Warning = Warn,
        ERROR = Error,
        Errors = Error,
        Exception = Error,
        EXCEPTION = Error,
        Performance = Perfomance,
        Benchmark = Perfomance,
        Profile = Perfomance,
    }
}
