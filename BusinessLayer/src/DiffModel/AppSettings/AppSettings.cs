/*
 * Collects the application's parameters (properties) and links each one to the registry values,
 * INI entries and shortcut arguments whose text holds its value. Fill builds the list from a
 * profile, from the regex rules in SnapshotConfiguration.AppSettingsRegExps and from vendor MSI
 * properties, and writes the matching property IDs into each source's ParamIDs. ReLink rebuilds
 * the in-memory links from those stored IDs. Resolve uses them to swap known values in a string
 * for bracketed property names. The list is shared state: CheckValueForAppSettings appends to it
 * and reuses entries that have an equal value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;
using BusinessLayer.Configurations;
using BusinessLayer.Common;
using System.Text.RegularExpressions;
using BusinessLayer.Common.Configurations;
using BusinessLayer.TreeProcessing.ImportExport;

namespace BusinessLayer.DiffModel.AppSettings
{
    [XmlRoot("AppSettings")]
    public class AppSettings
    {
        public AppSettings()
        {
            // Starts empty so every method can enumerate Properties without a null check.
            Properties = new List<PropertyFound>();
        }

        [XmlElement("AppSet")]
        public List<PropertyFound> Properties { get; set; }

        public string GeneratePropertyID()
        {
            // Finds the smallest non-negative number not yet used as an ID; with IDs "0", "1" and
            // "3" taken it returns "2".
            int i = 0;
            while(Properties.Any(found => found.ID == i.ToString(System.Globalization.CultureInfo.InvariantCulture)))
            {
                i++;
            }
            return i.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public void ReloadPredefinedProperties(ProfileConfiguration profile)
        {
            // IsChanged is read first and written back at the end, so rebuilding the predefined
            // entries leaves the changed flag as it was.
            var isChanged = DiffFile.IsChanged;
            // Drops only entries of type Settings; user-defined, hardcoded and vendor MSI entries
            // stay.
            Properties.RemoveAll(found => found.Type == PropertyFound.PropertyFoundType.Settings);
            // A profile property is skipped when a UserDefined entry with the same name exists, so
            // the user's entry wins.
            foreach (var property in profile.Properties.Where(property => !Properties.Any(found => found.Type == PropertyFound.PropertyFoundType.UserDefined && found.Name == property.Name)))
            {
                // Inserting at index 0 puts predefined entries first but in reverse profile order:
                // profile A, B yields B, A, followed by the older entries.
                Properties.Insert(0, new PropertyFound(this, property.Name, property.Value, PropertyFound.PropertyFoundType.Settings, "Predefined"));
            }
            DiffFile.IsChanged = isChanged;
        }

        public void Fill(ProfileConfiguration profile, TRegistry registry, TLocalDrives localDrives, IEnumerable<Dictionary<string, string>> msiLogs)
        {
            // Rebuilds from scratch, so all prior entries, user-defined ones included, are
            // discarded.
            Properties.Clear();

            foreach (var property in profile.Properties)
            {
                // Profile entries go in first, so a detected value equal to a profile value reuses
                // that Settings entry instead of creating a Hardcode one.
                Properties.Add(new PropertyFound(this, property.Name, property.Value, PropertyFound.PropertyFoundType.Settings, "Predefined"));
            }

            // Only included values not in the Removed state are scanned; for each hit the source
            // records the property ID and the property records the source, giving a link in both
            // directions.
            foreach (var regValue in registry.GetValues().Where(value => value.IsIncluded && value.State != State.Removed))
            {
                foreach (var found in CheckValueForAppSettings(profile, regValue.Name, regValue.Text))
                {
                    regValue.ParamIDs.Add(found.ID);

                    // The Hardcode tag is added even when the matched entry came from the profile.
                    found.SourceTypes.Add(PropertyFound.PropertyFoundType.Hardcode);
                    found.LinkedRegs.Add(regValue);
                }
            }
            // Same scan for the key/value pairs of included, not removed INI files.
            foreach (var file in localDrives.GetFiles().Where(file => file.Type == FileType.Ini && file.IsIncluded && file.State != State.Removed))
            {
                foreach (var iniValue in file.IniValues)
                {
                    foreach (var found in CheckValueForAppSettings(profile, iniValue.Key, iniValue.Value))
                    {
                        iniValue.ParamIDs.Add(found.ID);

                        found.SourceTypes.Add(PropertyFound.PropertyFoundType.Hardcode);
                        found.LinkedInis.Add(iniValue);
                    }
                }
            }
            foreach (var shortcut in localDrives.GetShortcuts().Where(shortcut => shortcut.LnkFile.IsIncluded && shortcut.LnkFile.State != State.Removed))
            {
                foreach (var arg in shortcut.Arguments)
                {
                    // Shortcut arguments have no name, so rules applied to names are tested
                    // against an empty string here.
                    foreach (var found in CheckValueForAppSettings(profile, string.Empty, arg.Value))
                    {
                        arg.ParamIDs.Add(found.ID);

                        found.SourceTypes.Add(PropertyFound.PropertyFoundType.Hardcode);
                        found.LinkedShortcutsArgs.Add(arg);
                    }
                }
            }
            foreach (var msiLog in SnapshotConfiguration.VendorMSIsProperties.Keys)
            {
                foreach (var msiProperty in SnapshotConfiguration.VendorMSIsProperties[msiLog].Keys)
                {
                    // A name or value holding any character outside U+0020 to U+D800, such as a
                    // tab or newline, is left out.
                    if (!ubnormalCharsRegexp.IsMatch(msiProperty) && !ubnormalCharsRegexp.IsMatch(SnapshotConfiguration.VendorMSIsProperties[msiLog][msiProperty]))
                    {
                        // Vendor MSI entries bypass the exclusion and inclusion rules and get no
                        // links; the MSI key is passed as the last constructor argument and also
                        // stored in MSI.
                        Properties.Add(new PropertyFound(this, msiProperty, SnapshotConfiguration.VendorMSIsProperties[msiLog][msiProperty],
                            PropertyFound.PropertyFoundType.VendorMSI, msiLog)
                        {
                            MSI = msiLog
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Restores the back-reference and the Linked collections from the ParamIDs saved on each
        /// source; unlike Fill, it does not filter by IsIncluded or State, and it adds links
        /// without clearing the lists first.
        /// </summary>
        public void ReLink(TRegistry registry, TLocalDrives localDrives)
        {
            foreach (var property in Properties)
            {
                property.AppSettings = this;
            }

            foreach (var regValue in registry.GetValues())
            {
                foreach (var paramID in regValue.ParamIDs)
                {
                    var property = Properties.FirstOrDefault(found => found.ID == paramID);
                    // An ID with no matching entry is skipped.
                    if (property != null)
                    {
                        property.LinkedRegs.Add(regValue);
                    }
                }
            }
            foreach (var file in localDrives.GetFiles().Where(file => file.Type == FileType.Ini))
            {
                foreach (var iniValue in file.IniValues)
                {
                    foreach (var paramID in iniValue.ParamIDs)
                    {
                        var property = Properties.FirstOrDefault(found => found.ID == paramID);
                        if (property != null)
                        {
                            property.LinkedInis.Add(iniValue);
                        }
                    }
                }
            }
            foreach (var shortcut in localDrives.GetShortcuts())
            {
                foreach (var arg in shortcut.Arguments)
                {
                    foreach (var paramID in arg.ParamIDs)
                    {
                        var property = Properties.FirstOrDefault(found => found.ID == paramID);
                        if (property != null)
                        {
                            property.LinkedShortcutsArgs.Add(arg);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites a value with the link's parameters, e.g. "C:\App\bin" with a linked entry named
        /// INSTALLDIR whose value is "C:\App" becomes "[INSTALLDIR]\bin".
        /// </summary>
        public string Resolve(string value, ICanHaveAppSettings link)
        {
            var result = value;

            foreach (var property in Properties)
            {
                // Unnamed entries, such as newly detected hardcoded ones, are skipped, so nothing
                // is replaced with "[]".
                if (!string.IsNullOrEmpty(property.Name) && link.ParamIDs.Contains(property.ID))
                {
                    // Replacements run in list order, so an earlier value can consume text a later
                    // one would have matched.
                    result = result.Replace(property.Value, "[" + property.Name + "]");
                }
            }

            return result;
        }

        #region Private methods

        /// <summary>
        /// Returns the entries whose value occurs in the given text, creating Hardcode entries with
        /// an empty name and the rule's group for values not yet in Properties.
        /// </summary>
        private List<PropertyFound> CheckValueForAppSettings(ProfileConfiguration profile, string name, string value)
        {
            var props = new List<PropertyFound>();

            // Any matching exclusion rule rejects the whole text before inclusion rules run; each
            // rule tests the name or the value according to AppliedTo.
            foreach (var excl in SnapshotConfiguration.AppSettingsRegExps.Where(exp => exp.Incl == ActionType.Exclusion))
            {
                if (excl.RegExp.IsMatch((excl.AppliedTo == AppliedToTypeForAppSetting.Name ) ? name : value))
                {
                    return props;
                }
            }

            foreach (var incl in SnapshotConfiguration.AppSettingsRegExps.Where(exp => exp.Incl == ActionType.Inclusion))
            {
                var matches = incl.RegExp.Matches((incl.AppliedTo == AppliedToTypeForAppSetting.Name) ? name : value);
                // A rule on the name takes the whole trimmed value as the parameter, e.g. a name
                // hit with value ' "C:\App" ' gives C:\App.
                if (incl.AppliedTo == AppliedToTypeForAppSetting.Name && matches.Count > 0)
                {
                    // Entries are looked up by value, so one value found in several sources shares
                    // a single entry and ID.
                    var prop = Properties.FirstOrDefault(found => found.Value == value.Trim(trimChars));
                    if (prop == null)
                    {
                        prop = new PropertyFound(this, string.Empty, value.Trim(trimChars), PropertyFound.PropertyFoundType.Hardcode, incl.Group);
                        Properties.Add(prop);
                    }
                    props.Add(prop);
                }
                else
                {
                    // Otherwise each match in the text becomes a parameter; a name rule with no
                    // match yields zero matches and adds nothing. Several rules hitting the same
                    // text can put one entry in the list twice.
                    foreach (var match in matches)
                    {
                        var prop = Properties.FirstOrDefault(found => found.Value == match.ToString().Trim(trimChars));
                        if (prop == null)
                        {
                            prop = new PropertyFound(this, string.Empty, match.ToString().Trim(trimChars), PropertyFound.PropertyFoundType.Hardcode, incl.Group);
                            Properties.Add(prop);
                        }
                        props.Add(prop);
                    }
                }
            }

            return props;
        }

        /// <summary>
        /// Stripped from both ends of detected values: space, tab and double quote.
        /// </summary>
        private static readonly char[] trimChars = new[] { ' ', '\t', '"' };
        private static Regex ubnormalCharsRegexp = new Regex("[^\\u0020-\\uD800]", RegexOptions.Singleline | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        #endregion
    }
}
