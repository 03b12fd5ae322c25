/*
 * Represents one IniFile table row and writes it back to an MSI database. Section, Key and Value
 * each keep a second "Original" copy, and every write through the public setter refreshes that
 * copy too. Code in the same assembly can then set the Original value alone to keep raw text
 * alongside a resolved form. GetString and WriteToMSIDB both use the Original copies, so they
 * output the raw text when one was set separately.
 */
using System;
using DataLayer;
using static DataLayer.DataHelper;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.Tables.FileSystem.IniFile
{
    internal class IniFileRecord : RecordBase, IRecord
    {
        #region Public Properties
        public Identifier IniFile { get; set; }
        public Filename FileName { get; set; }
        public Identifier DirProperty { get; set; }

        private Formatted section;
        /// <summary>
        /// Setting Section also resets OriginalSection, so a later separate assignment is the only
        /// way the two can differ.
        /// </summary>
        public Formatted Section
        {
            get
            {
                return section;
            }
            set
            {
                section = value;
                OriginalSection = value;
            }
        }
        /// <summary>
        /// The internal setter lets code in the assembly store raw text after the resolved value
        /// has been set.
        /// </summary>
        public Formatted OriginalSection { get; internal set; }

        private Formatted key;
        public Formatted Key
        {
            get
            {
                return key;
            }
            set
            {
                key = value;
                OriginalKey = value;
            }
        }
        public Formatted OriginalKey { get; internal set; }

        private Formatted value;
        public Formatted Value
        {
            get
            {
                return value;
            }
            set
            {
                this.value = value;
                OriginalValue = value;
            }
        }
        public Formatted OriginalValue { get; internal set; }

        public IniFileActions Action { get; set; }
        public Identifier Component { get; set; }
        #endregion
        #region Constructors
        /// <summary>
        /// This overload has no DirProperty, so that property stays null; WriteToMSIDB then writes
        /// an empty string for it.
        /// </summary>
        public IniFileRecord(Identifier iniFile, Filename fileName, Formatted section, Formatted key, Formatted value, IniFileActions action, Identifier component)
        {
            if (iniFile == null)
            {
                throw new ArgumentNullException(nameof(iniFile));
            }
            if (section == null)
            {
                throw new ArgumentNullException(nameof(section));
            }
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            if (component == null)
            {
                throw new ArgumentNullException(nameof(component));
            }

            IniFile = iniFile;
            FileName = fileName;
            // Going through the setters means each Original copy starts out equal to the value
            // passed in.
            Section = section;
            Key = key;
            Value = value;
            Action = action;
            Component = component;
        }

        public IniFileRecord(Identifier iniFile, Filename fileName, Identifier dirProperty, Formatted section, Formatted key, Formatted value, IniFileActions action, Identifier component)
        {
            if (iniFile == null)
            {
                throw new ArgumentNullException(nameof(iniFile));
            }
            if (dirProperty == null)
            {
                throw new ArgumentNullException(nameof(dirProperty));
            }
            if (section == null)
            {
                throw new ArgumentNullException(nameof(section));
            }
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            if (component == null)
            {
                throw new ArgumentNullException(nameof(component));
            }

            IniFile = iniFile;
            FileName = fileName;
            DirProperty = dirProperty;
            Section = section;
            Key = key;
            Value = value;
            Action = action;
            Component = component;
        }
        #endregion
        #region Methods
        public override String ToString()
        {
            return String.Format("{0} {1}", IniFile, FileName);
        }

        public override String GetString()
        {
            // Joins the file name and the original section, key and value with no separator into
            // one string.
            return String.Concat(FileName, OriginalSection, OriginalKey, OriginalValue);
        }

        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // The Original values are written, not the resolved ones. An empty or missing value is
            // written as a single space, and missing DirProperty, Section, Key or Component become
            // empty strings. Action is written as its integer value in a numeric column.
            SqlConstructor[] constructors = new[]
            {
                new SqlConstructor { Field = "IniFile", IsKey = true, Type = "Str", Value = IniFile.ToString() },
                new SqlConstructor { Field = "FileName", IsKey = false, Type = "Str", Value = FileName.ToString() },
                new SqlConstructor { Field = "DirProperty", IsKey = false, Type = "Str", Value = DirProperty != null ? DirProperty.ToString() : string.Empty },
                new SqlConstructor { Field = "Section", IsKey = false, Type = "Str", Value = (OriginalSection != null ? OriginalSection.ToString() : String.Empty) },
                new SqlConstructor { Field = "Key", IsKey = false, Type = "Str", Value = OriginalKey != null ? OriginalKey.ToString() : string.Empty },
                new SqlConstructor { Field = "Value", IsKey = false, Type = "Str", Value = OriginalValue != null ? (!String.IsNullOrEmpty(OriginalValue.ToString()) ? OriginalValue.ToString() : " ") : " " },
                new SqlConstructor { Field = "Action", IsKey = false, Type = "Num", Value = ((int)Action).ToString() },
                new SqlConstructor { Field = "Component_", IsKey = false, Type = "Str", Value = Component != null ? Component.ToString() : string.Empty }
            };

            // Use SetData to update the record if the FLEXnet DB is an MST file
            if (DB.PackageType == PackageType.Mst)
            {
                // For a transform package, PersistAction is passed on so SetData can decide how
                // the row is applied.
                return DataHelper.SetData(hDatabase, "IniFile", constructors, PersistAction);
            }

            return DataHelper.SetData(hDatabase, "IniFile", constructors);
        }
        #endregion
    }
}
