/*
 * Records one entry of a package's history: when it was made, the package version, the packaging
 * engine, and a snapshot of the machine and user that produced it. An entry is created in one of
 * two ways. The internal constructor reads it back from a PackageHistoryItem XML element. Capture
 * builds it fresh from the running machine, using Environment, WMI, native system calls, the
 * registry and the package's own variable parser. ToXmlNode writes an entry back as the same
 * element with the same attribute names. Several booleans use an inverted encoding in which "0"
 * means true.
 */
using System;
using System.Linq;
using System.Xml;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Xml.Schema;
using System.Globalization;
using System.Management;
using Microsoft.Win32;
using Helpers;

namespace Lorvevo.LibV.Data
{
    /// <summary>
    /// Holds one history record for a package, with its state in plain fields behind get/set
    /// properties. Only the XML constructor attaches the owning package through SetPackage; Capture
    /// does not.
    /// </summary>
    public class PackageHistoryEntry : AppVPackageObjectBase
    {
        /// <summary>
        /// Raw boot indicator, read from XML or from a native metric. It is kept as an int rather
        /// than a bool so values other than 0 and 1 survive until the entry is written.
        /// LastBootNormal treats only 0 as a normal boot.
        /// </summary>
        int _lastBootNormalValue;
        DateTime _timestamp;
        Guid _versionId;
        string _sequencerVersion;
        string _sequencerUser;
        string _sequencingMachine;
        string _windowsVersion;
        string _systemFolderPath;
        string _windowsFolderPath;
        string _userFolderPath;
        bool _terminalServices;
        bool _remoteSession;
        WindowsSystemType _systemType;
        string _processors;
        string _frameworkVersion;
        string _ieVersion;
        OperatingSystemBitness _OsBitness;
        string _packagingEngine;
        string _locale;
        bool _IsPackageUpgrade;
        PackageSaveMode _saveMode;

        public DateTime Timestamp { get { return _timestamp; } set { _timestamp = value; } }
        public Guid VersionId { get { return _versionId; } set { _versionId = value; } }
        public string EngineVersion { get { return _sequencerVersion; } set { _sequencerVersion = value; } }
        public string UserAccount { get { return _sequencerUser; } set { _sequencerUser = value; } }
        public string MachineName { get { return _sequencingMachine; } set { _sequencingMachine = value; } }
        public string WindowsVersion { get { return _windowsVersion; } set { _windowsVersion = value; } }
        public string SystemFolderPath { get { return _systemFolderPath; } set { _systemFolderPath = value; } }
        public string WindowsFolderPath { get { return _windowsFolderPath; } set { _windowsFolderPath = value; } }
        public string UserProfilePath { get { return _userFolderPath; } set { _userFolderPath = value; } }
        /// <summary>
        /// Reading maps 0 to true and any other stored value to false. Writing stores 0 for true
        /// and 1 for false. A raw 2 therefore reads as false and is later written back as "1".
        /// </summary>
        public bool LastBootNormal { get { return _lastBootNormalValue == 0; } set { if (value) _lastBootNormalValue = 0; else _lastBootNormalValue = 1; } }
        public bool TerminalServices { get { return _terminalServices; } set { _terminalServices = value; } }
        public bool RemoteDesktop { get { return _remoteSession; } set { _remoteSession = value; } }
        public WindowsSystemType SystemType { get { return _systemType; } set { _systemType = value; } }
        public string Processors { get { return _processors; } set { _processors = value; } }
        public string FrameworkVersion { get { return _frameworkVersion; } set { _frameworkVersion = value; } }
        public string IEVersion { get { return _ieVersion; } set { _ieVersion = value; } }
        public OperatingSystemBitness OsBitness { get { return _OsBitness; } set { _OsBitness = value; } }
        public string EngineName { get { return _packagingEngine; } set { _packagingEngine = value; } }
        public string Locale { get { return _locale; } set { _locale = value; } }
        public bool IsPackageUpgrade { get { return _IsPackageUpgrade; } set { _IsPackageUpgrade = value; } }
        public PackageSaveMode SaveMode { get { return _saveMode; } set { _saveMode = value; } }

        /// <summary>
        /// Used only by Capture, which fills every property itself; the package is left unset.
        /// </summary>
        private PackageHistoryEntry()
        {
        }

        /// <summary>
        /// Fills the entry from a history element's attributes. Each attribute is optional, and an
        /// absent one leaves its field at the default: null, an empty Guid, DateTime.MinValue,
        /// false or the zero enum value. Malformed Time, PackageVersion, SystemType,
        /// LastRebootNormal or InUpgrade values throw from their parse calls and are not caught
        /// here.
        /// </summary>
        internal PackageHistoryEntry(XmlNode historyItemNode, XmlNamespaceManager namespaceManager, AppVPackage package)
        {
            SetPackage(package);

            // DateTime.Parse uses the current culture's rules; ToXmlNode writes this attribute in
            // the round-trip "o" form.
            if (XmlHelper.HasAttribute(historyItemNode, "Time"))
                Timestamp = DateTime.Parse(XmlHelper.GetAttribute(historyItemNode, "Time", null));
            if (XmlHelper.HasAttribute(historyItemNode, "PackageVersion"))
                VersionId = new Guid(XmlHelper.GetAttribute(historyItemNode, "PackageVersion", null));
            if (XmlHelper.HasAttribute(historyItemNode, "SequencerVersion"))
                EngineVersion = XmlHelper.GetAttribute(historyItemNode, "SequencerVersion", null);
            if (XmlHelper.HasAttribute(historyItemNode, "SequencerUser"))
                UserAccount = XmlHelper.GetAttribute(historyItemNode, "SequencerUser", null);
            if (XmlHelper.HasAttribute(historyItemNode, "SequencingStation"))
                MachineName = XmlHelper.GetAttribute(historyItemNode, "SequencingStation", null);
            if (XmlHelper.HasAttribute(historyItemNode, "WindowsVersion"))
                WindowsVersion = XmlHelper.GetAttribute(historyItemNode, "WindowsVersion", null);
            if (XmlHelper.HasAttribute(historyItemNode, "SystemFolder"))
                SystemFolderPath = XmlHelper.GetAttribute(historyItemNode, "SystemFolder", null);
            if (XmlHelper.HasAttribute(historyItemNode, "WindowsFolder"))
                WindowsFolderPath = XmlHelper.GetAttribute(historyItemNode, "WindowsFolder", null);
            if (XmlHelper.HasAttribute(historyItemNode, "UserFolder"))
                UserProfilePath = XmlHelper.GetAttribute(historyItemNode, "UserFolder", null);
            // Stored as the enum's numeric value, the same kind of number Capture takes from the
            // native processor architecture code.
            if (XmlHelper.HasAttribute(historyItemNode, "SystemType"))
                SystemType = (WindowsSystemType)Convert.ToInt32(XmlHelper.GetAttribute(historyItemNode, "SystemType", null));
            // Written straight into the field rather than through LastBootNormal, so any integer
            // is kept as read.
            if (XmlHelper.HasAttribute(historyItemNode, "LastRebootNormal"))
                _lastBootNormalValue = int.Parse(XmlHelper.GetAttribute(historyItemNode, "LastRebootNormal", null));
            // Inverted encoding: "0" means true and any other text means false. This matches
            // ToXmlNode, which writes "0" for true and "1" for false.
            if (XmlHelper.HasAttribute(historyItemNode, "TerminalServices"))
                TerminalServices = XmlHelper.GetAttribute(historyItemNode, "TerminalServices", null).Equals("0");
            if (XmlHelper.HasAttribute(historyItemNode, "RemoteSession"))
                RemoteDesktop = XmlHelper.GetAttribute(historyItemNode, "RemoteSession", null).Equals("0");
            if (XmlHelper.HasAttribute(historyItemNode, "Processor"))
                Processors = XmlHelper.GetAttribute(historyItemNode, "Processor", null);
            if (XmlHelper.HasAttribute(historyItemNode, "NetFrameworkVersion"))
                FrameworkVersion = XmlHelper.GetAttribute(historyItemNode, "NetFrameworkVersion", null);
            if (XmlHelper.HasAttribute(historyItemNode, "IEVersion"))
                IEVersion = XmlHelper.GetAttribute(historyItemNode, "IEVersion", null);
            // Only "32" and "64" are recognised; any other text leaves OsBitness at its default.
            if (XmlHelper.HasAttribute(historyItemNode, "PackageOSBitness"))
            {
                switch (XmlHelper.GetAttribute(historyItemNode, "PackageOSBitness", null))
                {
                    case "32":
                        OsBitness = OperatingSystemBitness.Bitness32;
                        break;
                    case "64":
                        OsBitness = OperatingSystemBitness.Bitness64;
                        break;
                }
            }
            if (XmlHelper.HasAttribute(historyItemNode, "Locale"))
                Locale = XmlHelper.GetAttribute(historyItemNode, "Locale", null);
            // Boolean.Parse accepts "true" or "false" in any letter case and throws on other text
            // such as "1".
            if (XmlHelper.HasAttribute(historyItemNode, "InUpgrade"))
                IsPackageUpgrade = Boolean.Parse(XmlHelper.GetAttribute(historyItemNode, "InUpgrade", null));
            // An unrecognised mode name leaves SaveMode at its default.
            if (XmlHelper.HasAttribute(historyItemNode, "SaveMode"))
            {
                switch (XmlHelper.GetAttribute(historyItemNode, "SaveMode", null))
                {
                    case "eSave":
                        SaveMode = PackageSaveMode.Save;
                        break;
                    case "eSaveAs":
                        SaveMode = PackageSaveMode.SaveAs;
                        break;
                    case "eSaveAsNew":
                        SaveMode = PackageSaveMode.SaveAsNew;
                        break;
                }
            }
            if (XmlHelper.HasAttribute(historyItemNode, "PackagingEngine"))
            {
                EngineName = XmlHelper.GetAttribute(historyItemNode, "PackagingEngine", null);
            }
        }

        /// <summary>
        /// Builds a PackageHistoryItem element in the given namespace carrying every attribute, the
        /// inverse of the XML constructor. Values the constructor parses under current-culture
        /// rules are written here in fixed forms: the timestamp in round-trip "o" format and
        /// SystemType as an invariant-culture integer.
        /// </summary>
        internal XmlNode ToXmlNode(XmlDocument xdocument, string schemaNamespace)
        {
            var itemNode = xdocument.CreateElement("PackageHistoryItem", schemaNamespace);
            XmlHelper.SetAttribute(itemNode, "Time", string.Format("{0}", Timestamp.ToString("o")), null);
            XmlHelper.SetAttribute(itemNode, "PackageVersion", VersionId.ToString(), null);
            XmlHelper.SetAttribute(itemNode, "SequencerVersion", EngineVersion, null);
            XmlHelper.SetAttribute(itemNode, "SequencerUser", UserAccount, null);
            XmlHelper.SetAttribute(itemNode, "SequencingStation", MachineName, null);
            XmlHelper.SetAttribute(itemNode, "WindowsVersion", WindowsVersion, null);
            XmlHelper.SetAttribute(itemNode, "SystemFolder", SystemFolderPath, null);
            XmlHelper.SetAttribute(itemNode, "WindowsFolder", WindowsFolderPath, null);
            XmlHelper.SetAttribute(itemNode, "UserFolder", UserProfilePath, null);
            XmlHelper.SetAttribute(itemNode, "SystemType", ((int)SystemType).ToString(CultureInfo.InvariantCulture), null);
            XmlHelper.SetAttribute(itemNode, "Processor", Processors, null);
            // These three booleans use the inverted form: true is written as "0" and false as "1".
            XmlHelper.SetAttribute(itemNode, "LastRebootNormal", LastBootNormal ? "0" : "1", null);
            XmlHelper.SetAttribute(itemNode, "TerminalServices", TerminalServices ? "0" : "1", null);
            XmlHelper.SetAttribute(itemNode, "RemoteSession", RemoteDesktop ? "0" : "1", null);
            XmlHelper.SetAttribute(itemNode, "NetFrameworkVersion", FrameworkVersion, null);
            XmlHelper.SetAttribute(itemNode, "IEVersion", IEVersion, null);
            // Any value other than Bitness32 is written as "64".
            XmlHelper.SetAttribute(itemNode, "PackageOSBitness", OsBitness == OperatingSystemBitness.Bitness32 ? "32" : "64", null);
            XmlHelper.SetAttribute(itemNode, "PackagingEngine", EngineName, null);
            XmlHelper.SetAttribute(itemNode, "Locale", Locale, null);
            // Lower-case literals, which Boolean.Parse in the constructor reads back.
            XmlHelper.SetAttribute(itemNode, "InUpgrade", IsPackageUpgrade ? "true" : "false", null);
            // Stays null when SaveMode matches none of the three cases.
            string saveMode = null;
            switch (SaveMode)
            {
                case PackageSaveMode.Save: saveMode = "eSave"; break;
                case PackageSaveMode.SaveAs: saveMode = "eSaveAs"; break;
                case PackageSaveMode.SaveAsNew: saveMode = "eSaveAsNew"; break;
            }
            XmlHelper.SetAttribute(itemNode, "SaveMode", saveMode, null);
            return itemNode;
        }

        /// <summary>
        /// Creates a new entry describing the current machine and user for a package being saved.
        /// inUpgrade is copied as given into IsPackageUpgrade, and upgradingPackageHistoryEntry is
        /// consulted only for the engine fields. The IE and .NET registry probes swallow their
        /// failures. The WMI query and the native calls are not wrapped, so their exceptions reach
        /// the caller.
        /// </summary>
        internal static PackageHistoryEntry Capture(AppVPackage package, bool inUpgrade, PackageHistoryEntry upgradingPackageHistoryEntry)
        {
            var historyItem = new PackageHistoryEntry();
            // Stored in UTC and later written in "o" format.
            historyItem.Timestamp = DateTime.UtcNow;
            historyItem.VersionId = package.Properties.VersionId;
            // Engine name and version come from one of three sources. Format-version-2 packages
            // take the library engine name; the version comes from the library when LibV reports a
            // foreign engine, and is otherwise derived from the package's format version. Other
            // packages with a previous entry copy that entry's engine fields unless the engine is
            // foreign. Packages with neither take the library's name and version.
            if (package.Properties.IsFormatVersion2)
            {
                if (LibV.IsForeignEngine())
                {
                    historyItem.EngineName = LibV.EngineName;
                    historyItem.EngineVersion = LibV.EngineVersion;
                }
                else
                {
                    historyItem.EngineName = LibV.EngineName;
                    historyItem.EngineVersion = LibV.GetVersionString(package.Properties.FormatVersion);
                }
            }
            else if (upgradingPackageHistoryEntry != null)
            {
                if (LibV.IsForeignEngine())
                {
                    historyItem.EngineName = LibV.EngineName;
                    historyItem.EngineVersion = LibV.EngineVersion;
                }
                else
                {
                    historyItem.EngineName = upgradingPackageHistoryEntry.EngineName;
                    historyItem.EngineVersion = upgradingPackageHistoryEntry.EngineVersion;
                }
            }
            else
            {
                historyItem.EngineName = LibV.EngineName;
                historyItem.EngineVersion = LibV.EngineVersion;
            }
            
            // Domain and user name joined by a backslash, so a domain CORP and user builder give
            // CORP\builder.
            historyItem.UserAccount = System.Environment.UserDomainName + "\\" + System.Environment.UserName;
            historyItem.MachineName = System.Environment.MachineName;
            historyItem.WindowsVersion = System.Environment.OSVersion.Version.ToString();
            // These paths come from the package's parser expanding its own folder tokens, so they
            // show how that parser resolves them on this machine.
            historyItem.WindowsFolderPath = package.Parser.DecodeString("[{Windows}]");
            historyItem.SystemFolderPath = package.Parser.DecodeString("[{System}]");
            historyItem.UserProfilePath = package.Parser.DecodeString("[{Profile}]");
            // GetNativeSystemInfo fills the struct, and its processor architecture code is cast
            // straight to WindowsSystemType.
            NativeMethods.NativeSystemInfo nativeInfo = new NativeMethods.NativeSystemInfo();
            NativeMethods.GetNativeSystemInfo(ref nativeInfo);
            historyItem.SystemType = (WindowsSystemType)nativeInfo.wProcessorArchitecture;
            
            // Defaults used when WMI returns no processor objects: count 0 and architecture code
            // 0. The switch below turns code 0 into "x86", giving a string that starts "0 X x86".
            var processorCount = 0;
            ushort processorArchitecture = 0;
            string processorDescription = string.Empty;
            string processorManufacturer = string.Empty;

            var rootScope = new ManagementScope(@"\\.\ROOT\cimv2");
            var condition = new ObjectQuery("SELECT * FROM Win32_Processor");

            using (var searcher = new ManagementObjectSearcher(rootScope, condition))
            {
                using (var processors = searcher.Get())
                {
                    // The count is the number of processor objects WMI returns, while only the
                    // first object supplies manufacturer, architecture and description.
                    processorCount = processors.Count;
                    foreach (ManagementObject processor in processors)
                    {
                        if (processor["Manufacturer"] != null)
                        {
                            processorManufacturer = processor["Manufacturer"] as string;
                        }

                        if (processor["Architecture"] != null)
                        {
                            // An unboxing cast to ushort, which relies on WMI returning the
                            // Architecture property as that type.
                            processorArchitecture = (ushort)processor["Architecture"];
                        }

                        if (processor["Description"] != null)
                        {
                            processorDescription = processor["Description"] as string;
                        }

                        // only need the info for the first one
                        break;
                    }
                    processors.Dispose();
                }

                searcher.Dispose(); 
            }

            string processorArchitectureString = null;
            // Maps the WMI architecture code to a label. Any code not listed leaves the label
            // null, which string.Format prints as nothing, leaving a double space.
            switch (processorArchitecture)
            {
                case 0: processorArchitectureString = "x86"; break;
                case 1: processorArchitectureString = "MIPS"; break;
                case 2: processorArchitectureString = "Alpha"; break;
                case 3: processorArchitectureString = "PowerPC"; break;
                case 5: processorArchitectureString = "ARM"; break;
                case 6: processorArchitectureString = "Itanium"; break;
                case 9: processorArchitectureString = "x64"; break;
            }

            // Keeps the text from "Family" onward, so "x64 Family 6 Model 158 Stepping 10" becomes
            // "Family 6 Model 158 Stepping 10". The Contains test is case-sensitive, and any
            // description without that exact word becomes empty.
            if (!string.IsNullOrEmpty(processorDescription) && processorDescription.Contains("Family"))
            {
                processorDescription = processorDescription.Substring(
                    processorDescription.IndexOf("Family", StringComparison.InvariantCultureIgnoreCase));
            }
            else
            {
                processorDescription = string.Empty;
            }

            // Four processor objects with code 9 and the description above give "4 X x64 Family 6
            // Model 158 Stepping 10, " followed by the manufacturer name.
            historyItem.Processors = string.Format("{0} X {1} {2}, {3}", processorCount, processorArchitectureString, 
                processorDescription, processorManufacturer);

            // Each metric result is reduced to a boolean: any nonzero value means true.
            var tsvrResults = NativeMethods.GetSystemMetrics(4096);
            historyItem.TerminalServices = !(tsvrResults == 0);

            tsvrResults = NativeMethods.GetSystemMetrics(8193);
            historyItem.RemoteDesktop = !(tsvrResults == 0);

            // The metric value is stored unchanged, so LastBootNormal is true only when the call
            // returns 0.
            var bootResults = NativeMethods.GetSystemMetrics(67);
            historyItem._lastBootNormalValue = bootResults;

            FileVersionInfo fvi;
            // The IE version is read from the executable's file version under Program Files. Any
            // failure, such as a missing file or a null FileVersion, is swallowed and leaves
            // IEVersion unset.
            try
            {
                fvi = FileVersionInfo.GetVersionInfo(System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) +
                    "\\Internet Explorer\\iexplore.exe");
                historyItem.IEVersion = fvi.FileVersion;
                // Keeps the first space-separated token, so "11.00.19041.1 (build text)" becomes
                // "11.00.19041.1". The test is greater than zero, so a leading space alone does
                // not trigger the split.
                if (historyItem.IEVersion.IndexOf(' ') > 0)
                {
                    historyItem.IEVersion = historyItem.IEVersion.Split(' ')[0];
                }
            }
            catch { }

            // Scans the .NET setup keys for the highest installed framework version. If the NDP
            // key is missing, FrameworkVersion stays unset. If the key exists but yields no usable
            // version, or any registry access throws, the running runtime's Environment.Version is
            // used instead.
            try
            {
                using (var ndpKey = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\NET Framework Setup\NDP", false))
                {
                    if (ndpKey != null)
                    {
                        var names = ndpKey.GetSubKeyNames();

                        // keep track of the highest framework version
                        long highestFrameworkVersion = 0;
                        string highestFrameworkVersionString = null;

                        foreach (var vName in names)
                        {
                            // Only subkeys whose names start with "v" are treated as version keys;
                            // all others are skipped.
                            if (vName.StartsWith("v"))
                            {
                                using (var vKey = ndpKey.OpenSubKey(vName, false))
                                {
                                    // The value is cast to string outside the inner try, so a
                                    // non-string Version value throws into the outer catch and
                                    // triggers the environment fallback.
                                    var version = (string)vKey.GetValue("Version", string.Empty);

                                    if (!string.IsNullOrEmpty(version))
                                    {
                                        var versionParts = version.Split('.');
                                        // The packing below has room for only four parts, so
                                        // longer versions are skipped.
                                        if (versionParts.Length > 4) continue;
                                        try
                                        {
                                            // convert the version string to a 64 bit value
                                            long versionPart0 = long.Parse(versionParts[0]);
                                            long versionPart1 = versionParts.Length > 1 ? long.Parse(versionParts[1]) : 0;
                                            long versionPart2 = versionParts.Length > 2 ? long.Parse(versionParts[2]) : 0;
                                            long versionPart3 = versionParts.Length > 3 ? long.Parse(versionParts[3]) : 0;
                                            // Packs the parts into 16-bit fields so that a single
                                            // integer comparison orders versions. For example,
                                            // "4.8.04084" becomes 4<<48 + 8<<32 + 4084<<16. A part
                                            // above 65535 spills into the next field, and a
                                            // non-numeric part throws, so that version is skipped.
                                            long convertedVersion = versionPart0 << 48;
                                            convertedVersion += versionPart1 << 32;
                                            convertedVersion += versionPart2 << 16;
                                            convertedVersion += versionPart3;

                                            // The comparison is strict, so the first of two equal
                                            // versions wins. The original text, not the packed
                                            // number, is what gets recorded.
                                            if (convertedVersion > highestFrameworkVersion)
                                            {
                                                highestFrameworkVersion = convertedVersion;
                                                highestFrameworkVersionString = version;
                                            }
                                        }
                                        catch (Exception) { continue; }
                                    }
                                    else
                                    {
                                        // Couldn't get the version from the root
                                        string[] subKeys = vKey.GetSubKeyNames();

                                        foreach (var subVName in subKeys)
                                        {
                                            // Other versions of the framework will tie
                                            // to a "Full" or "Client" profile
                                            if (subVName.StartsWith("Full") || subVName.StartsWith("Client"))
                                            {
                                                // Same parsing and packing as for root versions,
                                                // compared against the same running maximum, so a
                                                // profile subkey can beat a root version.
                                                using (var subVKey = vKey.OpenSubKey(subVName, false))
                                                {
                                                    version = (string)subVKey.GetValue("Version", string.Empty);
                                                    if (!string.IsNullOrEmpty(version))
                                                    {
                                                        var versionParts = version.Split('.');
                                                        // This continue moves on to the next profile subkey,
                                                        // not the next version key.
                                                        if (versionParts.Length > 4) continue;
                                                        try
                                                        {
                                                            // convert the version string to a 64 bit value
                                                            long versionPart0 = long.Parse(versionParts[0]);
                                                            long versionPart1 = versionParts.Length > 1 ? long.Parse(versionParts[1]) : 0L;
                                                            long versionPart2 = versionParts.Length > 2 ? long.Parse(versionParts[2]) : 0L;
                                                            long versionPart3 = versionParts.Length > 3 ? long.Parse(versionParts[3]) : 0L;
                                                            long convertedVersion = versionPart0 << 48;
                                                            convertedVersion += versionPart1 << 32;
                                                            convertedVersion += versionPart2 << 16;
                                                            convertedVersion += versionPart3;

                                                            if (convertedVersion > highestFrameworkVersion)
                                                            {
                                                                highestFrameworkVersion = convertedVersion;
                                                                highestFrameworkVersionString = version;
                                                            }
                                                        }
                                                        catch (Exception) { continue; }
                                                    }
                                                }
                                            }
                                        } 
                                    }                                   
                                }
                            }
                        }

                        // Nothing parsed to a value above zero, for instance because no "v" subkey
                        // carried a Version value.
                        if (string.IsNullOrEmpty(highestFrameworkVersionString))
                        {
                            // fallback to the version from the environment
                            historyItem.FrameworkVersion = Environment.Version.ToString();
                        }
                        else
                        {
                            historyItem.FrameworkVersion = highestFrameworkVersionString;
                        }
                    }
                }
            }
            catch
            {
                // fallback to the version from the environment
                historyItem.FrameworkVersion = Environment.Version.ToString();
            }

            // Bitness comes from VariableParser's X64 flag, not from the native system info
            // captured above.
            historyItem.OsBitness = VariableParser.IsX64 ? OperatingSystemBitness.Bitness64 : OperatingSystemBitness.Bitness32;
            // The current culture's name, such as "en-US"; the invariant culture gives an empty
            // name.
            historyItem.Locale = CultureInfo.CurrentCulture.Name;
            historyItem.IsPackageUpgrade = inUpgrade;
            return historyItem;
        }
    }
}
