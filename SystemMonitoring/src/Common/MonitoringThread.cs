using System;
using System.Threading;
using VALVINEX.Common.Logging;

namespace SystemMonitoring.Common
{
    /// <summary>
    /// A worker thread running MonitoringProc until a stop is requested. An exception leaving
    /// MonitoringProc goes to MonitoringError on the worker thread.
    /// </summary>
    public abstract class MonitoringThread : IDisposable
    {
        private Thread _thread;
        private readonly ManualResetEvent _stopRequested = new ManualResetEvent(false);

        /// <summary>Signalled once StopThread was called</summary>
        protected WaitHandle StopRequestedWaitHandler
        {
            get { return _stopRequested; }
        }

        protected void StartThread()
        {
            _stopRequested.Reset();
            _thread = new Thread(ThreadProc) { IsBackground = true, Name = GetType().Name };
            _thread.Start();
        }

        protected void StopThread()
        {
            _stopRequested.Set();
        }

        /// <summary>Waits for the thread's end; from the thread itself (an error handler) it returns at once.</summary>
        public void WaitForStop()
        {
            Thread thread = _thread;
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join();
                _thread = null;
            }
        }

        private void ThreadProc()
        {
            try
            {
                MonitoringProc();
            }
            catch (Exception ex)
            {
                MonitoringError(ex);
            }
        }

        protected abstract void MonitoringProc();

        protected virtual void MonitoringError(Exception ex)
        {
            Logger.Log(LogLevel.Error, ex, GetType().Name + ": monitoring failed");
        }

        public virtual void Dispose()
        {
            StopThread();
            WaitForStop();
        }
    }
}
