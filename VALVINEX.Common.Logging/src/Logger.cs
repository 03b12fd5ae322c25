/*
 * Wraps a single log4net logger behind static methods and configures it lazily on first use.
 * LoggerInstance calls Initialize while the initialized flag is false; under lockObject,
 * Initialize sets the PathToLog global property, loads the XML configuration, names the logger
 * after the application and writes an environment summary. Every Log overload reads the logger
 * through LoggerInstance, so any of them can trigger configuration, and each maps a LogLevel onto
 * the matching log4net call. GetLogFileName and PathToLog read the first file appender of the root
 * logger, and Shutdown closes the appenders.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Repository.Hierarchy;

namespace VALVINEX.Common.Logging
{
    public static class Logger
    {
        #region Private fields

        private const string EventLogSourceName = "VALVINEX.Common";

        /// <summary>
        /// Guards the configuration block in Initialize. It is still held while WriteInitialInfo
        /// runs, and because lock is reentrant the nested Log calls on the same thread do not
        /// block.
        /// </summary>
        private static readonly object lockObject = new object();

        /// <summary>
        /// Set to true only inside Initialize, after loggerInstance is assigned; both
        /// LoggerInstance and Initialize test it before configuring.
        /// </summary>
        private static bool initialized = false;

        /**
         * The instance
         * */

        private static ILog loggerInstance;

        #endregion Private fields

        #region Public properties

        /**
         * Instance for the logger
         * */

        public static ILog LoggerInstance
        {
            get
            {
                // Any read before configuration runs Initialize with the application's default
                // configuration, so a custom config file must be passed to Initialize before the
                // first log call.
                if (!initialized)
                {
                    Initialize();
                }

                return loggerInstance;
            }
        }

        public static string PathToLog
        {
            get
            {
                // Gives the directory of the first root file appender, e.g. a file of
                // C:\Logs\app.log yields C:\Logs; with no file appender the result is an empty
                // string, not null.
                string fileName = GetLogFileName();

                if (String.IsNullOrEmpty(fileName))
                {
                    return String.Empty;
                }

                return Path.GetDirectoryName(fileName);
            }
        }

        #endregion Public properties

        #region Public methods

        public static void Initialize()
        {
            Initialize(null);
        }

        public static void Initialize(FileInfo log4NetConfig)
        {
            // Once a call has succeeded, later calls do nothing, so a config file passed in a
            // later call is ignored.
            if ((!initialized))
            {
                lock (lockObject)
                {
                    // Set before Configure so that references to this property in the XML
                    // configuration resolve when the appenders are created.
                    GlobalContext.Properties["PathToLog"] = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);    // default value if no such propery in config file

                    if (log4NetConfig != null)
                    {
                        XmlConfigurator.Configure(log4NetConfig);
                    }
                    else
                    {
                        // Without a file, log4net reads its section from the application's
                        // configuration file.
                        XmlConfigurator.Configure();
                    }
                    var appName = AppDomain.CurrentDomain.FriendlyName;

                    // The logger name is the friendly name cut at the first dot, e.g. 'MyApp.exe'
                    // becomes 'MyApp' and 'My.App.exe' becomes 'My'; a name with no dot is used
                    // whole.
                    loggerInstance = LogManager.GetLogger(appName.IndexOf(".") != -1 ? appName.Substring(0, appName.IndexOf('.')) : appName);
                    // Must be set before WriteInitialInfo: its Log calls read LoggerInstance,
                    // which would otherwise call Initialize again, re-enter the lock on the same
                    // thread and recurse without end.
                    initialized = true;
                    WriteInitialInfo();
                }
            }
        }

        /// <summary>
        /// Closes every appender of the default repository but leaves initialized true, so later
        /// Log calls do not reconfigure log4net.
        /// </summary>
        public static void Shutdown()
        {
            // close the log file
            foreach (var appender in LogManager.GetRepository().GetAppenders())
            {
                appender.Close();
            }
        }

        /**
         * Get filename of the first file appender.
         * */
        public static string GetLogFileName()
        {
            // Only appenders attached directly to the root logger are searched; the cast throws
            // InvalidCastException if the repository is not a Hierarchy.
            var fileAppender = ((Hierarchy)LogManager.GetRepository()).Root.Appenders.OfType<FileAppender>().FirstOrDefault();
            if (fileAppender == null)
            {
                return String.Empty;
            }

            return fileAppender.File;
        }

        #endregion Public methods

        #region Private methods

        /// <summary>
        /// Writes one Info entry per environment fact, giving each log a header that describes the
        /// machine and the process.
        /// </summary>
        private static void WriteInitialInfo()
        {
            Log(LogLevel.Info, "CommandLine: '{0}'", Environment.CommandLine);
            Log(LogLevel.Info, "CurrentDirectory: '{0}'", Environment.CurrentDirectory);
            Log(LogLevel.Info, "MachineName: '{0}'", Environment.MachineName);
            Log(LogLevel.Info, "OSVersion: '{0}'", Environment.OSVersion);
            // GetEntryAssembly returns null when the process was started from unmanaged code, so
            // the logging assembly's own name is written instead.
            if (Assembly.GetEntryAssembly() != null)
            {
                Log(LogLevel.Info, "EntryAssembly FullName: '{0}'", Assembly.GetEntryAssembly().GetName().FullName);
            }
            else
            {
                Log(LogLevel.Info, "Assembly FullName: '{0}'", typeof(Logger).Assembly.FullName);
            }
            Log(LogLevel.Info, "ProcessorCount: '{0}'", Environment.ProcessorCount);
            Log(LogLevel.Info, "SystemDirectory: '{0}'", Environment.SystemDirectory);
            Log(LogLevel.Info, "UserDomainName: '{0}'", Environment.UserDomainName);
            Log(LogLevel.Info, "UserName: '{0}'", Environment.UserName);
            Log(LogLevel.Info, "CLR Version: '{0}'", Environment.Version);
            // Integer division truncates to whole kilobytes before N1 formatting, e.g. 52,428,800
            // bytes gives 51200, written as '51,200.0'.
            Log(LogLevel.Info, "WorkingSet size: '{0} Kb'", Convert.ToInt64(Environment.WorkingSet / 1024).ToString("N1", CultureInfo.InvariantCulture));
            Log(LogLevel.Info, "PROCESSOR_IDENTIFIER: '{0}'", Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER"));
            Log(LogLevel.Info, "OS Language: '{0}'", CultureInfo.InstalledUICulture.DisplayName);
            Log(LogLevel.Info, "NumberDecimalSeparator: '{0}'", CultureInfo.InstalledUICulture.NumberFormat.NumberDecimalSeparator);
            Log(LogLevel.Info, "NumberGroupSeparator: '{0}'", CultureInfo.InstalledUICulture.NumberFormat.NumberGroupSeparator);
            Log(LogLevel.Info, "Execution context: '{0}'", IntPtr.Size == 8 ? "x64" : "x86");
            Log(LogLevel.Info, "Screen width: '{0}'", SystemInformation.VirtualScreen.Width);
            Log(LogLevel.Info, "Screen height: '{0}'", SystemInformation.VirtualScreen.Height);
            string PathToTemp = Path.GetTempPath();
            Log(LogLevel.Info, "Path to temp: '{0}'.", PathToTemp);
            // Drive queries can fail on permissions or I/O; every exception from this block is
            // caught and logged at Info, so a failure here does not abort Initialize.
            try
            {
                string tempPathRoot = Path.GetPathRoot(PathToTemp);
                // The drive is found by an exact match of its name against the temp path root,
                // such as 'C:\'; if none matches, no free-space line is written.
                var tempDriveInfo = DriveInfo.GetDrives().FirstOrDefault(x => x.Name == tempPathRoot);
                if (tempDriveInfo != null)
                {
                    // The format item {0, 15} right-aligns the formatted number in a field 15
                    // characters wide.
                    Log(LogLevel.Info, "Free space on temp drive: '{0, 15}' Kb.\r\n", Convert.ToInt64(tempDriveInfo.TotalFreeSpace / 1024).ToString("N1", CultureInfo.InvariantCulture));
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                Log(LogLevel.Info, "No access to system drives: '{0}'.\r\n", ex.Message);
            }
            catch (IOException ex)
            {
                Log(LogLevel.Info, "Unknown I/O error while getting system drives info '{0}'.\r\n", ex.Message);
            }
            catch (Exception ex)
            {
                //Unknown error
                Log(LogLevel.Info, "Unknown error while getting system info '{0}'.\r\n", ex.Message);
            }
        }

        #endregion Private methods

        #region Public methods

        /// <summary>
        /// General logging method, which is used by most of the other logging methods.
        /// Performs specified level checking before generating a debug/infor mation for performance.
        /// </summary>
        /// <param name="level"></param>
        /// <param name="provider">FormatProvider used to format the log message.</param>
        /// <param name="format">Log string format.</param>
        /// <param name="args">Args to be inserted into log message using the <paramref name="format"/> string.</param>
        public static void Log(LogLevel level, IFormatProvider provider, string format, params object[] args)
        {
            // Each standard level checks its enabled flag first, so formatting is skipped when
            // that level is off; aliases such as Trace or Warning share these values and land in
            // the same cases.
            switch (level)
            {
                // Logging for debug purposes
                case LogLevel.Debug:
                    if (LoggerInstance.IsDebugEnabled)
                    {
                        LoggerInstance.DebugFormat(provider, format, args);
                    }
                    break;

                case LogLevel.Info:
                    if (LoggerInstance.IsInfoEnabled)
                    {
                        LoggerInstance.InfoFormat(provider, format, args);
                    }
                    break;

                case LogLevel.Warn:
                    if (LoggerInstance.IsWarnEnabled)
                    {
                        LoggerInstance.WarnFormat(provider, format, args);
                    }
                    break;

                case LogLevel.Error:
                    if (LoggerInstance.IsErrorEnabled)
                    {
                        LoggerInstance.ErrorFormat(provider, format, args);
                    }
                    break;

                case LogLevel.Fatal:
                    if (LoggerInstance.IsFatalEnabled)
                    {
                        LoggerInstance.FatalFormat(provider, format, args);
                    }
                    break;

                case LogLevel.Perfomance:
                    // Most often used for performance callbacks with the 'using' operator keyword
                    LoggerInstance.InfoFormat(provider, string.Format("[Performance] {0}", format), args);
                    break;

                case LogLevel.DebugPerfomance:
                    // Most often used for performance callbacks with the 'using' operator keyword
                    if (LoggerInstance.IsDebugEnabled)
                    {
                        LoggerInstance.DebugFormat(provider, string.Format("[Performance] {0}", format), args);
                    }
                    break;

                case LogLevel.Operation:
                    // Most often used for callbacks with the 'using' operator keyword to show that something was accomplished
                    LoggerInstance.InfoFormat(provider, string.Format("[Operation] {0}", format), args);
                    break;

                // Values outside the eight named members produce no output.
                default:
                    break;
            }
        }

        public static void Log(LogLevel level, string format, params object[] args)
        {
            // Invariant culture keeps the numbers and dates in messages the same whatever the
            // machine's locale.
            Log(level, CultureInfo.InvariantCulture, format, args);
        }

        /// <summary>
        /// The message is written as is rather than treated as a format string, and the exception
        /// is handed to log4net to be rendered with the entry.
        /// </summary>
        public static void Log(LogLevel level, Exception exception, string message)
        {
            switch (level)
            {
                case LogLevel.Debug:
                    if (LoggerInstance.IsDebugEnabled)
                    {
                        LoggerInstance.Debug(message, exception);
                    }
                    break;

                case LogLevel.Info:
                    if (LoggerInstance.IsInfoEnabled)
                    {
                        LoggerInstance.Info(message, exception);
                    }
                    break;

                case LogLevel.Warn:
                    if (LoggerInstance.IsWarnEnabled)
                    {
                        LoggerInstance.Warn(message, exception);
                    }
                    break;

                case LogLevel.Error:
                    if (LoggerInstance.IsErrorEnabled)
                    {
                        LoggerInstance.Error(message, exception);
                    }
                    break;

                case LogLevel.Fatal:
                    if (LoggerInstance.IsFatalEnabled)
                    {
                        LoggerInstance.Fatal(message, exception);
                    }
                    break;

                // Unlike in the format overload, the three tagged levels here are written at Fatal
                // with no enabled check, and both performance levels use the same '[Perfomance] '
                // tag.
                case LogLevel.Perfomance:
                    LoggerInstance.Fatal("[Perfomance] " + message, exception);
                    break;

                case LogLevel.DebugPerfomance:
                    LoggerInstance.Fatal("[Perfomance] " + message, exception);
                    break;

                case LogLevel.Operation:
                    LoggerInstance.Fatal("[Operation]  " + message, exception);
                    break;

                default:
                    break;
            }
        }

        #endregion Public methods
    }
}
