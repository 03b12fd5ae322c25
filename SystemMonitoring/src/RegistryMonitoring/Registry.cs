/*
 * Wraps a kernel driver service and its device for registry monitoring. The base Driver handles
 * the service, while this class opens the device after the base load and closes it before the base
 * unload. Start and Stop monitoring send custom control codes to the device. The monitoring thread
 * polls the device with the get-events code, parses each returned record into a RegistryEvent and
 * pushes it into the shared events queue. The poll buffer is unmanaged memory owned by that thread
 * and freed when its loop ends.
 */
using SystemMonitoring.Utils;
using SystemMonitoring.Utils.Native;
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.AccessControl;
using SystemMonitoring.Common;
using VALVINEX.Common.Logging;

namespace SystemMonitoring.RegistryMonitoring
{
    /// <summary>
    /// Registry driver for monitoring registry related events
    /// </summary>
    class Registry : Driver
    {
        /// <summary>
        /// Target length of one polling cycle in milliseconds; the time spent draining the device
        /// is subtracted from it before the next wait.
        /// </summary>
        private const uint _eventThreadTimeout = 200; // ms
        
        // Конфигурация драйвера мониторинга
        private const string _deviceName = "\\\\.\\msigrm";
        /// <summary>
        /// Handle to the opened device: null until Load succeeds and null again after Unload or
        /// Dispose, so every IoControl call needs Load to have run first.
        /// </summary>
        private Device _dev = null;
        
        // IoControl codes
        private uint DeviceIoControl_Start = Device.CtlCode(DEVICE_TYPE.FILE_DEVICE_UNKNOWN, 0x800, DEVICE_METHOD.METHOD_BUFFERED, DEVICE_ACCESS.FILE_ANY_ACCESS);
        private uint DeviceIoControl_Stop = Device.CtlCode(DEVICE_TYPE.FILE_DEVICE_UNKNOWN, 0x801, DEVICE_METHOD.METHOD_BUFFERED, DEVICE_ACCESS.FILE_ANY_ACCESS);
        private uint DeviceIoControl_GetEvents = Device.CtlCode(DEVICE_TYPE.FILE_DEVICE_UNKNOWN, 0x802, DEVICE_METHOD.METHOD_BUFFERED, DEVICE_ACCESS.FILE_ANY_ACCESS);

        /// <summary>
        ///  constructor - Message queue registration
        /// </summary>
        /// <param name="eventQueue">MonitoringEventsQueue</param>
        public Registry(MonitoringEventsQueue eventQueue)
            : base(eventQueue)
        {
            _serviceName = "msigrm";
            // The driver file name is the service name plus .sys, giving msigrm.sys.
            _sysName = _serviceName + ".sys";
            _serviceType = SERVICE_TYPE.SERVICE_KERNEL_DRIVER;
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~Registry()
        {
            Dispose();
        }

        /// <summary>
        /// Очистка ресурсов
        /// </summary>
        public override void Dispose()
        {
            // Base resources are released first, then the device handle; setting the handle to
            // null makes a second Dispose call, such as the one from the finalizer, skip it.
            base.Dispose();
            if (_dev != null)
            {
                _dev.Dispose();
                _dev = null;
            }
        }

        /// <summary>Получение событий от драйвера и передача их в очередь</summary>
        protected override void MonitoringProc()
        {
            // Zero on the first pass, so the first poll happens at once; afterwards it holds
            // whatever remains of the 200 ms cycle.
            int timeout = 0;

            long start;
            long end;
            UInt32 BytesReturned = 0;
            bool stopRequested = false;
            Win32Error err;

            // Код обработки IRP
            // Создаем блок памяти и неупакованных структур для хранения пакета получаемой информации
            int buf_size = 64*1024;
            // Starts at 64 KB and may grow; the pointer is replaced on each growth, so the finally
            // block frees whichever buffer is current.
            IntPtr data = Marshal.AllocHGlobal(buf_size);
            try
            {
                RegistryEvent.PrepareFixKeyName();
                while (!stopRequested)
                {
                    // A stop signal does not exit at once: the body still runs one more drain
                    // pass, so events buffered in the driver before the stop are still queued.
                    if (StopRequestedWaitHandler.WaitOne(timeout))
                    {
                        stopRequested = true;
                    }
                    start = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                    do
                    {
                        // No input buffer is sent; the driver fills data with packed event records
                        // and reports their total length in BytesReturned.
                        err = _dev.IoControl(DeviceIoControl_GetEvents, IntPtr.Zero, 0, data, (uint)buf_size, ref BytesReturned);
                        // MORE_DATA with nothing returned means not even one record fit, so the
                        // buffer is doubled (64 KB to 128 KB, then 256 KB) and the call is
                        // retried; MORE_DATA with some bytes returned is processed and then polled
                        // again.
                        if ((err == Win32Error.MORE_DATA) && (BytesReturned == 0))
                        {
                            buf_size *= 2;
                            Marshal.FreeHGlobal(data);
                            data = Marshal.AllocHGlobal(buf_size);
                        }
                        else
                        {
                            // Цикл по получаемым событиям
                            for (uint processed = 0; processed < BytesReturned; /*шаг обработки зависит от события*/)
                            {
                                RegistryEvent evt = new RegistryEvent();
                                // GetFromData reads one record at offset processed and advances
                                // that offset by the record's length, which differs from event to
                                // event.
                                if (evt.GetFromData(data, ref processed))
                                {
                                    // Without a queue the event is only logged as skipped.
                                    if (_eventQueue != null)
                                    {
                                        _eventQueue.AddEvent(evt);
                                    }
                                    else
                                    {
                                        Logger.Log(VALVINEX.Common.Logging.LogLevel.Warn, "Skip event: " + evt.ToString());
                                    }
                                }
                            }
                        }
                    } while (err == Win32Error.MORE_DATA);
                    end = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                    // Example: if draining took 50 ms the next wait is 150 ms; if it took 250 ms
                    // the result is negative, is clamped to 0, and polling resumes immediately.
                    timeout = Math.Max((int)(_eventThreadTimeout - (end - start)), 0);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(data);
            }
        }

        protected override void Load()
        {
            // The device is opened only after the base load returns, and any open failure is
            // wrapped with the driver's type name.
            base.Load();
            try
            {
                _dev = new Device(_deviceName);
            }
            catch (Exception ex)
            {
                throw new SystemMonitoringException(GetType().Name + ": Opening device failed", ex);
            }
        }

        protected override void Unload()
        {
            try
            {
                // The device is closed before the base unload runs, the reverse of the order in
                // Load.
                if (_dev != null)
                {
                    _dev.Dispose();
                    _dev = null;
                }
            }
            catch (Exception ex)
            {
                throw new SystemMonitoringException(GetType().Name + ": Closing device failed", ex);
            }
            base.Unload();
        }

        /// <summary>Начинает мониторинг</summary>
        protected override void StartMonitoring()
        {
            // Starting twice throws instead of sending a second start code to the driver.
            if (_startedMonitoring)
            {
                throw new SystemMonitoringException("Already started");
            }
            UInt32 BytesReturned = 0;
            // The driver is told to start before the base class runs its own start step.
            _dev.IoControl(DeviceIoControl_Start, IntPtr.Zero, 0, IntPtr.Zero, 0, ref BytesReturned);

            base.StartMonitoring();
        }

        /// <summary>Останавливает мониторинг</summary>
        protected override void StopMonitoring()
        {
            if (!_startedMonitoring)
            {
                throw new SystemMonitoringException("Not started");
            }
            UInt32 BytesReturned = 0;
            // The stop code is sent to the driver before the base stop, mirroring the order in
            // StartMonitoring.
            _dev.IoControl(DeviceIoControl_Stop, IntPtr.Zero, 0, IntPtr.Zero, 0, ref BytesReturned);
            base.StopMonitoring();
        }
    }
}
