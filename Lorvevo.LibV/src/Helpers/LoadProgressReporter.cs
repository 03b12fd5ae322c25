using Lorvevo.LibV;

namespace Helpers
{
    /// <summary>
    /// Carries the caller's load progress callback through the loading steps.
    /// </summary>
    internal sealed class LoadProgressReporter
    {
        private readonly AppVPackageLoadProgressCallback progressCallback;

        internal LoadProgressReporter(AppVPackageLoadProgressCallback callback)
        {
            progressCallback = callback;
        }

        internal void Report(int percent, AppVPackageLoadPhase phase)
        {
            AppVPackageLoader.ReportProgress(progressCallback, percent, phase);
        }
    }

    internal static partial class AppVPackageLoader
    {
        /// <summary>Outcome of loading one dynamic configuration file.</summary>
        internal enum ConfigurationLoadResult
        {
            Failed,
            Ignored,
            Loaded,
            Mismatched,
            Success = Loaded
        }
    }

    internal static partial class PackageSaveExtensions
    {
        internal enum SaveResult
        {
            Failed,
            Success
        }
    }

    internal sealed partial class MsiPackageEditor
    {
        /// <summary>The tool that made a wrapper MSI, read from its properties.</summary>
        internal enum PackageOsVersion
        {
            Undefined,
            Sigen,
            AppvSequencer2012,
            AppvSequencer2014,
            FullPackageMsi,
            FullWithHfMsi,
            FullWith1607Msi
        }
    }
}
