/*
 * Models a registry key as a tree node that holds its child keys, its values and a link to its
 * parent. The full path and the topmost ancestor are worked out on demand from that parent link.
 * AddKey and AddValue match names without regard to case, so a repeated key merges into the
 * existing one and a repeated value replaces the earlier one. GetAllSubkeys flattens the tree
 * below a node, and GetShortPath shortens the hive name at the start of the path.
 */
using VALVINEX.Common.RegistryFileParser.RegestryNodes;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace VALVINEX.Common.RegFileParser.RegistryNodes
{
    public sealed class RegistryKeyNode : RegistryNodeType
    {
        /// <summary>
        /// With ExplicitCapture, the named groups l1 and l2 become groups 1 and 2. GetShortPath
        /// therefore turns HKEY_LOCAL_MACHINE\Software into HKLM\Software, and HKEY_USERS\x into
        /// HKU\x because l2 stays empty there. Only the start of the path is matched.
        /// </summary>
        static readonly Regex LongKeyToShort = new Regex(@"^HKEY_((?<l1>L)OCAL_(?<l2>M)ACHINE|(?<l1>C)URRENT_(?<l2>U)SER|(?<l1>U)SERS|(?<l1>C)LASSES_(?<l2>R)OOT|(?<l1>C)URRENT_(?<l2>C)ONFIG)", RegexOptions.Compiled | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant);

        /// <summary>
        /// Maps both the short and the long hive names to the Win32 hive keys. The default comparer
        /// makes lookups case-sensitive.
        /// </summary>
        static readonly Dictionary<string, Microsoft.Win32.RegistryKey> RegistryRoots;

        static RegistryKeyNode()
        {
            RegistryRoots = new Dictionary<string, Microsoft.Win32.RegistryKey>();
            RegistryRoots.Add("HKCR", Microsoft.Win32.Registry.ClassesRoot);
            RegistryRoots.Add("HKEY_CLASSES_ROOT", Microsoft.Win32.Registry.ClassesRoot);

            RegistryRoots.Add("HKCU", Microsoft.Win32.Registry.CurrentUser);
            RegistryRoots.Add("HKEY_CURRENT_USER", Microsoft.Win32.Registry.CurrentUser);

            RegistryRoots.Add("HKLM", Microsoft.Win32.Registry.LocalMachine);
            RegistryRoots.Add("HKEY_LOCAL_MACHINE", Microsoft.Win32.Registry.LocalMachine);

            RegistryRoots.Add("HKU", Microsoft.Win32.Registry.Users);
            RegistryRoots.Add("HKEY_USERS", Microsoft.Win32.Registry.Users);

            RegistryRoots.Add("HKCC", Microsoft.Win32.Registry.CurrentConfig);
            RegistryRoots.Add("HKEY_CURRENT_CONFIG", Microsoft.Win32.Registry.CurrentConfig);
        }

        public RegistryKeyNode()
        {
            this.Values = new List<RegistryValueNode>();
            this.SubKeys = new List<RegistryKeyNode>();
            this.ParentKey = null;
            this.ItemType = NodeType.RegKey;
            this.IsRemove = false;
        }

        public RegistryKeyNode(string name)
            : this()
        {
            this.Name = name;
            // Id is the lowercased name, so a null name throws here.
            this.Id = this.Name.ToLower();
        }

        public RegistryKeyNode ParentKey { get; set; }

        public List<RegistryKeyNode> SubKeys { get; set; }

        public List<RegistryValueNode> Values { get; set; }

        /// <summary>
        /// Rebuilt on every read by walking up through ParentKey and joining the names with
        /// backslashes. Re-parenting an ancestor therefore changes the result.
        /// </summary>
        public override string FullPath
        {
            get
            {
                if (this.ParentKey == null)
                {
                    return this.Name;
                }
                else
                {
                    return this.ParentKey.FullPath + "\\" + this.Name;
                }
            }
        }

        public override string Name { get; set; }

        public override bool IsRemove { get; set; }

        public RegistryKeyNode Root
        {
            get
            {
                if (this.ParentKey != null)
                {
                    return this.ParentKey.Root;
                }
                else
                {
                    return this;
                }
            }
        }

        /// <summary>
        /// Looks for a child with the same name, ignoring case, and the same IsRemove flag. If one
        /// is found, the incoming values and subkeys are merged into it recursively, that child is
        /// returned, and the incoming node is left unattached. Otherwise the incoming node is
        /// appended and its ParentKey is set. A key and a removal marker with the same name stay as
        /// separate children.
        /// </summary>
        public RegistryKeyNode AddKey(RegistryKeyNode registryKey)
        {
            bool found = false;

            foreach (var subKey in this.SubKeys)
            {
                if (subKey.Name.ToLower() == registryKey.Name.ToLower() && subKey.IsRemove == registryKey.IsRemove)
                {
                    found = true;

                    foreach (var rv in registryKey.Values)
                    {
                        subKey.AddValue(rv);
                    }

                    foreach (var kv in registryKey.SubKeys)
                    {
                        subKey.AddKey(kv);
                    }

                    return subKey;
                }
            }

            if (!found)
            {
                var key = registryKey;

                this.SubKeys.Add(key);
                key.ParentKey = this;
                return key;
            }

            return null;
        }

        /// <summary>
        /// An existing value with the same name, ignoring case, is removed first, so the last value
        /// added wins. The loop stops after that removal, which keeps the enumeration valid.
        /// </summary>
        public RegistryValueNode AddValue(RegistryValueNode value)
        {
            foreach (RegistryValueNode existingValue in this.Values)
            {
                if (existingValue.Name.ToLower() == value.Name.ToLower())
                {
                    this.Values.Remove(existingValue); break;
                }
            }

            value.ParentKey = this;
            this.Values.Add(value);
            return value;
        }

        /// <summary>
        /// Walks depth-first and adds each key before its descendants. The condition only decides
        /// what is included, so the descendants of a key that fails it are still visited.
        /// </summary>
        public List<RegistryKeyNode> GetAllSubkeys(Func<RegistryKeyNode, bool> condition = null)
        {
            var retValue = new List<RegistryKeyNode>();

            foreach (var subKey in this.SubKeys)
            {
                if (condition == null || condition(subKey))
                {
                    retValue.Add(subKey);
                }

                retValue.AddRange(subKey.GetAllSubkeys(condition));
            }

            return retValue;
        }

        public string GetShortPath()
        {
            return LongKeyToShort.Replace(this.FullPath, "HK$1$2");
        }

        public override void InitializeRegValue()
        {
            throw new NotImplementedException();
        }
    }
}
