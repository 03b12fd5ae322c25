namespace VALVINEX.Common.Logging
{
    /// <summary>
    /// Values above Fatal are tags added to the message, not ordered severities.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error,
        Fatal,
        Perfomance,
        DebugPerfomance,
        Operation,
    }
}
