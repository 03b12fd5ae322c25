/*
 * Holds the profile's capture rules and applies the file-based ones to a diff document.
 * ShortcutExclusionOptions keeps the shortcut kinds to leave out and the compiled patterns for
 * each kind, and answers IsExcluded for a shortcut's path and target. AppSettingsOptions only
 * collects app-setting rules and a prefix. ExclusionList reads every item of an exclusion file.
 * For each dir, file, key, value, service and printer element of a diff, it derives a resource
 * type, path and name, tests the items through FilterManager.ExpresionTest, and writes incl="0"
 * where only exclusion items match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using BusinessLayer.Common;
using BusinessLayer.Snapshots.Snapshots.Filtering;

namespace BusinessLayer.Snapshots
{
    /// <summary>
    /// The kinds of shortcuts the profile can leave out
    /// </summary>
    public enum ShortcutLocation
    {
        EndUserDesktopShortcutName,
        QuickLaunchShortcutName,
        UninstallShortcutName
    }

    /// <summary>
    /// Which kinds of shortcuts are left out of the capture, and the patterns telling each kind
    /// (an inclusion pattern matching the shortcut's path or target makes it of that kind, an
    /// exclusion pattern matching keeps it out of that kind).
    /// </summary>
    public class ShortcutExclusionOptions
    {
        /// <summary>
        /// Only the kinds in this set are examined by IsExcluded; with the set empty, no shortcut
        /// is ever excluded.
        /// </summary>
        private readonly HashSet<ShortcutLocation> excluded = new HashSet<ShortcutLocation>();
        /// <summary>
        /// Rules are kept in the order they were added; the same pattern may appear more than once.
        /// </summary>
        private readonly List<Tuple<ShortcutLocation, ActionType, Regex>> rules = new List<Tuple<ShortcutLocation, ActionType, Regex>>();

        public void SetShortcutExclusion(ShortcutLocation location, bool isExcluded)
        {
            // Being a set, adding a kind twice or removing one that was never added changes
            // nothing.
            if (isExcluded)
                excluded.Add(location);
            else
                excluded.Remove(location);
        }

        /// <summary>Throws ArgumentException for an invalid expression</summary>
        public void AddShortcutRegExp(ShortcutLocation location, ActionType action, string regExp)
        {
            // The Regex constructor throws before Add runs, so an invalid pattern leaves the rules
            // unchanged.
            rules.Add(Tuple.Create(location, action, new Regex(regExp, RegexOptions.IgnoreCase)));
        }

        public bool IsExcluded(string shortcutPath, string target)
        {
            return excluded.Any(location =>
            {
                // A rule matches if it matches either the path or the target; Regex.IsMatch throws
                // on null input, which is why SetShortcutIncl passes empty strings instead.
                var matching = rules.Where(rule => rule.Item1 == location && (rule.Item3.IsMatch(shortcutPath) || rule.Item3.IsMatch(target))).ToList();
                return matching.Any(rule => rule.Item2 == ActionType.Inclusion) && matching.All(rule => rule.Item2 == ActionType.Inclusion);
            });
        }
    }

    /// <summary>
    /// The app-setting rules of the profile, with the prefix of the properties they make
    /// </summary>
    public class AppSettingsOptions
    {
        public string Prefix { get; set; }

        /// <summary>
        /// Getter-only, so the list itself is never replaced; it grows through AddAppSettingRegExp.
        /// </summary>
        public List<Tuple<AppliedToTypeForAppSetting, ActionType, Regex>> Rules { get; } = new List<Tuple<AppliedToTypeForAppSetting, ActionType, Regex>>();

        public void AddAppSettingRegExp(AppliedToTypeForAppSetting appliedTo, ActionType action, Regex regExp)
        {
            Rules.Add(Tuple.Create(appliedTo, action, regExp));
        }
    }

    /// <summary>
    /// An exclusion file (excl_incl/items/item with action, resource, location, name): marks the
    /// diff's resources that an exclusion rule matches, and no inclusion rule, with incl="0".
    /// </summary>
    public class ExclusionList
    {
        /// <summary>
        /// Every item element at any depth of the exclusion document, in document order.
        /// </summary>
        private readonly List<XElement> items;

        public ExclusionList(XContainer document)
        {
            // A null document gives an empty list, which makes Apply do nothing.
            items = document == null ? new List<XElement>() : document.Descendants("item").ToList();
        }

        public static ExclusionList Load(string path)
        {
            // A missing file yields an empty list instead of an exception; a file that is not
            // well-formed XML still throws from XDocument.Load.
            return new ExclusionList(File.Exists(path) ? XDocument.Load(path) : null);
        }

        public void Apply(XDocument diff)
        {
            if (items.Count == 0 || diff.Root == null)
                return;
            foreach (XElement element in diff.Root.Descendants())
            {
                string resource, path, name;
                switch (element.Name.LocalName)
                {
                    // A dir's path joins the path attributes of all its dir ancestors, e.g.
                    // "C:\Program Files\" holding "App" gives "C:\Program Files\App".
                    case "dir":
                        resource = "directory";
                        path = FullPath(element, "dir", "path");
                        name = string.Empty;
                        break;
                    // e.g. file "app.ini" under that dir gives path "C:\Program Files\App\app.ini"
                    // and name "app.ini".
                    case "file":
                        resource = "file";
                        name = (string)element.Attribute("name");
                        path = FullPath(element.Parent, "dir", "path") + "\\" + name;
                        break;
                    case "key":
                        resource = "registry";
                        path = FullPath(element, "key", "path");
                        name = string.Empty;
                        break;
                    // A value is handled like a file: its key's full path, a backslash, then the
                    // value name.
                    case "value":
                        resource = "registry";
                        name = (string)element.Attribute("name");
                        path = FullPath(element.Parent, "key", "path") + "\\" + name;
                        break;
                    case "service":
                    case "printer":
                        resource = element.Name.LocalName;
                        // Services and printers have no location, so path and name are both the
                        // name attribute.
                        path = name = (string)element.Attribute("name");
                        break;
                    default:
                        // Any other element, e.g. a section wrapper, is skipped.
                        continue;
                }
                // Service and printer items are tested by name only, and the name pattern then
                // applies to the whole name.
                bool usedLoc = resource != "service" && resource != "printer";
                // Directories and keys are tested by location only, against their full path.
                bool usedName = resource != "directory" && !(resource == "registry" && element.Name.LocalName == "key");
                // An item without a resource attribute never matches, since string.Equals with
                // null is false here.
                var matching = items.Where(item => string.Equals((string)item.Attribute("resource"), resource, StringComparison.OrdinalIgnoreCase)
                                                   && Matches(item, usedLoc, usedName, path, name)).ToList();
                // An item whose action is anything other than "exclusion", or missing, counts as
                // an inclusion and keeps the resource.
                if (matching.Any() && matching.All(IsExclusion))
                {
                    // Only ever writes 0, never 1, so applying further lists can add exclusions
                    // but not undo one.
                    element.SetAttributeValue("incl", 0);
                }
            }
        }

        private static bool IsExclusion(XElement item)
        {
            return string.Equals((string)item.Attribute("action"), "exclusion", StringComparison.OrdinalIgnoreCase);
        }

        private static bool Matches(XElement item, bool usedLoc, bool usedName, string path, string name)
        {
            // result is only meaningful when ExpresionTest returns true; an invalid pattern makes
            // the item not match.
            bool result = false;
            // The file name is passed only when the location is used. Example for a file: text
            // "C:\App\app.ini", fileName "app.ini" gives location text "C:\App" and name text
            // "app.ini"; for a service, an empty fileName makes the name pattern apply to the
            // whole text.
            return FilterManager.ExpresionTest(usedLoc, (string)item.Attribute("location") ?? string.Empty, path, usedName,
                       ((string)item.Attribute("name") ?? string.Empty).ToLower(), usedLoc ? name : string.Empty, ref result) && result;
        }

        private static string FullPath(XElement element, string elementName, string attributeName)
        {
            // AncestorsAndSelf lists the nearest element first, so Reverse puts the outermost path
            // first; trimming trailing backslashes keeps the join at one separator, and a missing
            // attribute adds an empty segment.
            return string.Join("\\", element.AncestorsAndSelf(elementName).Reverse().Select(e => ((string)e.Attribute(attributeName) ?? string.Empty).TrimEnd('\\')));
        }
    }
}
