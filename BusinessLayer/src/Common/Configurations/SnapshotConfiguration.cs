using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

using BusinessLayer.Configurations;

namespace BusinessLayer.Common.Configurations
{
    /// <summary>
    /// A part of the snapshot settings that keeps its own settings node (a snapshot tool).
    /// </summary>
    public interface IConfigurationNode
    {
        string NodeName { get; }
    }

    public static class StringConfig
    {
        /// <summary>
        /// Culture of the dates and numbers written into snapshot files.
        /// </summary>
        public static CultureInfo FormattingCulture
        {
            get { return CultureInfo.InvariantCulture; }
        }
    }

    /// <summary>
    /// Settings of the capture: folders, limits, the resources to scan and the regular expression
    /// lists. Read from the per-user snapshot.config, or from the snapshot.config beside the
    /// program when the user has none; SavePerUserConfig writes the per-user file.
    /// </summary>
    public static class SnapshotConfiguration
    {
        private const string ConfigName = "snapshot.config";

        private static readonly Dictionary<string, List<RegExpData>> fileRegExps = new Dictionary<string, List<RegExpData>>();
        private static XElement toolNodes = new XElement("tools");

        static SnapshotConfiguration()
        {
            SetupCaptureFolderName = "SetupCapture";
            SnapShotFolderSysTracer = Path.Combine(GeneralConfiguration.PerUserPackage, "Snapshots");
            MaxIniFileSize = 1048576;
            MaxRegStringVal = 4096;
            CodePageList = new Dictionary<int, string>();
            WmiSelects = new List<WmiSelect>();
            VendorMSIsProperties = new Dictionary<string, Dictionary<string, string>>();
            AppSettingRegExp = new List<RegExpData>();
            PermissionsSnapshot = new ScannedItem("Permissions", "Permissions");
            ServicesSnapshot = new ScannedItem("Services", "Services");
            DevicesSnapshot = new ScannedItem("Devices", "Devices");
            DeletingTrashProcess = new ScannedItem("DeletingTrash", "Deleting temporary files");
            LocalDrives = DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.Fixed)
                .Select(drive => new ScannedItem(drive.Name, drive.Name)).ToList();
            RegistryRoots = new[] { GeneralConstants.HKEY_LOCAL_MACHINE, GeneralConstants.HKEY_CURRENT_USER, GeneralConstants.HKEY_USERS }
                .Select(root => new ScannedItem(root, root)).ToList();
            ProgressState = new SnapshotProgress();

            string perUser = Path.Combine(GeneralConfiguration.PerUserStorage, ConfigName);
            string machine = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigName);
            Load(File.Exists(perUser) ? perUser : machine);
            SnapShotFolder = SnapShotFolderSysTracer + "\\" + SetupCaptureFolderName;
        }

        #region Inner types

        public enum ScanState
        {
            None,
            Running,
            Finished,
            Aborted,
            Done = Finished
        }

        /// <summary>
        /// A resource the snapshot scans (a drive, a registry root, permissions, ...), whether
        /// the user chose it and how far its scan is.
        /// </summary>
        public class ScannedItem
        {
            public ScannedItem(string name, string displayName)
            {
                Name = name;
                DisplayName = displayName;
                IsSelected = true;
            }

            public string Name { get; private set; }

            public string DisplayName { get; private set; }

            public bool IsSelected { get; set; }

            public ScanState State { get; set; }
        }

        /// <summary>
        /// The progress of a snapshot, counted from the states of the selected items; the compare
        /// step counts are set by the compare.
        /// </summary>
        public class SnapshotProgress
        {
            private static IEnumerable<ScannedItem> Selected
            {
                get { return AllItems.Where(item => item.IsSelected); }
            }

            public IEnumerable<ScannedItem> ScanningItems
            {
                get { return Selected.Where(item => item.State == ScanState.Running); }
            }

            public int TotalSnapshotNum
            {
                get { return Selected.Count(); }
            }

            public int FinishedNum
            {
                get { return Selected.Count(item => item.State == ScanState.Finished || item.State == ScanState.Aborted); }
            }

            public bool IsSnapshotFinished
            {
                get { return FinishedNum == TotalSnapshotNum; }
            }

            public int TotalCompareNum { get; set; }

            public int FinishedCompareNum { get; set; }

            public void Reset()
            {
                foreach (var item in AllItems)
                {
                    item.State = ScanState.None;
                }

                TotalCompareNum = 0;
                FinishedCompareNum = 0;
            }
        }

        /// <summary>
        /// A named WQL query; Select is a format string taking one argument.
        /// </summary>
        public class WmiSelect
        {
            public string Name { get; set; }

            public string Select { get; set; }
        }

        /// <summary>
        /// An app-setting rule ready to match: what it applies to, include or exclude, the
        /// expression and the group the found properties get.
        /// </summary>
        public class AppSettingRule
        {
            public AppliedToTypeForAppSetting AppliedTo { get; set; }

            public ActionType Incl { get; set; }

            public Regex RegExp { get; set; }

            public string Group { get; set; }
        }

        #endregion

        public static bool AbortSnapshoting { get; set; }

        public static string SnapShotFolder { get; set; }

        public static string SnapShotFolderSysTracer { get; set; }

        public static string SySTracerSnapShotFolder1 { get; set; }

        public static string SySTracerSnapShotFolder2 { get; set; }

        public static string SetupCaptureFolderName { get; set; }

        public static uint MaxIniFileSize { get; set; }

        public static uint MaxRegStringVal { get; set; }

        public static bool ScanPermissions { get; set; }

        public static bool MonitoringMsi { get; set; }

        public static Dictionary<int, string> CodePageList { get; private set; }

        public static List<WmiSelect> WmiSelects { get; private set; }

        /// <summary>
        /// Properties of the vendor MSIs run during the capture: log name, then name and value.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> VendorMSIsProperties { get; set; }

        public static SnapshotProgress ProgressState { get; private set; }

        public static ScannedItem PermissionsSnapshot { get; private set; }

        public static ScannedItem ServicesSnapshot { get; private set; }

        public static ScannedItem DevicesSnapshot { get; private set; }

        public static ScannedItem DeletingTrashProcess { get; private set; }

        public static List<ScannedItem> LocalDrives { get; private set; }

        public static List<ScannedItem> RegistryRoots { get; private set; }

        private static IEnumerable<ScannedItem> AllItems
        {
            get { return LocalDrives.Concat(RegistryRoots).Concat(new[] { PermissionsSnapshot, ServicesSnapshot, DevicesSnapshot }); }
        }

        public static List<RegExpData> IniFileRegExps
        {
            get { return GetFileRegExps("ini"); }
            set { fileRegExps["ini"] = value; }
        }

        public static List<RegExpData> AppendedFileRegExps
        {
            get { return GetFileRegExps("appended"); }
            set { fileRegExps["appended"] = value; }
        }

        /// <summary>
        /// The app-setting rules as edited; AppSettingsRegExps holds them ready to match.
        /// </summary>
        public static List<RegExpData> AppSettingRegExp { get; set; }

        public static List<AppSettingRule> AppSettingsRegExps { get; private set; }

        /// <summary>
        /// Builds AppSettingsRegExps from AppSettingRegExp; a rule whose expression or target
        /// doesn't parse is left out.
        /// </summary>
        public static void ReloadAppSettingsRegExps()
        {
            var rules = new List<AppSettingRule>();
            foreach (var data in AppSettingRegExp)
            {
                AppliedToTypeForAppSetting appliedTo;
                if (!Enum.TryParse(data.AppliedTo, true, out appliedTo))
                {
                    continue;
                }

                try
                {
                    rules.Add(new AppSettingRule
                    {
                        AppliedTo = appliedTo,
                        Incl = data.IsInclusion ? ActionType.Inclusion : ActionType.Exclusion,
                        RegExp = new Regex(data.Value, RegexOptions.IgnoreCase),
                        Group = data.Description
                    });
                }
                catch (ArgumentException)
                {
                }
            }

            AppSettingsRegExps = rules;
        }

        /// <summary>
        /// True when an include rule for appliedTo matches the text and no exclude rule does.
        /// </summary>
        public static bool CheckAppSettingRegExp(AppliedToTypeForAppSetting appliedTo, string text)
        {
            var rules = AppSettingsRegExps.Where(rule => rule.AppliedTo == appliedTo && rule.RegExp.IsMatch(text)).ToList();
            return rules.Any(rule => rule.Incl == ActionType.Inclusion) && rules.All(rule => rule.Incl == ActionType.Inclusion);
        }

        /// <summary>
        /// True when a file falls in the list of that kind ("ini", "appended", "binary"): an
        /// inclusion rule matches its name (FileName) or extension (FileExtention) and no
        /// exclusion rule does. A kind without rules takes no file.
        /// </summary>
        public static bool CheckFileRegExp(string kind, string fileName, string extension)
        {
            var matching = GetFileRegExps(kind).Where(rule =>
                Regex.IsMatch((rule.AppliedTo == AppliedToTypeForSnapFiles.FileExtention.ToString() ? extension : fileName) ?? string.Empty,
                    rule.Value, RegexOptions.IgnoreCase)).ToList();
            return matching.Any(rule => rule.IsInclusion) && matching.All(rule => rule.IsInclusion);
        }

        /// <summary>
        /// The settings node of a snapshot tool, made empty when the settings have none.
        /// </summary>
        public static XElement GetConfigurationNode(IConfigurationNode node)
        {
            XElement element = toolNodes.Element(node.NodeName);
            if (element == null)
            {
                element = new XElement(node.NodeName);
                toolNodes.Add(element);
            }

            return element;
        }

        /// <summary>
        /// Keeps which resources the user chose to scan (path null: the per-user settings).
        /// </summary>
        public static void SaveScannedResourceList(string path)
        {
            SavePerUserConfig(path);
        }

        /// <summary>
        /// Selects every resource again and clears the abort of a previous snapshot.
        /// </summary>
        public static void ResetScannedResourceList()
        {
            foreach (var item in AllItems)
            {
                item.IsSelected = true;
                item.State = ScanState.None;
            }

            AbortSnapshoting = false;
        }

        /// <summary>
        /// Writes the settings to path, by default the per-user snapshot.config. (The optional
        /// path keeps a plain SavePerUserConfig() call, where GeneralConfiguration's is imported
        /// too, on GeneralConfiguration's.)
        /// </summary>
        public static void SavePerUserConfig(string path = null)
        {
            Save(path ?? Path.Combine(GeneralConfiguration.PerUserStorage, ConfigName));
        }

        private static List<RegExpData> GetFileRegExps(string kind)
        {
            List<RegExpData> list;
            if (!fileRegExps.TryGetValue(kind, out list))
            {
                list = new List<RegExpData>();
                fileRegExps[kind] = list;
            }

            return list;
        }

        private static IEnumerable<XElement> RulesToXml(List<RegExpData> rules)
        {
            return rules.Select(rule => new XElement("regexp",
                new XAttribute("incl", rule.IsInclusion), new XAttribute("appliedTo", rule.AppliedTo ?? string.Empty),
                new XAttribute("value", rule.Value ?? string.Empty), new XAttribute("description", rule.Description ?? string.Empty)));
        }

        private static void Load(string path)
        {
            if (File.Exists(path))
            {
                XElement root = XDocument.Load(path).Root;
                SnapShotFolderSysTracer = Environment.ExpandEnvironmentVariables((string)root.Element("SnapShotFolder") ?? SnapShotFolderSysTracer);
                MaxIniFileSize = (uint?)root.Element("MaxIniFileSize") ?? MaxIniFileSize;
                MaxRegStringVal = (uint?)root.Element("MaxRegStringVal") ?? MaxRegStringVal;
                ScanPermissions = (bool?)root.Element("ScanPermissions") ?? ScanPermissions;
                MonitoringMsi = (bool?)root.Element("MonitoringMsi") ?? MonitoringMsi;
                foreach (var list in root.Elements("regexps"))
                {
                    var rules = list.Elements("regexp").Select(rule => new RegExpData((bool)rule.Attribute("incl"),
                        (string)rule.Attribute("appliedTo"), (string)rule.Attribute("value"), (string)rule.Attribute("description"))).ToList();
                    if ((string)list.Attribute("kind") == "appsetting")
                    {
                        AppSettingRegExp = rules;
                    }
                    else
                    {
                        fileRegExps[(string)list.Attribute("kind")] = rules;
                    }
                }

                foreach (var codePage in root.Elements("codepage"))
                {
                    CodePageList[(int)codePage.Attribute("id")] = (string)codePage.Attribute("name");
                }

                WmiSelects.AddRange(root.Elements("wmi").Select(wmi => new WmiSelect { Name = (string)wmi.Attribute("name"), Select = wmi.Value }));
                toolNodes = root.Element("tools") ?? toolNodes;
                var unselected = new HashSet<string>(root.Elements("unselected").Select(item => item.Value));
                foreach (var item in AllItems)
                {
                    item.IsSelected = !unselected.Contains(item.Name);
                }
            }

            ReloadAppSettingsRegExps();
        }

        private static void Save(string path)
        {
            var root = new XElement("snapshot",
                new XElement("SnapShotFolder", SnapShotFolderSysTracer),
                new XElement("MaxIniFileSize", MaxIniFileSize),
                new XElement("MaxRegStringVal", MaxRegStringVal),
                new XElement("ScanPermissions", ScanPermissions),
                new XElement("MonitoringMsi", MonitoringMsi),
                new XElement("regexps", new XAttribute("kind", "appsetting"), RulesToXml(AppSettingRegExp)),
                fileRegExps.Select(list => new XElement("regexps", new XAttribute("kind", list.Key), RulesToXml(list.Value))),
                CodePageList.Select(codePage => new XElement("codepage", new XAttribute("id", codePage.Key), new XAttribute("name", codePage.Value))),
                WmiSelects.Select(wmi => new XElement("wmi", new XAttribute("name", wmi.Name), wmi.Select)),
                toolNodes,
                AllItems.Where(item => !item.IsSelected).Select(item => new XElement("unselected", item.Name)));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            root.Save(path);
        }
    }
}
