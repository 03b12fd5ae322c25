using System;

namespace Lorvevo.LibV
{
    /// <summary>App-V format (engine release) a package is written for; ordered oldest first.</summary>
    public enum AppVFormatVersion
    {
        Unknown = 0,
        Version50,
        Version50Sp2,
        Version50Sp2Hf4,
        Version50Sp3,
        Version51,
        Version1607
    }

    /// <summary>Manifest schema generations by the format version that brought them.</summary>
    public static class AppVPackageFormatVersion
    {
        /// <summary>The 5.0 SP2 schema (appv1.1 namespace): shell extensions, ActiveX, browser plugins.</summary>
        public const AppVFormatVersion v5_Dash_2 = AppVFormatVersion.Version50Sp2;
    }

    [Flags]
    public enum AppVLoadOptions
    {
        Defaults = 0,
        LenientDecode = 1,
        DoBlockScan = 2,
        SkipMismatchedConfigurationFiles = 4,
        /// <summary>Reads the manifest and metadata only, without the block map and stream map.</summary>
        MetadataOnly = 8
    }

    [Flags]
    public enum AppVSaveOptions
    {
        Defaults = 0,
        None = Defaults,
        SkipAppvFile = 1,
        SkipConfigurationFiles = 2,
        SkipWrapperMsi = 4,
        MakeAsNewPackage = 8,
        DoNotRenameMsiPackageName = 16,
        MsiPackageNameUsesAppVDisplayName = 32
    }

    public enum AppVPackageLoadPhase
    {
        SubsystemsParsingStart,
        SubsystemsParsingEnd,
        DynamicConfigValidationStart,
        DynamicConfigValidationEnd,
        DynamicDeploymentConfigLoadingStart,
        DynamicDeploymentConfigLoadingEnd,
        DynamicUserConfigLoadingStart,
        DynamicUserConfigLoadingEnd,
        WrapperMsiLoadingStart,
        WrapperMsiLoadingEnd
    }

    public enum AppVPackageSavePhase
    {
        PackageSavingStart,
        PackagePrepareStart,
        PackagePrepareEnd,
        RegistryEncodingStart,
        RegistryEncodingEnd,
        ManifestEncodingStart,
        ManifestEncodingEnd,
        SubsystemsEncodingStart,
        SubsystemsEncodingEnd,
        FilesystemEncodingStart,
        FilesystemEncodingEnd,
        StreamEncodingStart,
        StreamEncodingEnd,
        HistoryEncodingStart,
        HistoryEncodingEnd,
        PackageSavingEnd,
        WrapperMsiSavingStart,
        WrapperMsiSavingEnd,
        DynamicConfigValidationStart,
        DynamicConfigValidationEnd,
        DynamicDeploymentConfigSavingStart,
        DynamicDeploymentConfigSavingEnd,
        DynamicUserConfigSavingStart,
        DynamicUserConfigSavingEnd
    }

    public delegate void AppVPackageLoadProgressCallback(AppVPackageLoadPhase loadPhase, int percentCompleted);

    public delegate void AppVPackageSaveProgressCallback(AppVPackageSavePhase savePhase, int percentCompleted);

    /// <summary>Where a path or registry name is parsed: the token set differs between the two.</summary>
    public enum ParseContext
    {
        VirtualFilesystem,
        VirtualRegistry,
        VFS = VirtualFilesystem,
        FileAdded = VirtualFilesystem
    }

    public enum VirtualFilesystemMode
    {
        None,
        Merge,
        Override,
        /// <summary>A folder of the package root itself (no VFS mapping).</summary>
        FullyLocal = None
    }

    /// <summary>Target operating systems (manifest TargetOS values).</summary>
    [Flags]
    public enum OperatingSystemVersions
    {
        Windows7_32bit = 1,
        Windows7_64bit = 2,
        WindowsServer2008R2_64bit = 4,
        Windows8_32bit = 8,
        Windows8_64bit = 16,
        WindowsServer2012_64bit = 32,
        Windows8_1_32bit = 64,
        Windows8_1_64bit = 128,
        WindowsServer2012R2_64bit = 256,
        Windows10_32bit = 512,
        Windows10_64bit = 1024,
        All = 2047
    }

    public enum OperatingSystemBitness
    {
        Bitness32,
        Bitness64
    }

    /// <summary>Processor architecture codes of SYSTEM_INFO.wProcessorArchitecture.</summary>
    public enum WindowsSystemType
    {
        X86 = 0,
        Arm = 5,
        IA64 = 6,
        Amd64 = 9,
        Unknown = 0xffff
    }

    public enum PackageSaveMode
    {
        Save,
        SaveAs,
        SaveAsNew
    }

    public enum PackageScriptContext
    {
        User,
        Machine,
        AllUsers = Machine
    }

    /// <summary>Stream map feature block a file's blocks belong to.</summary>
    public enum FeatureBlockType
    {
        Primary,
        Publishing,
        StreamFaulted,
        PackageFile = Publishing
    }

    public enum VirtualApplicationOrigin
    {
        User,
        /// <summary>The application's program is a file of the package's VFS.</summary>
        VFS,
        /// <summary>The application's program is not in the package.</summary>
        Local
    }

    /// <summary>Flag tests on enum values.</summary>
    internal static class EnumFlagHelper
    {
        internal static bool IsSet<T>(T value, T flag) where T : struct
        {
            long f = Convert.ToInt64(flag);
            return (Convert.ToInt64(value) & f) == f;
        }

        internal static bool HasFlag<T>(T value, Enum flag) where T : struct
        {
            long f = Convert.ToInt64(flag);
            return (Convert.ToInt64(value) & f) == f;
        }
    }
}

namespace Lorvevo.LibV.PackageFiles
{
    /// <summary>Which part of a dynamic configuration is read or written.</summary>
    public enum DynamicConfigurationContext
    {
        User,
        Machine,
        DeploymentMachineConfiguration = Machine
    }

    public enum DynamicConfigurationFileType
    {
        UserConfiguration,
        DeploymentConfiguration,
        User = UserConfiguration,
        Deployment = DeploymentConfiguration,
        Machine = DeploymentConfiguration
    }
}

namespace Lorvevo.LibV.Data
{
    /// <summary>Registry value types (winnt.h REG_* numbers).</summary>
    public enum VirtualizedRegistryValueKind
    {
        REG_NONE = 0,
        REG_SZ = 1,
        REG_EXPAND_SZ = 2,
        REG_BINARY = 3,
        REG_DWORD = 4,
        REG_DWORD_BIG_ENDIAN = 5,
        REG_LINK = 6,
        REG_MULTI_SZ = 7,
        REG_RESOURCE_LIST = 8,
        REG_FULL_RESOURCE_DESCRIPTOR = 9,
        REG_RESOURCE_REQUIREMENTS_LIST = 10,
        REG_QWORD = 11
    }
}

namespace Lorvevo.LibV
{
    /// <summary>SERVICE_* type bits of a Windows service.</summary>
    [Flags]
    public enum ServiceType : uint
    {
        KernelDriver = 0x1,
        FileSystemDriver = 0x2,
        Win32OwnProcess = 0x10,
        Process32Bit = Win32OwnProcess,
        Win32ShareProcess = 0x20,
        InteractiveProcess = 0x100
    }

    public enum ServiceStartupType
    {
        Boot,
        System,
        Automatic,
        Manual,
        Disabled
    }
}
