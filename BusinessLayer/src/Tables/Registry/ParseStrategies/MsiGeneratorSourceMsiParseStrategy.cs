/*
 * Collects the file paths of locally cached MSI packages from a registry diff document.
 * ParseRegistry selects value elements named LocalPackage, in any case, whose si attribute equals
 * "2". Their full key path, rebuilt from the path attributes of the enclosing key elements, must
 * also match the Installer UserData InstallProperties pattern. Each non-empty path that exists on
 * disk is appended to a list that SourceMsiPackages returns directly, so repeated parses
 * accumulate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ZetaLongPaths;

namespace BusinessLayer.Tables.Registry.ParseStrategies
{
    internal class MsiGeneratorSourceMsiParseStrategy : ISourceMsiParseStrategy
    {
        private List<string> _originalMsiPackages = new List<string>();
        private readonly Regex localPackagePathRegEx = new Regex(@"hkey_local_machine\\software\\microsoft\\windows\\currentversion\\installer\\userdata\\s-[0-9]-[0-9]-[0-9]+-?.*\\products\\[0-9a-f]+\\installproperties");

        public void ParseRegistry(XDocument diffFile)
        {
            // A document without a registry element leaves the list unchanged.
            var registry = diffFile.Root.Element("registry");

            if (registry != null)
            {
                // Ancestor key paths are joined outermost first, after their trailing backslashes
                // are trimmed, and the result is lowercased before the regex test.
                foreach (var val in registry.Descendants("value")
                         .Where(val =>
                                val.Attribute("name") != null && val.Attribute("name").Value.ToLower().CompareTo(@"localpackage") == 0)
                         .Where(val =>
                                val.Attribute("si") != null && val.Attribute("si").Value.CompareTo("2") == 0)
                         .Where(val =>
                                localPackagePathRegEx.IsMatch(
                                    string.Join(@"\",
                                                val.AncestorsAndSelf("key")
                                                    .Select(e => e.Attribute("path").Value.TrimEnd('\\'))
                                                    .Reverse()
                                                    .ToArray()).ToLower())
                             )
                        )
                {
                    var fullPath = val.Value;
                    // Paths missing on disk are skipped without error, and duplicate paths are not
                    // filtered.
                    if(!string.IsNullOrEmpty(fullPath) && 
                        ZlpIOHelper.FileExists(fullPath))
                    {
                        _originalMsiPackages.Add(fullPath);
                    }
                }
            }
        }

        public List<string> SourceMsiPackages { get { return _originalMsiPackages; } }
    }
}
