/*
 * Public singleton entry point that builds the monitoring stack once and delegates to
 * SystemMonitorImpl. The constructor creates one diff events queue and two drivers, filesystem and
 * registry, which share that queue, and hands them to the implementation. The same ini directory
 * path and the same extension list object are given to both the queue's DF and the filesystem
 * driver. Start and Stop wrap the implementation calls with logging and a stopwatch.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using VALVINEX.Common.Logging;
using SystemMonitoring.Common;
using SystemMonitoring.FilesystemMonitoring;
using SystemMonitoring.RegistryMonitoring;

namespace SystemMonitoring
{
    public class SystemMonitor : Singleton<SystemMonitor>, IDisposable
    {
        private SystemMonitorImpl _impl;
        private string IniFilesPath;
        private Stopwatch stopwatch;

        /// <summary>
        /// Обработчик события ошибки
        /// </summary>
        public delegate void ErrorEventHandler(object sender, Exception ex);

        /// <summary>
        /// Триггер возникновения ошибки
        /// </summary>
        public event ErrorEventHandler ErrorEvent
        {
            // Subscriptions go straight to the implementation, which posts handlers asynchronously
            // rather than calling them inline.
            add { _impl.ErrorEvent += value; }
            remove { _impl.ErrorEvent -= value; }
        }

        /// <summary>
        /// One list instance shared by reference with the queue's DF and the filesystem driver, so
        /// a change to it reaches both.
        /// </summary>
        private List<string> IniFilesExts = new List<string>();

        /// <summary>
        /// Конструктор
        /// </summary>
        private SystemMonitor()
        {
            // GetTempPath ends with a separator, so this names a msigfsm_ini_files folder directly
            // under the temp directory.
            IniFilesPath = Path.GetTempPath() + "msigfsm_ini_files";
            // Extensions come as one semicolon-separated setting, e.g. "ini;inf" becomes two
            // entries; an empty setting yields a single empty entry.
            IniFilesExts.AddRange(Configuration.IniFilesExts.Split(';'));

            // The queue is built first because both drivers and the implementation must receive
            // this same instance.
            DiffFileEventsQueue queue = new DiffFileEventsQueue();
            queue.DF.IniFilesPath = IniFilesPath;
            queue.DF.IniFilesExts = IniFilesExts;

            DriversArray drivers = new DriversArray(new IDriver[]
            {
                new Filesystem(queue) { MaxIniFileSize = Configuration.MaxIniFileSize, IniFilesPath = IniFilesPath, IniFilesExts = IniFilesExts },
                new Registry(queue)
            });

            this._impl = new SystemMonitorImpl(drivers, queue);
            stopwatch = new Stopwatch();
        }

        /// <summary>
        /// Проверка поддержки системного мониторинга
        /// </summary>
        public static bool IsSupported()
        {
            // Windows (NT) major version 6 or higher means Windows Vista or later.
            return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6;
        }

        /// <summary>
        /// Очистка ресурсов
        /// </summary>
        public void Dispose()
        {
            this._impl.Dispose();
        }

        /// <summary>
        /// Старт системного мониторинга
        /// </summary>
        public void Start()
        {
            Logger.Log(LogLevel.Info, "Starting system monitoring");
            Logger.Log(LogLevel.Debug, BusinessLayer.Common.Constants.PerfomanceTag.GetStartTag("[Monitoring]"));
            // The stopwatch is never reset, so the Elapsed value reported in Stop accumulates
            // across every Start and Stop cycle.
            stopwatch.Start();

            this._impl.Start();
            Logger.Log(LogLevel.Info, "System monitoring started successfully");
        }

        /// <summary>
        /// Стоп системного мониторинга
        /// </summary>
        public void Stop(string fileName = null)
        {
            Logger.Log(LogLevel.Info, "Stopping system monitoring");
            stopwatch.Stop();
            Logger.Log(LogLevel.Debug, BusinessLayer.Common.Constants.PerfomanceTag.GetCompletedTag("[Monitoring]", stopwatch.Elapsed));

            // fileName is passed through to the queue's Save step; it defaults to null.
            this._impl.Stop(fileName);
            Logger.Log(LogLevel.Info, "System monitoring stopped successfully");
        }
    }
}
