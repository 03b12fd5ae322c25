using System;

namespace SystemMonitoring.Common
{
    /// <summary>
    /// A monitoring driver: a kernel driver installed as a service, and the thread reading its events.
    /// </summary>
    interface IDriver : IDisposable
    {
        event SystemMonitor.ErrorEventHandler ErrorEvent;
        void InstallAndLoad();
        void Start();
        void Stop();
        void WaitForStop();
        void UnloadAndUninstall();
    }

    /// <summary>
    /// The drivers of the monitor, driven together; their errors come out of ErrorEvent.
    /// </summary>
    class DriversArray : IDisposable
    {
        private readonly IDriver[] _drivers;

        public event SystemMonitor.ErrorEventHandler ErrorEvent;

        public DriversArray(IDriver[] drivers)
        {
            _drivers = drivers;
            foreach (IDriver driver in _drivers)
            {
                driver.ErrorEvent += (sender, ex) => ErrorEvent?.Invoke(sender, ex);
            }
        }

        public void InstallAndLoad()
        {
            Array.ForEach(_drivers, driver => driver.InstallAndLoad());
        }

        public void Start()
        {
            Array.ForEach(_drivers, driver => driver.Start());
        }

        public void Stop()
        {
            Array.ForEach(_drivers, driver => driver.Stop());
        }

        public void WaitForStop()
        {
            Array.ForEach(_drivers, driver => driver.WaitForStop());
        }

        public void UnloadAndUninstall()
        {
            Array.ForEach(_drivers, driver => driver.UnloadAndUninstall());
        }

        public void Dispose()
        {
            Array.ForEach(_drivers, driver => driver.Dispose());
        }
    }
}
