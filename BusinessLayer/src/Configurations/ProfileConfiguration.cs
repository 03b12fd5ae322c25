using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;

using BusinessLayer.Common;
using BusinessLayer.Common.Messaging;

using MsiGenerator.Configuration;
using MsiGenerator.Configuration.Enums;

using ZetaLongPaths;

namespace BusinessLayer.Configurations
{
    /// <summary>
    /// A profile: the settings of package generation, kept in a file "name.profile" of the
    /// Profiles folder, a &lt;Profile&gt; element with one child element per setting (named as
    /// the property, for example &lt;CodePage&gt;1252&lt;/CodePage&gt;). Settings missing from
    /// the file keep their defaults.
    /// </summary>
    public class ProfileConfiguration
    {
        private static ProfileConfiguration currentProfile;

        private readonly Dictionary<string, string> summaryInfo = new Dictionary<string, string>();

        /// <summary>
        /// Loads ProfilesFolder\profileName.profile and makes it the current profile. Throws
        /// FileNotFoundException when there is no such file.
        /// </summary>
        public ProfileConfiguration(string profileName)
        {
            Name = profileName;
            Path = ZlpPathHelper.Combine(GeneralConfiguration.ProfilesFolder, profileName + ".profile");
            if (!ZlpIOHelper.FileExists(Path))
            {
                throw new System.IO.FileNotFoundException(Messages.GetText("EXCEPTION_CONFFILE"), Path);
            }

            TransformUpdateOptions = Enum.GetValues(typeof(TransformUpdate)).Cast<TransformUpdate>().Distinct().ToDictionary(option => option, option => true);
            Properties = new List<ProfileProperty>();
            ShortcutRegExps = new List<ShortcutRegExp>();
            Load(XDocument.Load(Path).Root);
            currentProfile = this;
        }

        #region Inner types

        /// <summary>
        /// A property the profile puts into every package.
        /// </summary>
        public class ProfileProperty
        {
            public string Name { get; set; }

            public string Value { get; set; }
        }

        /// <summary>
        /// A rule that lets in ("Inclusion") or leaves out (any other Incl) the shortcuts of one
        /// kind whose path matches RegExp.
        /// </summary>
        public class ShortcutRegExp
        {
            public AppliedToTypeForShotcuts AppliedTo { get; set; }

            public string Incl { get; set; }

            public string RegExp { get; set; }
        }

        #endregion

        /// <summary>
        /// The profile in use: the one last loaded or set, else the default profile (loaded on
        /// first use).
        /// </summary>
        public static ProfileConfiguration CurrentProfile
        {
            get { return currentProfile ?? new ProfileConfiguration(GeneralConfiguration.DefaultProfileName); }
        }

        /// <summary>
        /// Display texts of the ApplyToMsiType choices, in the order of their values.
        /// </summary>
        public static string[] ApplyToMsiTexts
        {
            get { return Enum.GetNames(typeof(ApplyToMsiType)); }
        }

        public static void SetCurrentPropfile(ProfileConfiguration profile)
        {
            currentProfile = profile;
        }

        /// <summary>
        /// Writes the current profile back to its file.
        /// </summary>
        public static void Save()
        {
            CurrentProfile.Write();
        }

        public string Name { get; private set; }

        public string Path { get; private set; }

        #region Settings

        /// <summary>
        /// The base package; a relative path is taken from the program's folder.
        /// </summary>
        public string BasicMSIPath
        {
            get { return System.IO.Path.IsPathRooted(basicMsiPath) ? basicMsiPath : ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, basicMsiPath); }
            set { basicMsiPath = value; }
        }

        private string basicMsiPath = @"Templates\Basic.msi";

        public int CodePage { get; set; } = 1252;
        public bool IsCompress2InternalCab { get; set; } = true;
        public bool IsCompress2ExternalCab { get; set; }
        public bool IsUncompressedFiles { get; set; }
        public bool IsAdministrativeImage { get; set; }
        public bool IsUseMsiFileHash { get; set; } = true;
        public bool IsCheckForAssemblies { get; set; } = true;
        public bool CheckFileLanguageForUpdate { get; set; }
        public bool ShowPersistingPercentage { get; set; }
        public bool IsFillService { get; set; } = true;
        public bool IsFillVerb { get; set; } = true;
        public bool IsFillTypeLib { get; set; } = true;
        public bool IsFillOdbcDataSource { get; set; } = true;
        public bool IsFillMIME { get; set; } = true;
        public bool IsFillExtension { get; set; } = true;
        public bool IsFillClass { get; set; } = true;
        public bool IsFillAppId { get; set; } = true;
        public bool AddActiveSetup { get; set; } = true;
        public bool ExcludeUserFolderFromRemoveFileTable { get; set; }
        public bool ExcludeEmptyUserFolder { get; set; }
        public bool IsCreateNewFeatureForTransform { get; set; } = true;
        public bool IsExcludeDesktopShortcuts { get; set; }
        public bool IsExcludeQuickLaunchShortcuts { get; set; }
        public bool IsExcludeUninstallShortcuts { get; set; }
        public string UserPartFeatureName { get; set; } = "UserPart";
        public string UserPartComponentName { get; set; } = "UserPart";
        public string UserPartX64ComponentName { get; set; } = "UserPartX64";
        public string TransformFeaturePerMachineName { get; set; } = "TransformPerMachine";
        public string TransformFeaturePerUserName { get; set; } = "TransformPerUser";
        public string AppSettingsPrefix { get; set; } = "APPSET_";
        public string PermissionInfFileName { get; set; } = "permissions";
        public string PermissionComponentName { get; set; } = "Permissions";
        public string PermissionCAName { get; set; } = "VALVINEX_SetPermissions";
        public string PermissionCAPosition { get; set; } = "BeforeInstallFinalize";
        public bool UseIniFileGeneration { get; set; }
        public ApplyToMsiType ApplyToMsiType { get; set; } = ApplyToMsiType.Always;
        public IniFileMode IniFileMode { get; set; } = IniFileMode.Parse;
        public ShortcutsParseType AdvertizingShortcuts { get; set; } = ShortcutsParseType.IsAdvertized;
        public UnsupportedRegistryBehaviour UnsupportedRegistryBehaviour { get; set; }

        #endregion

        /// <summary>
        /// Which kinds of change a transform takes over (elements TransformUpdate&lt;Name&gt;).
        /// </summary>
        public Dictionary<TransformUpdate, bool> TransformUpdateOptions { get; private set; }

        public List<ProfileProperty> Properties { get; private set; }

        public List<ShortcutRegExp> ShortcutRegExps { get; private set; }

        /// <summary>
        /// A summary information value of the profile (id as SummaryId names it), null when the
        /// profile has none.
        /// </summary>
        public string GetSummaryInfo(string id)
        {
            string value;
            return summaryInfo.TryGetValue(id, out value) ? value : null;
        }

        /// <summary>
        /// Sets the title, subject, author, keywords and comments the profile gives.
        /// </summary>
        public void AddPredefinedSummaryInfoPropertiesFromProfile(MSILayer.SummaryInfo info)
        {
            info.Title = GetSummaryInfo("msiiSummaryInfoTitle") ?? info.Title;
            info.Subject = GetSummaryInfo("msiiSummaryInfoSubject") ?? info.Subject;
            info.Author = GetSummaryInfo("msiiSummaryInfoAuthor") ?? info.Author;
            info.Keywords = GetSummaryInfo("msiiSummaryInfoKeywords") ?? info.Keywords;
            info.Comments = GetSummaryInfo("msiiSummaryInfoComments") ?? info.Comments;
        }

        /// <summary>
        /// Whether a shortcut of this kind at path is kept: an inclusion rule that matches keeps
        /// it, else an exclusion rule that matches drops it; without a matching rule it is kept.
        /// </summary>
        public bool CheckShortcutRegExp(AppliedToTypeForShotcuts appliedTo, string path)
        {
            var matching = ShortcutRegExps.Where(rule => rule.AppliedTo == appliedTo && Regex.IsMatch(path, rule.RegExp, RegexOptions.IgnoreCase)).ToList();
            return matching.Any(rule => rule.Incl == "Inclusion") || !matching.Any();
        }

        private static IEnumerable<PropertyInfo> Settings
        {
            get
            {
                return typeof(ProfileConfiguration).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(property => property.CanWrite && property.GetSetMethod() != null &&
                                       (property.PropertyType.IsPrimitive || property.PropertyType.IsEnum || property.PropertyType == typeof(string)));
            }
        }

        private void Load(XElement root)
        {
            foreach (PropertyInfo setting in Settings)
            {
                XElement element = root.Element(setting.Name);
                if (element != null)
                {
                    setting.SetValue(this, setting.PropertyType.IsEnum
                        ? Enum.Parse(setting.PropertyType, element.Value, true)
                        : Convert.ChangeType(element.Value, setting.PropertyType, System.Globalization.CultureInfo.InvariantCulture));
                }
            }

            // Read under every name of an option, as the option names have aliases.
            foreach (string option in Enum.GetNames(typeof(TransformUpdate)))
            {
                bool value;
                if (bool.TryParse((string)root.Element("TransformUpdate" + option), out value))
                {
                    TransformUpdateOptions[(TransformUpdate)Enum.Parse(typeof(TransformUpdate), option)] = value;
                }
            }

            Properties.AddRange(root.Elements("Properties").Elements("Property")
                .Select(property => new ProfileProperty { Name = (string)property.Attribute("Name"), Value = (string)property.Attribute("Value") }));
            ShortcutRegExps.AddRange(root.Elements("ShortcutRegExps").Elements("RegExp").Select(rule => new ShortcutRegExp
            {
                AppliedTo = (AppliedToTypeForShotcuts)Enum.Parse(typeof(AppliedToTypeForShotcuts), (string)rule.Attribute("AppliedTo"), true),
                Incl = (string)rule.Attribute("Incl"),
                RegExp = (string)rule.Attribute("RegExp")
            }));
            foreach (XElement item in root.Elements("SummaryInfo").Elements())
            {
                summaryInfo[item.Name.LocalName] = item.Value;
            }
        }

        /// <summary>
        /// The first declared name of an option, not one of its aliases.
        /// </summary>
        private static string FirstName(TransformUpdate option)
        {
            return typeof(TransformUpdate).GetFields(BindingFlags.Public | BindingFlags.Static)
                .First(field => (TransformUpdate)field.GetValue(null) == option).Name;
        }

        private void Write()
        {
            var root = new XElement("Profile",
                Settings.Select(setting => new XElement(setting.Name,
                    setting.Name == nameof(BasicMSIPath) ? basicMsiPath : Convert.ToString(setting.GetValue(this), System.Globalization.CultureInfo.InvariantCulture))),
                TransformUpdateOptions.Select(option => new XElement("TransformUpdate" + FirstName(option.Key), option.Value)),
                new XElement("Properties", Properties.Select(property => new XElement("Property", new XAttribute("Name", property.Name), new XAttribute("Value", property.Value ?? string.Empty)))),
                new XElement("ShortcutRegExps", ShortcutRegExps.Select(rule => new XElement("RegExp",
                    new XAttribute("AppliedTo", rule.AppliedTo), new XAttribute("Incl", rule.Incl ?? string.Empty), new XAttribute("RegExp", rule.RegExp ?? string.Empty)))),
                new XElement("SummaryInfo", summaryInfo.Select(item => new XElement(item.Key, item.Value))));
            if (ZlpIOHelper.FileExists(Path))
            {
                // what else is kept in the file beside these settings (the merge-module check's) stays
                root.Add(XDocument.Load(Path).Root.Elements().Where(element => root.Element(element.Name) == null).ToList());
            }

            root.Save(Path);
        }
    }
}
