/*
 * Wraps the Windows service control manager API in disposable classes. ServiceManager opens the
 * manager, and Service uses its handle to create, open, start, stop, query and delete a service.
 * Both classes release their handle through CloseServiceHandle on Dispose or finalization. Native
 * failures surface as Win32Exception, which reads the last Win32 error, while a service that does
 * not reach the requested state surfaces as SystemMonitoringException. Start and Stop block by
 * polling the service status, using the checkpoint and wait hint the service reports.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.AccessControl;
using SystemMonitoring.Utils.Native;

namespace SystemMonitoring.Utils
{
    /// <summary>
    /// Основаня структура для всех сервисов
    /// </summary>
    class ServiceHandle : IDisposable
    {
        /// <summary>
        /// Zero means no open handle; Close resets the field to zero, so a repeated Close or the
        /// finalizer does nothing.
        /// </summary>
        protected IntPtr _handle = IntPtr.Zero;
        public IntPtr Hanlde
        {
            get { return this._handle; }
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        protected ServiceHandle(IntPtr handle)
        {
            this._handle = handle;
        }

        /// <summary>
        /// Деструктор
        /// </summary>
        ~ServiceHandle()
        {
            Close();
        }

        /// <summary>
        /// Закрытие дескриптора
        /// </summary>
        void Close()
        {
            if (this._handle != IntPtr.Zero)
            {
                NativeMethods.CloseServiceHandle(this._handle);
                this._handle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Освобождение ресурсов
        /// </summary>
        public void Dispose()
        {
            Close();
            // After an explicit close the finalizer is no longer needed.
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Класс сервиса
    /// </summary>
    class Service : ServiceHandle
    {

        protected Service(IntPtr handle) : base(handle)
        {

        }

        /// <summary>
        /// Создание сервиса с указанием его параметров
        /// </summary>
        /// <returns>Instance of class Service</returns> 
        public static Service CreateService(
            ServiceManager SCManager,
            string ServiceName,
            string DisplayName,
            SERVICE_ACCESS DesiredAccess,
            SERVICE_TYPE ServiceType,
            SERVICE_START StartType,
            SERVICE_ERROR ErrorControl,
            string BinaryPathName,
            string LoadOrderGroup = null,
            uint TagId = 0,
            string Dependencies = null,
            string ServiceStartName = null,
            string Password = null
            )
        {
            IntPtr handle = NativeMethods.CreateService(SCManager.Hanlde, ServiceName, DisplayName, DesiredAccess, ServiceType, StartType, ErrorControl, BinaryPathName, LoadOrderGroup, TagId, Dependencies, ServiceStartName, Password);
            // A zero handle means the call failed; the parameterless Win32Exception carries the
            // last error code.
            if (handle == IntPtr.Zero)
            {
                throw new Win32Exception();
            }
            else
            {
                return new Service(handle);
            }
        }

        /// <summary>
        /// Открытие сервиса по его имени
        /// </summary>
        /// <param name="ServiceName">Имя сервиса</param>
        /// <returns>Instance of class Service</returns> 
        public static Service OpenService(
            ServiceManager SCManager,
            string ServiceName,
            SERVICE_ACCESS DesiredAccess = SERVICE_ACCESS.SERVICE_ALL_ACCESS
            )
        {
            IntPtr handle = NativeMethods.OpenService(SCManager.Hanlde, ServiceName, DesiredAccess);
            if (handle == IntPtr.Zero)
            {
                throw new Win32Exception();
            }
            else
            {
                return new Service(handle);
            }
        }

        /// <summary>
        /// Открытие сервиса по его имени при наличии
        /// </summary>
        /// <param name="ServiceName">Имя сервиса</param>
        /// <returns>Instance of class Service</returns> 
        public static Service OpenServiceIfExist(ServiceManager SCManager, string ServiceName, SERVICE_ACCESS DesiredAccess = SERVICE_ACCESS.SERVICE_ALL_ACCESS)
        {
            IntPtr handle = NativeMethods.OpenService(SCManager.Hanlde, ServiceName, DesiredAccess);
            if (handle == IntPtr.Zero)
            {
                // Only a missing service or an invalid manager handle count as absent and return
                // null; any other error, such as access denied, is thrown.
                Win32Error err = (Win32Error)Marshal.GetLastWin32Error();
                if (err == Win32Error.SERVICE_DOES_NOT_EXIST ||
                    err == Win32Error.INVALID_HANDLE)
                {
                    return null;
                }
                else
                {
                    throw new Win32Exception();
                }
            }
            else
            {
                return new Service(handle);
            }
        }

        /// <summary>
        /// Запуск сервиса
        /// </summary>
        public void Start()
        {
            // A successful start request is followed by polling until the running state is
            // reached; a stall also throws.
            if (NativeMethods.StartService(_handle, 0, null))
            {
                if (!WaitForServiceState(SERVICE_STATE.SERVICE_RUNNING))
                {
                    throw new SystemMonitoringException("Service was not started");
                }
            }
            else
            {
                throw new Win32Exception();
            }
        }

        /// <summary>
        /// Остановка сервиса
        /// </summary>
        public void Stop()
        {
            SERVICE_STATUS status = new SERVICE_STATUS();
            // The stop request is followed by polling until the stopped state is reached or
            // progress stalls.
            if (NativeMethods.ControlService(_handle, SERVICE_CONTROL.STOP, ref status))
            {
                if (!WaitForServiceState(SERVICE_STATE.SERVICE_STOPPED))
                {
                    throw new SystemMonitoringException("Service was not stopped");
                }
            }
            else
            {
                throw new Win32Exception();
            }
        }

        /// <summary>
        /// Проверка запущен ли на данный момент сервис
        /// </summary>
        public bool IsStarted()
        {
            SERVICE_STATUS status = new SERVICE_STATUS();
            if (!NativeMethods.QueryServiceStatus(_handle, ref status))
            {
                throw new Win32Exception();
            }
            else
            {
                // Every state other than stopped counts as started, including start pending, stop
                // pending and paused.
                if (status.dwCurrentState != SERVICE_STATE.SERVICE_STOPPED)
                {
                    return true;
                }    else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Удаление сервиса
        /// </summary>
        public void Delete()
        {
            // DeleteService only marks the service for deletion; the service disappears once every
            // open handle to it is closed, which WaitForDelete polls for.
            if (!NativeMethods.DeleteService(_handle))
            {
                throw new Win32Exception();
            }
        }
        
        public static void WaitForDelete(ServiceManager SCManager, string ServiceName)
        {
            // Up to 300 attempts 100 ms apart, about 30 seconds in all; each handle opened by a
            // probe is closed right away so the probe itself does not keep the service in place.
            int count = 300;
            while (count-- > 0)
            {
                var srv = OpenServiceIfExist(SCManager, ServiceName, SERVICE_ACCESS.SERVICE_ALL_ACCESS);
                if (srv != null)
                {
                    srv.Dispose();
                    System.Threading.Thread.Sleep(100);
                }
                else
                    return;
            }
            throw new SystemMonitoringException("Old service can't be deleted");
        }

        private bool WaitForServiceState(SERVICE_STATE state)
        {
            SERVICE_STATUS status = new SERVICE_STATUS();
            // The poll interval is a tenth of the service's wait hint, clamped to 1000 to 10000
            // ms.
            const int millis = 10000;

            // No query has run yet at this point, so the logged current state is the zero value of
            // a fresh structure.
            VALVINEX.Common.Logging.Logger.Log(VALVINEX.Common.Logging.LogLevel.Info, $"WaitForServiceState started; ServiceHandle: {_handle}; Current state: {status.dwCurrentState}; WaitingFor state: {state}");
            
            NativeMethods.QueryServiceStatus(_handle, ref status);
            // A service already in the requested state returns true without waiting.
            if (status.dwCurrentState == state) return true;
            int dwStartTickCount = Environment.TickCount;
            UInt32 dwOldCheckPoint = status.dwCheckPoint;
            while (true)
            {
                VALVINEX.Common.Logging.Logger.Log(VALVINEX.Common.Logging.LogLevel.Info, $"WaitForServiceState serviceHandle: {_handle}; WaitHint =  {status.dwWaitHint};");
                VALVINEX.Common.Logging.Logger.Log(VALVINEX.Common.Logging.LogLevel.Info, $"WaitForServiceState serviceHandle: {_handle}; CheckPoint =  {status.dwCheckPoint}");
                
                // Examples: a wait hint of 30000 gives 3000 ms; 5000 gives 500, raised to 1000;
                // 200000 gives 20000, capped at 10000.
                int dwWaitTime = (int)status.dwWaitHint / 10;
                if (dwWaitTime < millis / 10)
                    dwWaitTime = millis / 10;
                else if (dwWaitTime > millis)
                    dwWaitTime = millis;
                VALVINEX.Common.Logging.Logger.Log(VALVINEX.Common.Logging.LogLevel.Info, $"WaitForServiceState serviceHandle: {_handle}; Waiting for {dwWaitTime} ...");
                System.Threading.Thread.Sleep(dwWaitTime);
                // A failing status query ends the wait, and the result then reflects the last
                // status that was read.
                if (!NativeMethods.QueryServiceStatus(_handle, ref status))
                    break;

                // A higher checkpoint means the service is progressing, so the no-progress timer
                // restarts from now.
                if (status.dwCheckPoint > dwOldCheckPoint)
                {
                    VALVINEX.Common.Logging.Logger.Log(VALVINEX.Common.Logging.LogLevel.Info, $"WaitForServiceState serviceHandle: {_handle}; The service is making progress; WaitHint =  {status.dwWaitHint};");
                    VALVINEX.Common.Logging.Logger.Log(VALVINEX.Common.Logging.LogLevel.Info, $"WaitForServiceState serviceHandle: {_handle}; The service is making progress; CheckPoint =  {status.dwCheckPoint}");
                    dwStartTickCount = Environment.TickCount;
                    dwOldCheckPoint = status.dwCheckPoint;
                }
                else if ((Environment.TickCount - dwStartTickCount) > status.dwWaitHint)
                {
                    // Reached once more time than the current wait hint has passed since the last
                    // checkpoint change.
                    VALVINEX.Common.Logging.Logger.Log(VALVINEX.Common.Logging.LogLevel.Info, $"WaitForServiceState exiting; serviceHandle: {_handle}; No progress made within the wait hint, exiting;");
                    break;
                }
            }
            VALVINEX.Common.Logging.Logger.Log(VALVINEX.Common.Logging.LogLevel.Info, $"WaitForServiceState exiting; ServiceHandle: {_handle}; Current state: {status.dwCurrentState}; WaitingFor state: {state}");
            // True only if the last queried state matches, so a stall or a failed query returns
            // false and Start or Stop then throws.
            return status.dwCurrentState == state;
        }
    }

    /// <summary>
    /// Класс сервис-менеджера для работы с сервисами
    /// </summary>
    class ServiceManager : ServiceHandle
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        public ServiceManager(
            string MachineName = null,
            string DatabaseName = null,
            SC_MANAGER_ACCESS DesiredAccess = SC_MANAGER_ACCESS.SC_MANAGER_ALL_ACCESS
        ) : base(IntPtr.Zero)
        {
            // Null machine and database names select the local machine and its active services
            // database; the base receives zero and the real handle is assigned here.
            _handle = NativeMethods.OpenSCManager(MachineName, DatabaseName, DesiredAccess);
            if (_handle == IntPtr.Zero)
            {
                throw new Win32Exception();
            }
        }
    }
}
