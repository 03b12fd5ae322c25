/*
 * Times an operation for use in a using block. Construction logs '{name} Started' and starts a
 * Stopwatch; Dispose stops it and logs '{name} Completed: {elapsed}' at the same level, which is
 * Perfomance by default.
 */
using System;
using System.Diagnostics;

namespace VALVINEX.Common.Logging
{
    public class PerformanceLogger : IDisposable
    {
        string operationName;
        Stopwatch timer;
        LogLevel logLevel;

        private const string Start = "{0} Started";
        private const string Complete = "{0} Completed: {1}";

        public PerformanceLogger(string operationName, LogLevel logLevel)
            : this(logLevel, operationName)
        {
        }

        public PerformanceLogger(string operationName)
            : this(operationName, LogLevel.Perfomance)
        {
        }

        /// <summary>
        /// The parameter order is swapped so that this signature differs from the public (string,
        /// LogLevel) one.
        /// </summary>
        private PerformanceLogger(LogLevel logLevel, string operationName)
        {
            if (operationName == null)
            {
                throw new ArgumentNullException("operationName");
            }

            this.operationName = operationName;
            this.logLevel = logLevel;
            this.timer = new Stopwatch();

            // Logged before the timer starts, so the time spent writing this entry is not counted.
            Logger.Log(logLevel, Start, operationName);

            this.timer.Start();
        }

        public void Dispose()
        {
            this.timer.Stop();
            // Elapsed is a TimeSpan formatted under invariant culture, e.g. 'Load Completed:
            // 00:00:01.2500000'.
            Logger.Log(logLevel, Complete, this.operationName, this.timer.Elapsed);
        }
    }
}
