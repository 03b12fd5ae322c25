/*
 * Represents one named parameter of the application settings. It holds the original value, an
 * optional replacement value, the kind of source it came from, and links to the registry values,
 * INI values and shortcut arguments whose ParamIDs carry its ID. The links and source types exist
 * only at runtime and are not serialized. FoundIn builds display strings for hardcoded parameters,
 * IsApplyedToCurrentPackage decides from the type and global configuration whether the parameter
 * applies, and RemoveFromModel detaches it from linked items and from its AppSettings.
 */
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel.AppSettings;
using BusinessLayer.Utils;
using VALVINEX.Common.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Xml.Serialization;
using BusinessLayer.TreeProcessing.ImportExport;
using ZetaLongPaths;

namespace BusinessLayer.DiffModel
{
    public class PropertyFound : BasicItem
    {
        private string name;
        private string value;
        private string newValue;

        /// <summary>
        /// This constructor is used by XmlSerializer. It makes a user-defined property with empty
        /// link collections and no AppSettings, so AppSettings must be set before FoundIn is read
        /// for a Hardcode property.
        /// </summary>
        public PropertyFound()
        {
            State = State.NA;
            Group = "UserDefined";
            Type = PropertyFoundType.UserDefined;
            SourceTypes = new HashSet<PropertyFoundType>();
            LinkedRegs = new List<TRegValue>();
            LinkedInis = new List<TIniValue>();
            LinkedShortcutsArgs = new List<TShortcutArgument>();
        }

        /// <summary>
        /// Takes a new ID from the owning AppSettings. Group is assigned even when null, replacing
        /// the UserDefined default from the parameterless constructor.
        /// </summary>
        public PropertyFound(AppSettings.AppSettings appSettings, string name, string value, PropertyFoundType type, string group = null) : this()
        {
            ID = appSettings.GeneratePropertyID();
            Name = name;
            Value = value;
            Type = type;
            Group = group;

            AppSettings = appSettings;
        }

        /// <summary>
        /// Members are stored by their XmlEnum names, so UserDefined is written as User in XML.
        /// </summary>
        public enum PropertyFoundType
        {
            [XmlEnum("Undefined")]
            Undefined = 0,
            [XmlEnum("Hardcode")]
            [Description("Found in Registry\\INI\\Shortcuts")]
            Hardcode = 1,
            [XmlEnum("Settings")]
            [Description("Set in settings")]
            Settings,
            [XmlEnum("VendorMSI")]
            [Description("Cahnged in Vendor MSI")]
            VendorMSI,
            [XmlEnum("User")]
            [Description("Created by user")]
            UserDefined
        }

        [XmlAttribute("name")]
        public override sealed string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                if (this.name != value)
                {
                    this.name = value;
                    DiffFile.IsChanged = true;
                }
            }
        }

        [XmlAttribute("msi")]
        public string MSI
        {
            get;
            set;
        }

        [XmlAttribute("group")]
        public string Group
        {
            get;
            set;
        }

        [XmlAttribute("type")]
        public PropertyFoundType Type
        {
            get;
            set;
        }

        [XmlAttribute("value")]
        public string Value
        {
            get
            {
                return this.value;
            }
            set
            {
                // Assigning Value directly does not mark the file changed, unlike Name and
                // NewValue.
                this.value = value;
            }
        }

        [XmlAttribute("new_value")]
        public string NewValue
        {
            get
            {
                // Falls back to Value while no replacement has been set, so an untouched property
                // reports its original value.
                return null == this.newValue ? this.Value : this.newValue;
            }
            set
            {
                // Compares against the stored field, not the fallback, so assigning the current
                // Value to an untouched property still counts as a change. For a UserDefined
                // property, Value is overwritten too, so both read the same afterwards.
                if (this.newValue != value)
                {
                    DiffFile.IsChanged = true;
                    this.newValue = value;
                    if (PropertyFoundType.UserDefined == this.Type)
                    {
                        this.Value = value;
                    }
                }
            }
        }

        [XmlIgnore]
        public HashSet<PropertyFoundType> SourceTypes
        {
            get;
            private set;
        }

        [XmlIgnore]
        public List<TRegValue> LinkedRegs
        {
            get;
            private set;
        }

        [XmlIgnore]
        public List<TIniValue> LinkedInis
        {
            get;
            private set;
        }
        
        [XmlIgnore]
        public List<TShortcutArgument> LinkedShortcutsArgs
        {
            get;
            private set;
        }

        /// <summary>
        /// Properties of any type other than Hardcode get an empty list. For Hardcode ones, each
        /// entry combines a key path, INI location or shortcut argument position with the value
        /// resolved through AppSettings, wrapped in a ShortString with 128 as its second argument.
        /// The list is rebuilt on every read.
        /// </summary>
        [XmlIgnore]
        public List<ShortString> FoundIn
        {
            get
            {
                var foundIn = new List<ShortString>();

                if (Type == PropertyFoundType.Hardcode)
                {
                    foreach (var reg in LinkedRegs)
                    {
                        foundIn.Add(new ShortString(reg.ParentKey.GetShortPath() + "\\" + reg.Name + " = " + AppSettings.Resolve(reg.Text, reg), 128));
                    }

                    foreach (var ini in LinkedInis)
                    {
                        foundIn.Add(new ShortString(ini.File.FullPath + " [" + ini.Section + "] " + ini.Key + " = " + AppSettings.Resolve(ini.Value, ini), 128));
                    }

                    foreach (var sArg in LinkedShortcutsArgs)
                    {
                        foundIn.Add(new ShortString(sArg.Shortcut.LnkFile.FullPath + "arg[" + sArg.Position.ToString(CultureInfo.InvariantCulture) + "] = " + AppSettings.Resolve(sArg.Value, sArg), 128));
                    }
                }

                return foundIn;
            }
        }

        [XmlIgnore]
        public AppSettings.AppSettings AppSettings { get; set; }

        /// <summary>
        /// Hardcode, Settings and UserDefined properties apply whenever they have a name. A
        /// VendorMSI property applies only when the package type is Mst and the vendor MSI's file
        /// name equals MSI, ignoring case; for example, a vendor path ending in Setup.msi matches
        /// an MSI value of SETUP.MSI. Undefined never applies.
        /// </summary>
        public bool IsApplyedToCurrentPackage()
        {
            if (string.IsNullOrEmpty(Name))
            {
                return false;
            }

            switch (Type)
            {
                case PropertyFoundType.Hardcode:
                case PropertyFoundType.Settings:
                case PropertyFoundType.UserDefined:
                    return true;
                case PropertyFoundType.VendorMSI:
                    if (string.IsNullOrEmpty(GeneralConfiguration.VendorMsiFileName) || GeneralConfiguration.PackageType != PackageType.Mst)
                    {
                        return false;
                    }

                    if (ZlpPathHelper.GetFileNameFromFilePath(GeneralConfiguration.VendorMsiFileName).Equals(MSI, StringComparison.InvariantCultureIgnoreCase))
                    { 
                        return true;
                    }
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Removes this property's ID from each linked item's ParamIDs, then removes the property
        /// from its AppSettings list, and always marks the file changed. The link lists on this
        /// object are left as they are.
        /// </summary>
        public void RemoveFromModel()
        {
            foreach (var reg in this.LinkedRegs)
            {
                reg.ParamIDs.Remove(ID);
            }
            foreach (var ini in this.LinkedInis)
            {
                ini.ParamIDs.Remove(ID);
            }
            foreach (var sArg in this.LinkedShortcutsArgs)
            {
                sArg.ParamIDs.Remove(ID);
            }
            if ((this.AppSettings != null) && (this.AppSettings.Properties != null)) 
            {
                this.AppSettings.Properties.Remove(this);
            }
            DiffFile.IsChanged = true;
        }
    }
}
