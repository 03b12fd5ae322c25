/*
 * Plain property holders for package-level data: identity, display text, format and version,
 * architecture flags and OS prerequisites. Both classes bind to their package through SetPackage
 * in an internal constructor, so only the library creates them. Identity, format and version
 * values have internal setters, so outside code can read them while only the library assigns them.
 */
namespace Lorvevo.LibV
{
    using System;
    using Lorvevo.LibV.Data;

    public class AppVPackageProperties : AppVPackageObjectBase
    {
        internal bool isModified;

        string _DisplayName;
        public string DisplayName { get { return _DisplayName; } set { _DisplayName = value; } }

        string _Description;
        public string Description { get { return _Description; } set { _Description = value; } }

        /// <summary>
        /// PackageId and VersionId are readable by anyone but assignable only within the library,
        /// unlike DisplayName and Description.
        /// </summary>
        Guid _PackageId;
        public Guid PackageId { get { return _PackageId; } internal set { _PackageId = value; } }
        Guid _VersionId;
        public Guid VersionId { get { return _VersionId; } internal set { _VersionId = value; } }

        AppVFormatVersion _FormatVersion;
        public AppVFormatVersion FormatVersion { get { return _FormatVersion; } internal set { _FormatVersion = value; } }

        int _PackageVersion;
        public int PackageVersion { get { return _PackageVersion; } internal set { _PackageVersion = value; } }

        /// <summary>
        /// The 64-bit and hybrid flags are separate fields with public setters; this class does not
        /// enforce any relation between them.
        /// </summary>
        bool _Is64BitPackage;
        public bool Is64BitPackage { get { return _Is64BitPackage; } set { _Is64BitPackage = value; } }

        bool _Is3264BitHybridPackage;
        public bool Is3264BitHybridPackage { get { return _Is3264BitHybridPackage; } set { _Is3264BitHybridPackage = value; } }

        bool? _AppVInProcExt;
        /// <summary>
        /// The manifest's AppVInProcExt flag; null means the manifest does not give it.
        /// </summary>
        internal bool? GetAppVInProcExt() { return _AppVInProcExt; }
        internal void SetInProcExtension(bool? value) { _AppVInProcExt = value; }

        /// <summary>Whether the package is in the 5.0 SP2 (or later) format.</summary>
        internal bool IsFormatVersion2 { get { return FormatVersion >= AppVPackageFormatVersion.v5_Dash_2; } }

        internal AppVPackageProperties(AppVPackage package)
        {
            this.SetPackage(package);
        }
    }

    /// <summary>
    /// OS version limits are stored as raw strings with no parsing or validation here, and
    /// TargetOperatingSystems is set independently of them.
    /// </summary>
    public class AppVPackagePrerequisites : AppVPackageObjectBase
    {
        string _MinimumSupportedOsVersion;
        public string MinimumSupportedOsVersion { get { return _MinimumSupportedOsVersion; } set { _MinimumSupportedOsVersion = value; } }

        string _MaximumTestedOsVersion;
        public string MaximumTestedOsVersion { get { return _MaximumTestedOsVersion; } set { _MaximumTestedOsVersion = value; } }

        OperatingSystemVersions _TargetOperatingSystems;
        public OperatingSystemVersions TargetOperatingSystems { get { return _TargetOperatingSystems; } set { _TargetOperatingSystems = value; } }

        internal AppVPackagePrerequisites(AppVPackage package)
        {
            this.SetPackage(package);
        }
    }
}
