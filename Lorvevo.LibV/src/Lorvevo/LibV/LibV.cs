/*
 * Holds process-wide library state in static members: an engine name and version string, a license
 * key kept in a SecureString, and a ledger of temporary files grouped by package id. The static
 * constructor sets the default engine and creates the cache directory under the temp path, so
 * CreateTempFilePath and GetCacheDirectory have a location from first use. Temporary paths are
 * made by CreateTempFilePath, registered with TrackTempFile and deleted by ClearPendingFiles,
 * which Dispose calls for all packages.
 */
using System;
using System.Collections.Generic;
using Helpers;
using System.Security;
using System.IO;
using Lorvevo.LibV;
using Data = Lorvevo.LibV.Data;
using System.Runtime.InteropServices;
using Lorvevo.LibV.PackageFiles;
using Lorvevo.LibV.Exceptions;

namespace Lorvevo.LibV
{
    public static class LibV
    {
        /// <summary>
        /// Maps format labels to version strings. GetVersionString and the static constructor look
        /// it up by literal keys, so renaming a key makes those lookups throw KeyNotFoundException.
        /// </summary>
        private static readonly IDictionary<string, string> s_AppvFormatMap = new Dictionary<string, string> {
            {"5.0 RTM", "5.0.285.0"},
            {"5.0 SP1", "5.0.1104.0"},
            {"5.0 SP2", "5.0.3361.0"},
            {"5.0 SP2 HF4", "5.0.3400.0"},
            {"5.0 SP3", "5.0.10107.0"},
            {"5.1 RTM", "5.1.85.0" },
            {"1607 RTM", "10.0.14393.0" }
        };

        /// <summary>
        /// Holds temp file paths per package id, with Guid.Empty collecting files tracked without a
        /// package. Every access locks this dictionary.
        /// </summary>
        private static readonly SortedDictionary<Guid, List<string>> s_temporaryFileLedger = new SortedDictionary<Guid, List<string>>();

        /// <summary>
        /// Only EnsureCacheDirectory sets this, and it stays null if that method fails.
        /// </summary>
        private static string s_tempLocation = null;

        private static SecureString s_licenseKey;

        public static string EngineName { get; set; }

        public static string EngineVersion { get; set; }

        /// <summary>
        /// If EnsureCacheDirectory throws here, the runtime wraps the error in a
        /// TypeInitializationException and the class cannot be used for the rest of the process.
        /// </summary>
        static LibV()
        {
            EngineName = "Sequencer";
            EngineVersion = s_AppvFormatMap["5.0 RTM"];
            EnsureCacheDirectory();
        }

        internal static string GetVersionString(AppVFormatVersion formatVersion)
        {
            // Any enum value without its own case falls back to the 5.0 RTM string.
            switch (formatVersion)
            {
                case AppVFormatVersion.Version50:
                    return s_AppvFormatMap["5.0 RTM"];
                case AppVFormatVersion.Version50Sp2:
                    return s_AppvFormatMap["5.0 SP2"];
                case AppVFormatVersion.Version50Sp2Hf4:
                    return s_AppvFormatMap["5.0 SP2 HF4"];
                case AppVFormatVersion.Version50Sp3:
                    return s_AppvFormatMap["5.0 SP3"];
                case AppVFormatVersion.Version51:
                    return s_AppvFormatMap["5.1 RTM"];
                case AppVFormatVersion.Version1607:
                    return s_AppvFormatMap["1607 RTM"];
                default:
                    return s_AppvFormatMap["5.0 RTM"];
            }
        }

        /// <summary>
        /// This also resets EngineName, so a custom name set earlier makes IsForeignEngine return
        /// false again.
        /// </summary>
        public static void SetEngineVersion(AppVFormatVersion formatVersion)
        {
            EngineName = "Sequencer";
            EngineVersion = GetVersionString(formatVersion);
        }

        internal static bool IsForeignEngine()
        {
            // The comparison ignores case. A null EngineName counts as foreign because
            // string.Equals returns false for it.
            if (!string.Equals(EngineName, "Sequencer", StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
            return false;
        }

        private static System.Security.SecureString LicenseKey
        {
            get
            {
                return s_licenseKey;
            }
            set
            {
                s_licenseKey = value;
            }
        }


        /// <summary>
        /// Dashes are dropped, so "AB-CD-12" is stored as "ABCD12". Each call replaces the previous
        /// key.
        /// </summary>
        public static void SupplyLicense(string licenseKey)
        {
            LicenseKey = new SecureString();
            foreach (char c in licenseKey)
            {
                if (!c.Equals('-'))
                {
                    LicenseKey.AppendChar(c);
                }
            }
        }

        /// <summary>
        /// The key is copied to unmanaged memory only long enough to build a managed string, and
        /// the finally block zeroes and frees that buffer.
        /// </summary>
        private static string GetLicenseKeyString()
        {
            if (LicenseKey == null)
            {
                throw new LicenseException("License key is not set");
            }

            IntPtr intPtr = IntPtr.Zero;
            string str;
            try
            {
                intPtr = Marshal.SecureStringToGlobalAllocUnicode(LicenseKey);
                str = Marshal.PtrToStringUni(intPtr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(intPtr);
            }
            return str;
        }

        /// <summary>
        /// Unlike GetLicenseKeyString, this returns null instead of throwing when no key has been
        /// supplied. Otherwise the dash-free key is passed through DataDecoder.Decode.
        /// </summary>
        internal static byte[] GetLicenseData()
        {
            if (LicenseKey == null)
            {
                return null;
            }
            return DataDecoder.Decode(GetLicenseKeyString());
        }

        /// <summary>
        /// This only builds a random name inside the cache directory. No file is created, and the
        /// path is not tracked until TrackTempFile is called.
        /// </summary>
        internal static string CreateTempFilePath()
        {
            return Path.Combine(s_tempLocation, Path.GetRandomFileName());
        }

        internal static string GetCacheDirectory()
        {
            return s_tempLocation;
        }

        internal static void TrackTempFile(AppVPackage appvPackage, string tempFile)
        {
            // A null package files the path under Guid.Empty.
            Guid packageId = appvPackage?.GetPackageGuid() ?? Guid.Empty;

            lock (s_temporaryFileLedger)
            {
                if (!s_temporaryFileLedger.ContainsKey(packageId))
                {
                    s_temporaryFileLedger.Add(packageId, new List<string>(2));
                }
                s_temporaryFileLedger[packageId].Add(tempFile);
            }
        }

        /// <summary>
        /// With no package, every tracked file is deleted and the ledger is emptied, including the
        /// Guid.Empty entries; with a package, only that package's list is taken. For example, with
        /// ledger {A: f1, f2; Empty: f3}, ClearPendingFiles() deletes f1, f2 and f3, while passing
        /// the package whose id is A deletes f1 and f2 and leaves f3.
        /// </summary>
        internal static void ClearPendingFiles(AppVPackage appvPackage = null)
        {
            var filesToDestroy = new List<string>(10);
            Guid packageId = appvPackage?.GetPackageGuid() ?? Guid.Empty;

            try
            {
                lock (s_temporaryFileLedger)
                {
                    if (appvPackage == null)
                    {
                        foreach (Guid id in s_temporaryFileLedger.Keys)
                        {
                            filesToDestroy.AddRange(s_temporaryFileLedger[id]);
                        }
                        s_temporaryFileLedger.Clear();
                    }
                    else if (s_temporaryFileLedger.ContainsKey(packageId))
                    {
                        filesToDestroy.AddRange(s_temporaryFileLedger[packageId]);
                        s_temporaryFileLedger.Remove(packageId);
                    }
                    if (filesToDestroy.Count == 0)
                    {
                        return;
                    }
                    // Deletion runs while the lock is held. A file that fails to delete is logged
                    // and skipped, and because its ledger entry is already gone it is never
                    // retried.
                    foreach (string tempFile in filesToDestroy)
                    {
                        try
                        {
                            if (System.IO.File.Exists(tempFile))
                            {
                                System.IO.File.Delete(tempFile);
                            }
                        }
                        catch (Exception ex)
                        {
                            InternalLogStore.Record(ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                InternalLogStore.Record(ex);
            }
        }

        internal static void EnsureCacheDirectory()
        {
            // The folder name is fixed under the temp path, so every caller shares one cache
            // folder. Any failure is replaced by an InvalidOperationException that does not carry
            // the original exception.
            string cacheDirectory = Path.Combine(System.IO.Path.GetTempPath(), "Lib-V Cache");
            try
            {
                if (!Directory.Exists(cacheDirectory))
                {
                    Directory.CreateDirectory(cacheDirectory);
                }
                s_tempLocation = cacheDirectory;
            }
            catch
            {
                throw new InvalidOperationException("Cannot create cache location for Lib-V!");
            }
        }

        /// <summary>
        /// This is a static method, not IDisposable. It only deletes the files tracked for all
        /// packages, and the class stays usable afterwards.
        /// </summary>
        public static void Dispose()
        {
            ClearPendingFiles();
        }
    }
}
