/*
 * Runs the monitoring lifecycle plus a worker thread that drains the shared events queue. Start
 * resets the queue, installs, loads and starts the drivers, then starts the worker; Stop waits for
 * queued events to drain, stops and uninstalls the drivers, stops the worker and saves the queue.
 * Two named system-wide events coordinate this: _locker serializes Start and Stop, and _started
 * records whether monitoring is running. Errors from drivers or the worker are either handled at
 * once by disposing and raising ErrorEvent, or stored for the running Start or Stop to rethrow.
 */
using System;
using System.Threading;
using System.Windows.Threading;
using VALVINEX.Common.Logging;
using SystemMonitoring.Common;

namespace SystemMonitoring
{
    internal class SystemMonitorImpl : MonitoringThread
    {
        private DriversArray _drivers;
        private MonitoringEventsQueue _eventsQueue;
        /// <summary>
        /// Named events are visible to every process that uses the same name, so the started flag
        /// and the gate are shared beyond this instance; _started begins unset, and _locker begins
        /// signalled, meaning open.
        /// </summary>
        private EventWaitHandle _started = new EventWaitHandle(false, EventResetMode.ManualReset, "Tordadex.MSIGenerator.SystemMonitor.Started");
        private EventWaitHandle _locker = new EventWaitHandle(true, EventResetMode.ManualReset, "Tordadex.MSIGenerator.SystemMonitor.Locker");
        /// <summary>
        /// Captured from the constructing thread, so error handlers are posted to that thread's
        /// dispatcher.
        /// </summary>
        private Dispatcher _uiDispatcher;
        private Exception _lastError;
        private object _lastErrorLocker = new object();
        
        /// <summary>
        /// Trigger события ошибка
        /// </summary>
        public event SystemMonitor.ErrorEventHandler ErrorEvent = null;
        
        /// <summary>
        /// Конструктор
        /// </summary>
        public SystemMonitorImpl(DriversArray drivers, MonitoringEventsQueue eventsQueue)
        {
            _eventsQueue = eventsQueue;
            _drivers = drivers;
            _drivers.ErrorEvent += DriversError;
            // CurrentDispatcher returns the calling thread's dispatcher, creating one if that
            // thread has none.
            _uiDispatcher = Dispatcher.CurrentDispatcher;

            // Process exit disposes the whole stack even if Stop was never called.
            AppDomain.CurrentDomain.ProcessExit += AppClosing;
        }
        ~SystemMonitorImpl()
        {
            Dispose();
        }

        /// <summary>
        /// Очистка ресурсов
        /// </summary>
        public override void Dispose()
        {
            try
            {
                Logger.Log(LogLevel.Info, $"SystemMonitorImpl dispose 3; Proccessed events: {_eventsQueue.GetProcessedEventsAmount()}, Events in the que :{_eventsQueue.GetEventsInQueAmount()}");

                // Order is drivers, then the queue, then the worker thread base; an exception from
                // any step is logged and swallowed, so Dispose never throws, but the steps after
                // the failing one are skipped.
                _drivers.Dispose();
                _eventsQueue.Dispose();
                base.Dispose();
                // Clearing the named started flag lets a later Start run without the
                // already-started warning.
                _started.Reset();
            }
            catch(Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, ex.Message);
            }
        }

        /// <summary>
        /// Старт мониторинга
        /// </summary>
        public void Start()
        {
            try
            {
                // Waits until no other Start or Stop holds the gate, then closes it; the finally
                // block reopens it on every exit path.
                _locker.WaitOne();
                _locker.Reset();
                // A zero timeout only tests the flag; an already running monitor gets a warning
                // and is started again.
                if (_started.WaitOne(0))
                {
                    Logger.Log(LogLevel.Warn, "Monitoring already started. Continuing");
                }
                // Called before the drivers load: drops any stored error, empties the queue and
                // re-enables adding, which Stop disabled.
                Reset();
                _drivers.InstallAndLoad();
                _drivers.Start();
                StartThread();
                lock(_lastErrorLocker)
                {
                    // Any error stored by OnErrorEvent is rethrown here, so Start fails and its
                    // catch block disposes everything.
                    if (_lastError != null)
                        throw _lastError;
                }
                _started.Set();
            }
            catch (Exception ex)
            {
                // Any failure disposes the whole stack before the cause is wrapped and rethrown.
                Dispose();
                throw new SystemMonitoringException("Start failed", ex);
            }
            finally
            {
                _locker.Set();
            }
        }
        
        /// <summary>
        /// Стоп мониторинга
        /// </summary>
        public void Stop(string fileName = null)
        {
            try
            {
                
                Logger.Log(LogLevel.Info, $"SystemMonitorImpl stop 1; Proccessed events: {_eventsQueue.GetProcessedEventsAmount()}, Events in the que :{_eventsQueue.GetEventsInQueAmount()}");
                // Предоставляем утилите библиотеки время на обработку кита событий полученных до остановки сбора событий
                _eventsQueue.StopAddingEventsToQueue();
                // Adding has already stopped while the worker keeps processing; this polls every
                // 500 ms until the queue is empty, with no upper time limit.
                while (_eventsQueue.GetEventsInQueAmount() > 0)
                {
                    Thread.Sleep(500);
                    Logger.Log(LogLevel.Info, $"SystemMonitorImpl waiting... Proccessed events: {_eventsQueue.GetProcessedEventsAmount()}, Events in the que :{_eventsQueue.GetEventsInQueAmount()}");
                }
                
                _locker.WaitOne();
                _locker.Reset();
                // If monitoring is not marked as started the method returns early; the finally
                // block still reopens the gate.
                if (!_started.WaitOne(0))
                {
                    Logger.Log(LogLevel.Warn, "Monitoring not started or it was already stopped. Exiting");
                    return;
                }
                Logger.Log(LogLevel.Info, $"SystemMonitorImpl stop 2; Proccessed events: {_eventsQueue.GetProcessedEventsAmount()}, Events in the que :{_eventsQueue.GetEventsInQueAmount()}");
                // The drivers are stopped and waited for before unloading, and the worker stops
                // after them; its loop runs ProcessEvents once more after the stop signal, which
                // picks up events the drivers queued in their final passes.
                _drivers.Stop();
                _drivers.WaitForStop();

                _drivers.UnloadAndUninstall();
                StopThread();
                WaitForStop();
                Logger.Log(LogLevel.Info, $"SystemMonitorImpl stop 3; Proccessed events: {_eventsQueue.GetProcessedEventsAmount()}, Events in the que :{_eventsQueue.GetEventsInQueAmount()}");
                // The queue is saved only after every producer and the worker have stopped.
                _eventsQueue.Save(fileName);
                lock(_lastErrorLocker)
                {
                    if (_lastError != null)
                        throw _lastError;
                }
                _started.Reset();
            }
            catch (Exception ex)
            {
                Dispose();
                throw new SystemMonitoringException("Stop failed", ex);
            }
            finally
            {
                _locker.Set();
            }
        }

        /// <summary>Тригернуть событие</summary>
        private void TriggerErrorEvent(Exception ex)
        {
            SystemMonitor.ErrorEventHandler ev = ErrorEvent;
            if (ev != null)
            {
                // BeginInvoke posts the handler asynchronously to the captured dispatcher; without
                // one, a thread-pool work item runs it.
                if (_uiDispatcher != null)
                    _uiDispatcher.BeginInvoke(ev, this, ex);
                else
                    ThreadPool.QueueUserWorkItem((stateInfo) => ev(this, ex));
            }
        }

        /// <summary>Triggers an ErrorEvent event</summary>
        /// <param name="ex">Exception</param>
        private void OnErrorEvent(Exception ex)
        {
            // Tries to take the monitor lock on the _locker object without waiting. If it
            // succeeds, the stack is disposed and ErrorEvent is raised; if another error handler
            // holds the lock, the exception is only stored for Start or Stop to rethrow.
            if (Monitor.TryEnter(_locker, 0))
            {
                try
                {
                    Dispose();
                    TriggerErrorEvent(ex);
                }
                finally
                {
                    Monitor.Exit(_locker);
                }
            }
            else
            {
                lock(_lastErrorLocker)
                {
                    _lastError = ex;
                }
            }
        }
        private void Reset()
        {
            _lastError = null;
            _eventsQueue.Clear();
            _eventsQueue.StartAddingEventsToQueue();
        }
        protected override void MonitoringProc()
        {
            bool stopRequested = false;
            WaitHandle[] handles = new WaitHandle[] { _eventsQueue.EventAddedWaitHandler, StopRequestedWaitHandler };

            while (!stopRequested)
            {
                // WaitAny returns the index of the signalled handle: 0 for a newly queued event, 1
                // for stop; ProcessEvents still runs after a stop, which gives one final drain.
                if (WaitHandle.WaitAny(handles) == 1)
                    stopRequested = true;
                _eventsQueue.ProcessEvents();
            }
        }
        protected override void MonitoringError(Exception ex)
        {
            OnErrorEvent(ex);
        }
        private void DriversError(object sender, Exception ex)
        {
            OnErrorEvent(ex);
        }
        private void AppClosing(object sender, EventArgs args)
        {
            // Runs on process exit and disposes the drivers, the queue and the worker.
            Dispose();
        }
    }
}
