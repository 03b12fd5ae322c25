/*
 * Holds one row of the Windows Installer Registry table, plus extra data read for it, and writes
 * that row back through DataHelper.SetData. The Key, Name and Value setters copy each assigned
 * value into a matching Original property. WriteToMSIDB and GetString read only those Original
 * properties, so a plain assignment changes what is written. UpdatePartOfValue rewrites Name and
 * Value through the same setters and then calls MarkRecordAsChanged. The hash combines the root,
 * key and real name, ignoring letter case in the two strings.
 */
using BusinessLayer.Utils;
using DataLayer;
using static DataLayer.DataHelper;
using MSILayer;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MsiDllWrapper;
using System;

namespace BusinessLayer.Tables.Registry
{
    internal class RegistryRecord : RecordBase, IRecord
    {
        /// <summary>
        /// Copies every argument into its property, and ToRemove always starts false. The Key, Name
        /// and Value assignments go through their setters, so the Original properties start equal
        /// to them.
        /// </summary>
        public RegistryRecord(Identifier registry, RegistryRoots root, RegPath key, Formatted name, Formatted value, Identifier component, string realName, string realValue, string realValueCut, VALVINEX.Common.MsiDllWrapper.ComponentAttributes compAttributes, Identifier hklmComponent, bool isUnderWow6432Node, bool isShared)
        {
            Registry = registry;
            Root = root;
            Key = key;
            Name = name;
            Value = value;
            Component_ = component;

            ToRemove = false;
            RealName = realName;
            RealValue = realValue;
            RealValueCut = realValueCut;
            ComponentAttributes = compAttributes;
            HKLM_component = hklmComponent;
            IsUnderWow6432Node = isUnderWow6432Node;
            IsShared = isShared;
        }

        /// <summary>
        /// Same as the full constructor, with isUnderWow6432Node and isShared both passed as false.
        /// </summary>
        public RegistryRecord(Identifier registry, RegistryRoots root, RegPath key, Formatted name, Formatted value, Identifier component, string realName, string realValue, string realValueCut, VALVINEX.Common.MsiDllWrapper.ComponentAttributes compAttributes, Identifier hklmComponent) : this(registry, root, key, name, value, component, realName, realValue, realValueCut, compAttributes, hklmComponent, false, false)
        {
        }

        [NotNullable]
        public Identifier Registry { get; set; }

        [NotNullable]
        public RegistryRoots Root { get; set; }

        [NotNullable]
        public RegPath Key
        {
            get { return _key; }
            // Setting Key also overwrites OriginalKey, so any value placed in OriginalKey on its
            // own is lost at the next assignment.
            set { _key = value; OriginalKey = value; }
        }

        /// <summary>
        /// Source of the Key column in WriteToMSIDB; only code in the same assembly can set it
        /// apart from Key.
        /// </summary>
        public RegPath OriginalKey { get; internal set; }

        public Formatted Name
        {
            get { return _name; }
            set { _name = value; OriginalName = value; }
        }

        public Formatted OriginalName { get; internal set; }

        public Formatted Value
        {
            get { return _value; }
            set { _value = value; OriginalValue = value; }
        }

        public Formatted OriginalValue { get; internal set; }

        [NotNullable]
        public Identifier Component_ { get; set; }
        public bool ToRemove { get; set; }
        public string RealName { get; set; }
        public string RealValue { get; set; }
        public string RealValueCut { get; set; }
        public VALVINEX.Common.MsiDllWrapper.ComponentAttributes ComponentAttributes { get; set; }
        public int HashCode { get; set; }
        public Identifier HKLM_component { get; set; }
        public bool IsUnderWow6432Node { get; set; }
        public bool IsShared { get; set; }

        private RegPath _key;
        private Formatted _name;
        private Formatted _value;

        public override string GetString()
        {
            // Prefers the name, falls back to the value, and returns an empty string when both are
            // null; an entry with no name returns its value text.
            if (OriginalName != null) return OriginalName.ToString();
            if (OriginalValue != null) return OriginalValue.ToString();
            return string.Empty;
        }

        public override VALVINEX.Common.MsiDllWrapper.MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // Registry is the only key column, and every field is sent as a string. Root is
            // converted to its integer value with invariant culture, and a null name or value is
            // sent as empty.
            SqlConstructor[] columns =
            {
                new SqlConstructor {Field = "Registry", IsKey = true, Type = "Str", Value = Registry.ToString()},
                new SqlConstructor {Field = "Root", IsKey = false, Type = "Str", Value = ((int)Root).ToString(System.Globalization.CultureInfo.InvariantCulture)},
                new SqlConstructor {Field = "Key", IsKey = false, Type = "Str", Value = OriginalKey.ToString()},
                new SqlConstructor {Field = "Name", IsKey = false, Type = "Str", Value = OriginalName != null ? OriginalName.ToString() : string.Empty},
                new SqlConstructor {Field = "Value", IsKey = false, Type = "Str", Value = OriginalValue != null ? OriginalValue.ToString() : string.Empty},
                new SqlConstructor {Field = "Component_", IsKey = false, Type = "Str", Value = Component_.ToString()}
            };

            // Transforms pass PersistAction and the bare table name; other package types pass the
            // table name in backquotes with no action.
            if (DB.PackageType == PackageType.Mst)
                return DataHelper.SetData(hDatabase, "Registry", columns, PersistAction);

            return DataHelper.SetData(hDatabase, "`Registry`", columns);
        }

        public override int GetHashCode()
        {
            // Mixes Root, the upper-cased key text and the upper-cased RealName with
            // multiply-by-397 and XOR. Two records whose key and real name differ only in case
            // therefore hash the same, and Registry, Name, Value and Component_ play no part.
            return (Root.GetHashCode()*397 ^ (Key != null ? Key.ToString().ToUpper().GetHashCode() : 0))*397 ^ (RealName != null ? RealName.ToUpper().GetHashCode() : 0);
        }

        /// <summary>
        /// Update part of string value like "c:\program files\" simply replaces bit with bit.
        /// </summary>
        /// <param name="oldPart">String to be replaced</param>
        /// <param name="newPart">String to replace with</param>
        public void UpdatePartOfValue(string oldPart, string newPart)
        {
            // Replacement is case-sensitive and hits every occurrence, so "A;A" with oldPart "A"
            // and newPart "B" becomes "B;B". A null oldPart makes Contains throw; an empty one
            // passes Contains but makes Replace throw.
            var isChanged = false;

            if (Name != null && Name.ToString().Contains(oldPart))
            {
                // Assigning through the setter also updates OriginalName, so the replaced text is
                // what WriteToMSIDB writes.
                Name = new Formatted(Name.ToString().Replace(oldPart, newPart));
                isChanged = true;
            }

            if (Value != null && Value.ToString().Contains(oldPart))
            {
                Value = new Formatted(Value.ToString().Replace(oldPart, newPart));
                isChanged = true;
            }

            // MarkRecordAsChanged runs only when Name or Value actually contained oldPart.
            if (!isChanged) return;

            MarkRecordAsChanged();
        }
    }
}
