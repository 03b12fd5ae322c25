/*
 * Turns failed AppX packaging calls into exceptions that carry a readable message. Callers pass an
 * HRESULT-returning action and the build start time. On a nonzero result or an exception, the
 * helpers log the failure and search the AppxPackaging Operational event log for the latest error
 * recorded since that time, then use its text. GetVersionForApi is a separate helper that packs a
 * Version into one 64-bit number.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.Threading;

using VALVINEX.Common.Logging;

namespace AppXBuilder.UwpClient
{
    internal class UwpHelper
    {
        public const int S_OK = 0;

        /// <summary>
        /// A nonzero result throws AppXPackageWriterException from ProcessAppXError, and the first
        /// catch rethrows it as is. Any other exception is logged and replaced by
        /// AppXPackageWriterException only when the event log yields a message. Otherwise the
        /// original exception propagates.
        /// </summary>
        public static void ProcessAppXActionWithErrorHandling(Func<uint> action, string logMessage, DateTime buildStart)
        {
            try
            {
                uint appxResult = action.Invoke();

                if (appxResult != S_OK)
                {
                    ProcessAppXError($"{logMessage} HResult: {appxResult}", buildStart);
                }
            }
            catch (AppXPackageWriterException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, logMessage);
                var appxErrorMessage = ReadLastAppxErrorFromLog(buildStart);
                if (!string.IsNullOrEmpty(appxErrorMessage))
                {
                    throw new AppXPackageWriterException(appxErrorMessage);
                }
                else
                {
                    throw;
                }
            }
        }

        internal static void ProcessAppXError(string logMessage, DateTime buildStart)
        {
            Logger.Log(LogLevel.Error, logMessage);

            // The message is empty when no matching event is found or the log is missing.
            throw new AppXPackageWriterException(ReadLastAppxErrorFromLog(buildStart));
        }

        /// <summary>
        /// Reads every event in the log from the start and keeps the last one that is level 2, has
        /// at least four properties and was created at or after buildStart. Later matches replace
        /// earlier ones.
        /// </summary>
        public static string ReadLastAppxErrorFromLog(DateTime buildStart)
        {
            string logName = "Microsoft-Windows-AppxPackaging/Operational";

            // Get log events
            var eventLogQuery = new EventLogQuery(logName, PathType.LogName, "*");

            EventLogReader reader;
            try
            {
                // Every call waits one second before opening the reader.
                Thread.Sleep(1000);
                reader = new EventLogReader(eventLogQuery);
            }
            catch (EventLogNotFoundException exNotFound)
            {
                Logger.Log(LogLevel.Warning, exNotFound, $"Event log <{logName}> not found");
                // A missing log yields no message, and the caller then falls back to its own
                // error.
                return string.Empty;
            }

            string appxErrorMessage = string.Empty;
            EventRecord eventInstance = reader.ReadEvent();
            while (eventInstance != null)
            {
                if (eventInstance.Level.HasValue)
                {
                    if (eventInstance.Level.Value == 2) /* Error */
                    {
                        // Check number of properites
                        if (eventInstance.Properties.Count >= 4)
                        {
                            if (eventInstance.TimeCreated.HasValue)
                            {
                                if (eventInstance.TimeCreated.Value >= buildStart)
                                {
                                    appxErrorMessage = $"Failed to build package:{Environment.NewLine}{eventInstance.FormatDescription()}{Environment.NewLine}Event timestamp: {eventInstance.TimeCreated}";
                                }
                            }
                        }
                    }
                }

                eventInstance = reader.ReadEvent();
            }

            return appxErrorMessage;
        }

        public static UInt64 GetVersionForApi(Version version)
        {
            return ((UInt64)version.Major << 48) | ((UInt64)version.Minor << 32) | ((UInt64)version.Build << 16) | (UInt64)version.Revision;
        }
    }
}
