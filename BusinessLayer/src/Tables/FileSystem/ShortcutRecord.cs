/*
 * Holds one Shortcut table row and writes it to an installer database. The constructor rejects
 * null for the five required values and stores the rest as given. ToString gives a short label,
 * GetString joins the text columns, and WriteToMSIDB turns every column but IsAdv into
 * SqlConstructor entries for DataHelper.SetData. When DB.PackageType is Mst, the row's
 * PersistAction is passed along as well.
 */
using System;
using DataLayer;
using static DataLayer.DataHelper;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;
using Shortcut = MSILayer.ColumnDataTypes.Shortcut;

namespace BusinessLayer.Tables.FileSystem
{
    /// <summary>
    /// One Shortcut table row; shortcut, directory, name, component and target are required, and
    /// the other columns may be null.
    /// </summary>
    class ShortcutRecord : RecordBase, IRecord
    {
        #region Properties

        /// <summary>
        /// Primary key of the row; WriteToMSIDB marks only this column with IsKey = true, so two
        /// records with the same value address the same row.
        /// </summary>
        public Identifier Shortcut { get; set; }

        /// <summary>
        /// Foreign key to Directory table
        /// </summary>
        public Identifier Directory { get; set; }

        public Filename Name { get; set; }

        /// <summary>
        /// Required; it is written unchecked as Component_, so it must not be null when
        /// WriteToMSIDB runs.
        /// </summary>
        public Identifier Component { get; set; }

        /// <summary>
        /// Required target, written through its ToString into the Target column.
        /// </summary>
        public MSILayer.ColumnDataTypes.Shortcut Target { get; set; }

        public Formatted Arguments { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Null is written as an empty Num value; otherwise the number is written as decimal text.
        /// </summary>
        public int? Hotkey { get; set; }

        /// <summary>
        /// Optional key to the icon; null becomes an empty Icon_ value.
        /// </summary>
        public Identifier Icon { get; set; }

        public int? IconIndex { get; set; }

        /// <summary>
        /// Written as the enum's underlying integer rather than its name, so the stored value is
        /// numeric.
        /// </summary>
        public ShortCutShowCmd? ShowCmd { get; set; }

        public Identifier WkDir { get; set; }

        public bool IsAdv { get; set; }
        #endregion

        #region Constructors
        public ShortcutRecord(Identifier shortcut, Identifier directory, Filename name, Identifier component, MSILayer.ColumnDataTypes.Shortcut target,
            Formatted arguments, string description, int? hotkey, Identifier icon, int? iconIndex, ShortCutShowCmd? showCmd,
            Identifier wkDir, bool isAdv)
        {
            // Each required argument is checked before any property is assigned, so a failed call
            // sets nothing. The setters stay public and do no checks, so these rules hold only at
            // construction.
            if (shortcut == null)
            {
                throw new ArgumentNullException("shortcut");
            }
            if (directory == null)
            {
                throw new ArgumentNullException("directory");
            }
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            if (component == null)
            {
                throw new ArgumentNullException("component");
            }
            if (target == null)
            {
                throw new ArgumentNullException("target");
            }

            // Optional arguments are stored exactly as passed, including null.
            Shortcut = shortcut;
            Directory = directory;
            Name = name;
            Component = component;
            Target = target;
            Arguments = arguments;
            Description = description;
            Hotkey = hotkey;
            Icon = icon;
            IconIndex = iconIndex;
            ShowCmd = showCmd;
            WkDir = wkDir;
            IsAdv = isAdv;
        }
        #endregion

        /// <summary>
        /// Only the key, directory and name appear; target, arguments and the optional columns are
        /// left out of this label.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} {1} {2}", Shortcut, Directory, Name);
        }

        public override string GetString()
        {
            // Concatenates the text columns; null parts contribute nothing.
            return string.Concat(Name, Target, Arguments, Description);
        }

        /// <summary>
        /// Shortcut is the only key field in the entry list; every other column is sent as a plain
        /// value.
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // Optional columns are written as empty strings when null; a nullable int's ToString
            // already gives an empty string.
            SqlConstructor[] fields =
                    {
                        new SqlConstructor { Field = "Shortcut", IsKey = true, Type = "Str", Value = Shortcut.ToString() },
                        new SqlConstructor { Field = "Directory_", IsKey = false, Type = "Str", Value = Directory.ToString() },
                        new SqlConstructor { Field = "Name", IsKey = false, Type = "Str", Value = Name.ToString() },
                        new SqlConstructor { Field = "Component_", IsKey = false, Type = "Str", Value = Component.ToString() },
                        new SqlConstructor { Field = "Target", IsKey = false, Type = "Str", Value = Target.ToString() },
                        new SqlConstructor { Field = "Arguments", IsKey = false, Type = "Str", Value = Arguments != null ? Arguments.ToString() : string.Empty },
                        new SqlConstructor { Field = "Description", IsKey = false, Type = "Str", Value = Description },
                        new SqlConstructor { Field = "Hotkey", IsKey = false, Type = "Num", Value = Hotkey.ToString() },
                        new SqlConstructor { Field = "Icon_", IsKey = false, Type = "Str", Value = Icon != null ? Icon.ToString() : string.Empty },
                        new SqlConstructor { Field = "IconIndex", IsKey = false, Type = "Num", Value = IconIndex.ToString() },
                        new SqlConstructor { Field = "ShowCmd", IsKey = false, Type = "Num", Value = ShowCmd.HasValue ? ((int)ShowCmd.Value).ToString() : string.Empty },
                        new SqlConstructor { Field = "WkDir", IsKey = false, Type = "Str", Value = WkDir != null ? WkDir.ToString() : string.Empty }
                    };

            // Transforms pass the persist action so that the row can be added, updated or deleted
            // instead of only written.
            if (DB.PackageType == PackageType.Mst)
            {
                // Same field list as the plain write, with the persist action added so the
                // transform can apply the row's change.
                return DataHelper.SetData(hDatabase, "Shortcut", fields, PersistAction);
            }
            // Non-transform packages take this path and write the row without a persist action.
            return DataHelper.SetData(hDatabase, "Shortcut", fields);
        }
    }
}
