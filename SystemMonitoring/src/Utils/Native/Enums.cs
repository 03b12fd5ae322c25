using System;
using System.Runtime.InteropServices;

namespace SystemMonitoring.Utils.Native
{
    [Flags]
    enum SC_MANAGER_ACCESS : uint
    {
        SC_MANAGER_ALL_ACCESS = 0xF003F
    }

    [Flags]
    enum SERVICE_ACCESS : uint
    {
        SERVICE_ALL_ACCESS = 0xF01FF
    }

    enum SERVICE_TYPE : uint
    {
        SERVICE_KERNEL_DRIVER = 0x1,
        SERVICE_FILE_SYSTEM_DRIVER = 0x2
    }

    enum SERVICE_START : uint
    {
        SERVICE_DEMAND_START = 0x3
    }

    enum SERVICE_ERROR : uint
    {
        SERVICE_ERROR_NORMAL = 0x1
    }

    enum SERVICE_CONTROL : uint
    {
        STOP = 0x1
    }

    enum SERVICE_STATE : uint
    {
        SERVICE_STOPPED = 0x1,
        SERVICE_START_PENDING = 0x2,
        SERVICE_STOP_PENDING = 0x3,
        SERVICE_RUNNING = 0x4
    }

    [StructLayout(LayoutKind.Sequential)]
    struct SERVICE_STATUS
    {
        public SERVICE_TYPE dwServiceType;
        public SERVICE_STATE dwCurrentState;
        public uint dwControlsAccepted;
        public uint dwWin32ExitCode;
        public uint dwServiceSpecificExitCode;
        public uint dwCheckPoint;
        public uint dwWaitHint;
    }

    /// <summary>The Win32 error codes the monitoring tells apart</summary>
    enum Win32Error : uint
    {
        SUCCESS = 0,
        INVALID_HANDLE = 6,
        MORE_DATA = 234,
        SERVICE_ALREADY_RUNNING = 1056,
        SERVICE_DOES_NOT_EXIST = 1060,
        SERVICE_NOT_ACTIVE = 1062
    }

    enum DEVICE_TYPE : uint
    {
        FILE_DEVICE_UNKNOWN = 0x22
    }

    enum DEVICE_METHOD : uint
    {
        METHOD_BUFFERED = 0
    }

    enum DEVICE_ACCESS : uint
    {
        FILE_ANY_ACCESS = 0
    }
}
