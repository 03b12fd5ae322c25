namespace BusinessLayer.Common.Events
{
    /// <summary>
    /// A log line sent through the messenger: its level, the step text and a description.
    /// </summary>
    public class BasicLogEvent
    {
        /// <summary>
        /// Levels of a log line. The code names some levels in several ways; those names are
        /// aliases of one value.
        /// </summary>
        public enum LogType
        {
            Info,
            Warning,
            Error,
            Debug,
            Main,
            SubHead,
            Basic,
            Mismatch,
            Notification,
            Trace,
            Verbose,
            INFO = Info,
            Information = Info,
            Normal = Info,
            OutputInformation = Info,
            Process = Info,
            WARNING = Warning,
            Warn = Warning,
            ERROR = Error,
            Exception = Error,
            DEBUG = Debug,
            BASIC = Basic,
            MISMATCH = Mismatch,
            NOTIFICATION = Notification
        }

        public BasicLogEvent(LogType type, string step, string description = "")
        {
            Type = type;
            Step = step;
            Description = description;
        }

        public LogType Type { get; set; }

        public string Step { get; set; }

        public string Description { get; set; }
    }

    /// <summary>
    /// A line of the package build log; Data carries an object that goes with it (an exception).
    /// </summary>
    public class CreateMsiLogEvent : BasicLogEvent
    {
        public CreateMsiLogEvent(LogType type, string step, string description = "", object data = null)
            : base(type, step, description)
        {
            Data = data;
        }

        public object Data { get; set; }
    }

    /// <summary>
    /// A line of the installation monitoring log.
    /// </summary>
    public class InstallationMonitoringLogEvent : BasicLogEvent
    {
        public InstallationMonitoringLogEvent(LogType type, string step, string description = "")
            : base(type, step, description)
        {
        }
    }
}
