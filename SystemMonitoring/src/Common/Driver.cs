/*
 * Installs a kernel driver file from the program's folder as a demand-start service, starts it,
 * and runs a worker thread in which subclasses read the driver's events into the shared queue.
 * Callers use the steps in order: InstallAndLoad, Start, Stop, WaitForStop, UnloadAndUninstall.
 * Dispose can stand in for the last three, because it stops monitoring if it was started, joins
 * the thread, and then unloads and uninstalls. Exceptions escaping the worker thread are logged
 * and then passed to ErrorEvent on that thread.
 */
using System;
using System.IO;
using SystemMonitoring.Utils;
using SystemMonitoring.Utils.Native;
using VALVINEX.Common.Logging;

namespace SystemMonitoring.Common
{
    /// <summary>
    /// A kernel driver (the .sys file beside the program) installed as a service while monitoring
    /// runs; subclasses open its device and read its events in MonitoringProc.
    /// </summary>
    abstract class Driver : MonitoringThread, IDriver
    {
        /// <summary>
        /// Shared with the other drivers; subclasses add parsed events to it from their
        /// MonitoringProc.
        /// </summary>
        protected MonitoringEventsQueue _eventQueue;
        /// <summary>
        /// Subclass constructors set this and the next two fields before InstallAndLoad; _sysName
        /// is resolved against the program's base directory.
        /// </summary>
        protected string _serviceName;
        protected string _sysName;
        protected SERVICE_TYPE _serviceType;
        /// <summary>
        /// Lets Dispose tell the driver to stop only if StartMonitoring got as far as setting it.
        /// </summary>
        protected bool _startedMonitoring;
        /// <summary>
        /// Guards UnloadAndUninstall, so a second call, or a call without an install, does nothing.
        /// </summary>
        private bool _loaded;

        public event SystemMonitor.ErrorEventHandler ErrorEvent;

        protected Driver(MonitoringEventsQueue eventQueue)
        {
            _eventQueue = eventQueue;
        }

        /// <summary>Installs the service afresh (one left by an earlier run is deleted first) and loads the driver</summary>
        public void InstallAndLoad()
        {
            using (var scm = new ServiceManager())
            {
                Service old = Service.OpenServiceIfExist(scm, _serviceName);
                if (old != null)
                {
                    using (old)
                    {
                        if (old.IsStarted())
                        {
                            old.Stop();
                        }
                        old.Delete();
                    }
                    // The old service has to be fully gone before one with the same name can be
                    // created again.
                    Service.WaitForDelete(scm, _serviceName);
                }
                Service.CreateService(scm, _serviceName, _serviceName, SERVICE_ACCESS.SERVICE_ALL_ACCESS, _serviceType,
                    SERVICE_START.SERVICE_DEMAND_START, SERVICE_ERROR.SERVICE_ERROR_NORMAL,
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _sysName)).Dispose();
            }
            // Set before Load, so that if Load throws, UnloadAndUninstall still stops and deletes
            // the service.
            _loaded = true;
            Load();
        }

        /// <summary>Starts the driver's service</summary>
        protected virtual void Load()
        {
            using (var scm = new ServiceManager())
            using (var service = Service.OpenService(scm, _serviceName))
            {
                service.Start();
            }
        }

        /// <summary>Stops the driver's service</summary>
        protected virtual void Unload()
        {
            using (var scm = new ServiceManager())
            using (var service = Service.OpenService(scm, _serviceName))
            {
                if (service.IsStarted())
                {
                    service.Stop();
                }
            }
        }

        public void UnloadAndUninstall()
        {
            if (!_loaded)
            {
                return;
            }
            _loaded = false;
            // The service is stopped before it is deleted.
            Unload();
            using (var scm = new ServiceManager())
            {
                Service service = Service.OpenServiceIfExist(scm, _serviceName);
                if (service != null)
                {
                    using (service)
                    {
                        service.Delete();
                    }
                }
            }
        }

        public void Start()
        {
            // If StartMonitoring throws, no thread is started.
            StartMonitoring();
            StartThread();
        }

        /// <summary>The driver stops reporting; the thread reads what is left and ends</summary>
        public void Stop()
        {
            StopMonitoring();
            // This only signals the thread and does not wait; WaitForStop does the joining.
            StopThread();
        }

        protected virtual void StartMonitoring()
        {
            _startedMonitoring = true;
        }

        protected virtual void StopMonitoring()
        {
            _startedMonitoring = false;
        }

        protected override void MonitoringError(Exception ex)
        {
            base.MonitoringError(ex);
            ErrorEvent?.Invoke(this, ex);
        }

        public override void Dispose()
        {
            try
            {
                if (_startedMonitoring)
                {
                    StopMonitoring();
                }
                // Stops and joins the thread first, so the thread no longer reads from the driver
                // when the service is stopped and removed.
                base.Dispose();
                UnloadAndUninstall();
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so the Array.ForEach in
                // DriversArray.Dispose goes on to the remaining drivers.
                Logger.Log(LogLevel.Error, ex, GetType().Name + ": cleanup failed");
            }
        }
    }
}
