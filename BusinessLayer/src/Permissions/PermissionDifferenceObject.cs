/*
 * Gives each file, folder or registry key with rule differences a count of its included rules, a
 * way to exclude them all, and its line in the security template. The abstract base works only
 * through IRules and Expanded. The file and registry subclasses supply these from their own rule
 * lists and path forms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using BusinessLayer.Permissions.Interfaces;

namespace BusinessLayer.Permissions
{
    /// <summary>
    /// A file, folder or registry key with the differences of its access rules. InfFileString is
    /// its line of a security template: "path",0,"D:(ace)(ace)" with the included rules.
    /// </summary>
    public abstract class PermissionDifferenceObjectBase : PermissionObjectBase, IPermissionDifferenceObject
    {
        [XmlIgnore]
        public abstract IEnumerable<IPermissionDifferenceRule> IRules { get; }

        /// <summary>
        /// The path as the security template names it.
        /// </summary>
        [XmlIgnore]
        public abstract string Expanded { get; }

        [XmlIgnore]
        public uint IncludedRulesCount
        {
            // Recounted from IRules on every read.
            get { return GetIncludedRulesCount(); }
        }

        public uint GetIncludedRulesCount()
        {
            return (uint)IRules.Count(rule => rule.IsIncluded == IncExcl.Include);
        }

        [XmlIgnore]
        public string InfFileString
        {
            get
            {
                // Removed rules still count as included but contribute no ACE. Two included rules,
                // one of them removed, give "D:" followed by a single ACE.
                var aces = string.Concat(IRules.Where(rule => rule.IsIncluded == IncExcl.Include && rule.State != State.Removed).Select(rule => rule.SDDL));
                // An example line is "C:\App",0,"D:(A;OICI;FA;;;BA)".
                return "\"" + Expanded + "\",0,\"D:" + aces + "\"";
            }
        }

        public void Exclude()
        {
            // Marks every rule as Exclude, removed ones too, so the object's count drops to zero
            // and InfFile leaves it out.
            foreach (var rule in IRules)
            {
                rule.IsIncluded = IncExcl.Exclude;
            }
        }
    }

    public class PermissionDifferenceObjectFile : PermissionDifferenceObjectBase
    {
        public PermissionDifferenceObjectFile()
        {
            Rules = new List<PermissionDifferenceFile>();
        }

        [XmlElement("rule")]
        public List<PermissionDifferenceFile> Rules { get; set; }

        public override IEnumerable<IPermissionDifferenceRule> IRules
        {
            get { return Rules; }
        }

        public override string Expanded
        {
            // Environment variables in the path are expanded, e.g. "%ProgramFiles%\App". A null
            // path gives an empty string.
            get { return Environment.ExpandEnvironmentVariables(Path ?? string.Empty); }
        }
    }

    public class PermissionDifferenceObjectRegistry : PermissionDifferenceObjectBase
    {
        /// <summary>
        /// Each pair maps a captured root name to the root name used by the security template. Long
        /// and short spellings map to the same template root.
        /// </summary>
        private static readonly string[][] Roots =
        {
            new[] { "HKEY_LOCAL_MACHINE", "MACHINE" }, new[] { "HKLM", "MACHINE" },
            new[] { "HKEY_CURRENT_USER", "CURRENT_USER" }, new[] { "HKCU", "CURRENT_USER" },
            new[] { "HKEY_CLASSES_ROOT", "CLASSES_ROOT" }, new[] { "HKCR", "CLASSES_ROOT" },
            new[] { "HKEY_USERS", "USERS" }, new[] { "HKU", "USERS" }
        };

        public PermissionDifferenceObjectRegistry()
        {
            Type = PermissonType.RegKey;
            Rules = new List<PermissionDifferenceRegistry>();
        }

        [XmlElement("rule")]
        public List<PermissionDifferenceRegistry> Rules { get; set; }

        public override IEnumerable<IPermissionDifferenceRule> IRules
        {
            get { return Rules; }
        }

        /// <summary>
        /// The key with the template's root name, e.g. "MACHINE\SOFTWARE\Vendor".
        /// </summary>
        public override string Expanded
        {
            get
            {
                var path = Path ?? string.Empty;
                // A root matches only as the whole path or when followed by a backslash. So
                // "HKLM\SOFTWARE\Vendor" becomes "MACHINE\SOFTWARE\Vendor", "HKLMX" does not
                // match, and a path with no listed root is returned unchanged.
                var root = Roots.FirstOrDefault(r => path.Equals(r[0], StringComparison.OrdinalIgnoreCase)
                                                     || path.StartsWith(r[0] + "\\", StringComparison.OrdinalIgnoreCase));
                return root == null ? path : root[1] + path.Substring(root[0].Length);
            }
        }
    }
}
