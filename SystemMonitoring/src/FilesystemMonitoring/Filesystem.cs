/*
 * Drives the msigfsm file system filter. Load starts its service and opens the device.
 * StartMonitoring recreates an empty originals folder and sends the ini settings to the driver.
 * MonitoringProc then polls the driver for events, growing its buffer when a record does not fit,
 * and queues each event whose path lies outside the originals folder. Unload closes the device
 * before the service is stopped. MaxIniFileSize, IniFilesPath and IniFilesExts must be set before
 * Start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using SystemMonitoring.Common;
using SystemMonitoring.Utils.Native;

namespace SystemMonitoring.FilesystemMonitoring
{
    /// <summary>
    /// File system filter driver (msigfsm) for monitoring file changes. At start it is told where
    /// to keep the originals of ini files (extensions, largest size) before they change.
    /// </summary>
    class Filesystem : Driver
    {
        /// <summary>
        /// The pause between polls; it also bounds how long the final read waits after a stop
        /// request.
        /// </summary>
        private const int _eventThreadTimeout = 200; // ms
        private const string _deviceName = "\\\\.\\msigfsm";
        /// <summary>
        /// Opened in Load and closed in Unload or Dispose; it is null while the service is not
        /// loaded.
        /// </summary>
        private Device _dev = null;

        /// <summary>
        /// Function codes 0x800 to 0x802 lie in the range Windows leaves to vendor-defined control
        /// codes; all three codes use buffered I/O.
        /// </summary>
        private uint DeviceIoControl_Start = Device.CtlCode(DEVICE_TYPE.FILE_DEVICE_UNKNOWN, 0x800, DEVICE_METHOD.METHOD_BUFFERED, DEVICE_ACCESS.FILE_ANY_ACCESS);
        private uint DeviceIoControl_Stop = Device.CtlCode(DEVICE_TYPE.FILE_DEVICE_UNKNOWN, 0x801, DEVICE_METHOD.METHOD_BUFFERED, DEVICE_ACCESS.FILE_ANY_ACCESS);
        private uint DeviceIoControl_GetEvents = Device.CtlCode(DEVICE_TYPE.FILE_DEVICE_UNKNOWN, 0x802, DEVICE_METHOD.METHOD_BUFFERED, DEVICE_ACCESS.FILE_ANY_ACCESS);

        public uint MaxIniFileSize { get; set; }
        public string IniFilesPath { get; set; }
        public List<string> IniFilesExts { get; set; }

        public Filesystem(MonitoringEventsQueue eventQueue)
            : base(eventQueue)
        {
            // The driver file is named after the service: msigfsm.sys.
            _serviceName = "msigfsm";
            _sysName = _serviceName + ".sys";
            _serviceType = SERVICE_TYPE.SERVICE_FILE_SYSTEM_DRIVER;
        }

        public override void Dispose()
        {
            base.Dispose();
            // Driver.Dispose catches its own failures, so if it failed before Unload the device is
            // still open and is closed here.
            if (_dev != null)
            {
                _dev.Dispose();
                _dev = null;
            }
        }

        protected override void Load()
        {
            // The service must be running before the device can be opened.
            base.Load();
            try
            {
                _dev = new Device(_deviceName);
            }
            catch (Exception ex)
            {
                // The service is left started with _loaded set, so UnloadAndUninstall still
                // removes it.
                throw new SystemMonitoringException(GetType().Name + ": Opening device failed", ex);
            }
        }

        protected override void Unload()
        {
            if (_dev != null)
            {
                _dev.Dispose();
                _dev = null;
            }
            base.Unload();
        }

        /// <summary>Empties the originals folder and starts the driver with "size\0folder\0ext;ext"</summary>
        protected override void StartMonitoring()
        {
            if (Directory.Exists(IniFilesPath))
            {
                // Originals kept by an earlier run are removed.
                Directory.Delete(IniFilesPath, true);
            }
            Directory.CreateDirectory(IniFilesPath);
            // For example, with MaxIniFileSize 1000, IniFilesPath "C:\T" and IniFilesExts
            // {".ini"}, the string is "1000\0C:\T\0.ini\0": 15 chars, so 30 bytes are sent. The
            // terminator that StringToHGlobalUni adds is not counted.
            string settings = MaxIniFileSize + "\0" + IniFilesPath + "\0" + string.Join(";", IniFilesExts) + "\0";
            IntPtr input = Marshal.StringToHGlobalUni(settings);
            try
            {
                uint bytesReturned = 0;
                _dev.IoControl(DeviceIoControl_Start, input, (uint)settings.Length * 2, IntPtr.Zero, 0, ref bytesReturned);
            }
            finally
            {
                Marshal.FreeHGlobal(input);
            }
            // The flag is set only after the driver accepted the start.
            base.StartMonitoring();
        }

        protected override void StopMonitoring()
        {
            uint bytesReturned = 0;
            _dev.IoControl(DeviceIoControl_Stop, IntPtr.Zero, 0, IntPtr.Zero, 0, ref bytesReturned);
            base.StopMonitoring();
        }

        /// <summary>Reads the driver's events every 200 ms, and once more after the stop request</summary>
        protected override void MonitoringProc()
        {
            // The buffer starts at 64 KB and is doubled whenever a single record does not fit.
            uint bufSize = 64 * 1024;
            IntPtr data = Marshal.AllocHGlobal((int)bufSize);
            try
            {
                bool stopRequested = false;
                while (!stopRequested)
                {
                    // WaitOne returns true once a stop is requested; the read below still runs one
                    // last time, so events reported before the stop are not lost.
                    stopRequested = StopRequestedWaitHandler.WaitOne(_eventThreadTimeout);
                    Win32Error err;
                    do
                    {
                        uint bytesReturned = 0;
                        err = _dev.IoControl(DeviceIoControl_GetEvents, IntPtr.Zero, 0, data, bufSize, ref bytesReturned);
                        // MORE_DATA with nothing returned means the next record is larger than the
                        // buffer: 64 KB becomes 128 KB, then 256 KB, and so on. The continue jumps
                        // to the while test, which still sees MORE_DATA and retries.
                        if (err == Win32Error.MORE_DATA && bytesReturned == 0)
                        {
                            bufSize *= 2;
                            Marshal.FreeHGlobal(data);
                            data = Marshal.AllocHGlobal((int)bufSize);
                            continue;
                        }
                        // MORE_DATA with bytes returned means the records that fit are parsed here
                        // and the outer do-loop asks for the rest.
                        for (uint processed = 0; processed < bytesReturned;)
                        {
                            // GetFromData moves processed past each record. A record whose size is
                            // smaller than its header and strings throws, which ends the thread
                            // through MonitoringError.
                            var evt = new FilesystemEvent();
                            // The driver's own copies of ini originals are not changes of the installation
                            if (evt.GetFromData(data, ref processed) && !evt.Path.StartsWith(IniFilesPath, StringComparison.OrdinalIgnoreCase))
                            {
                                _eventQueue.AddEvent(evt);
                            }
                        }
                    } while (err == Win32Error.MORE_DATA);
                }
            }
            finally
            {
                // Frees the buffer currently in use, which after growth is the last one allocated.
                Marshal.FreeHGlobal(data);
            }
        }
    }
}
