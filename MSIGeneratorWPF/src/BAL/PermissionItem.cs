/*
 * Wraps one permission difference object for display, exposing its type and path and one
 * PermissionRuleItem per underlying rule. Path, Name and Extension are derived from the underlying
 * path: file paths are split into directory, base name and extension, and registry key paths get
 * their root shortened. IsInclude folds the include flags of the visible rules into true, false or
 * mixed (null). Setting it pushes a value down into the enabled, visible rules, which report back
 * through their own events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;

using ZetaLongPaths;

using BusinessLayer;
using BusinessLayer.Permissions;
using BusinessLayer.Permissions.Interfaces;

namespace MSIGeneratorWPF.BAL
{
    public class PermissionItem : INotifyPropertyChanged
    {
        private readonly IPermissionDifferenceObject baseElement;

        private List<PermissionRuleItem> rules;

        public event PropertyChangedEventHandler PropertyChanged;

        private bool? isInclude;

        /// <summary>
        /// Matches a long registry root at the start of a path and captures its initials as l1 and
        /// l2. With ExplicitCapture these are groups 1 and 2, so HK$1$2 turns HKEY_LOCAL_MACHINE
        /// into HKLM and HKEY_CURRENT_USER into HKCU. HKEY_USERS becomes HKU, because l2 is
        /// unmatched and adds nothing.
        /// </summary>
        private static readonly Regex longKeyToShort = new Regex(
            "^HKEY_((?<l1>L)OCAL_(?<l2>M)ACHINE|(?<l1>C)URRENT_(?<l2>U)SER|(?<l1>U)SERS|(?<l1>C)LASSES_(?<l2>R)OOT|(?<l1>C)URRENT_(?<l2>C)ONFIG)",
            RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public PermissonType Type => this.baseElement.Type;

        public string FullPath => this.baseElement.Path;

        public string Path
        {
            get
            {
                switch (this.Type)
                {
                    case PermissonType.File:
                        // For a file this drops the file name, so C:\dir\a.txt gives C:\dir; Name
                        // and Extension below then give a and .txt.
                        return global::System.IO.Path.GetDirectoryName(this.baseElement.Path);
                    case PermissonType.RegKey:
                        return PermissionItem.longKeyToShort.Replace(this.baseElement.Path, "HK$1$2");
                    default:
                        return this.baseElement.Path;
                }
            }
        }

        public string Name
        {
            get
            {
                if (this.Type != PermissonType.File)
                    return string.Empty;
                else
                    return global::System.IO.Path.GetFileNameWithoutExtension(this.baseElement.Path);
            }
        }

        public string Extension
        {
            get
            {
                if (this.Type != PermissonType.File)
                    return string.Empty;
                else
                    return global::System.IO.Path.GetExtension(this.baseElement.Path);
            }
        }

        public List<PermissionRuleItem> Rules
        {
            get { return this.rules; }
            set
            {
                this.rules = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("Rules"));
            }
        }

        public HashSet<string> SIDList { get; set; }

        public bool? IsInclude
        {
            get
            {
                // Only rules with IsShowed count. With no visible rules both flags stay true,
                // excludeAll is applied last and the result is false. One included and one
                // excluded visible rule give null.
                var includeAll = true;
                var excludeAll = true;

                foreach (var permissionRule in this.Rules)
                {
                    if (!permissionRule.IsShowed) continue;

                    includeAll &= permissionRule.IsIncl;
                    excludeAll &= !permissionRule.IsIncl;
                }

                // The computed value is also cached in isInclude, and the setter reads that cache
                // to decide what a null assignment does.
                if (includeAll)
                    this.isInclude = true;
                if (excludeAll)
                    this.isInclude = false;
                if (!includeAll && !excludeAll)
                    this.isInclude = null;

                return this.isInclude;
            }

            set
            {
                // Assigning null sets the enabled, visible rules from the last cached state: if it
                // was null they all become included, otherwise they all become excluded.
                if (!value.HasValue)
                {
                    foreach (var permissionRule in this.Rules)
                    {
                        if (!permissionRule.IsEnabled || !permissionRule.IsShowed) continue;

                        permissionRule.IsIncl = !this.isInclude.HasValue;
                    }
                }
                else
                {
                    foreach (var permissionRule in this.Rules)
                    {
                        if (!permissionRule.IsEnabled || !permissionRule.IsShowed) continue;

                        permissionRule.IsIncl = value == true;
                    }
                }

                // Each rule's IsIncl setter has already raised IsInclude on the rule itself. These
                // two events tell listeners on this item that both the aggregate and the rule list
                // changed.
                this.isInclude = value;

                this.OnPropertyChanged(new PropertyChangedEventArgs("IsInclude"));
                this.OnPropertyChanged(new PropertyChangedEventArgs("Rules"));
            }
        }

        /// <summary>
        /// Assigns the rules field directly, so no Rules event fires. SIDList collects each
        /// distinct SID among the rules.
        /// </summary>
        public PermissionItem(IPermissionDifferenceObject baseEl)
        {
            this.baseElement = baseEl;

            var rulesSet = new List<PermissionRuleItem>();
            this.SIDList = new HashSet<string>();

            foreach (var rule in this.baseElement.IRules)
            {
                var newRule = new PermissionRuleItem(rule, this);
                rulesSet.Add(newRule);
                if (!this.SIDList.Contains(newRule.SID))
                {
                    this.SIDList.Add(newRule.SID);
                }
            }

            this.rules = rulesSet;
        }

        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (this.PropertyChanged != null) this.PropertyChanged(this, e);
        }
    }
}
