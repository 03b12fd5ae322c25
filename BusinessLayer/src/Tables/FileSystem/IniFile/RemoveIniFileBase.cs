/*
 * Loads and writes rows of the MSI RemoveIniFile table, where each row pairs an INI file, section,
 * key and value with an action and a component. Parse copies the rows of an existing database into
 * this identifier-keyed table and marks each one PersistAction = Ignore. AddRecord creates new
 * entries under a fresh unique key and leaves their PersistAction as RecordBase sets it. Each
 * RemoveIniFileRecord then writes itself back through WriteToMSIDB as one row of eight columns.
 */
using System;

using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Utils;

using DataLayer;
using SqlConstructor = DataLayer.DataHelper.SqlConstructor;

using MSILayer.ColumnDataTypes;

using MsiDataModel;

using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.Tables.FileSystem.IniFile
{
    /// <summary>
    /// Keyed table of RemoveIniFileRecord objects that can also fill itself from a parsed MSI
    /// through the IParseMsiStrategy interface.
    /// </summary>
    class RemoveIniFileBase : IdentifierTable<RemoveIniFileRecord>, IParseMsiStrategy
    {
        public override string TableName
        {
            get { return "RemoveIniFile"; }
        }

        public Identifier AddRecord(string fromId, Filename fileName, Identifier dirId, Formatted section, Formatted key, Formatted value, IniFileActions action, Identifier component)
        {
            // NewUniqueKey derives the primary key from fromId, so several calls with the same
            // fromId can still give separate keys; the caller gets that key back to refer to the
            // row later.
            Identifier primaryKey = NewUniqueKey(fromId);

            RemoveIniFileRecord record = new RemoveIniFileRecord(primaryKey, fileName, dirId, section, key, value, action, component);

            // New records are stored through the indexer, while Parse uses Add; both key the
            // record by its primary identifier.
            this[primaryKey] = record;
            return primaryKey;
        }

        //IParseMsiStrategy.Parse
        public void Parse(MsiParsed msi)
        {
            // The lookup name is lower case here, while TableName and WriteToMSIDB use
            // "RemoveIniFile". A package with no such table adds no records.
            MsiTable table = msi.Msi.GetTable("removeinifile");

            if (table == null) return;

            foreach (MsiRow row in table.Rows)
            {
                // Each cell is read with "as string", so a cell that is empty or not a string
                // becomes null before it is wrapped in Identifier, Formatted or Filename.
                string primaryKey = row["RemoveIniFile"] as string;
                Filename fileName = new Filename(row["FileName"] as string, false);
                string dirId = row["DirProperty"] as string;
                string section = row["Section"] as string;
                string key = row["Key"] as string;
                string value = row["Value"] as string;
                // Action is read through the column definition and then cast to IniFileActions; a
                // C# enum cast accepts any integer, so values outside the named members are kept
                // as they are.
                int action = ParseMsiHelper.GetInteger(row, table.Columns["Action"]);
                string component = row["Component_"] as string;

                // Uses the constructor that takes DirProperty, which does not check Value for
                // null, so rows with an empty Value column still load.
                RemoveIniFileRecord record = new RemoveIniFileRecord(new Identifier(primaryKey, false),
                                              fileName,
                                              new Identifier(dirId, false),
                                              new Formatted(section),
                                              new Formatted(key),
                                              new Formatted(value),
                                              (IniFileActions)action,
                                              new Identifier(component, false)) { PersistAction = RecordAction.Ignore };


                // The record is keyed by its own RemoveIniFile identifier, the same value that
                // WriteToMSIDB marks as the key column.
                Add(record.RemoveIniFile, record);
            }
        }
    }

    /// <summary>
    /// One RemoveIniFile row. The identifier, section, key and component are required by both
    /// constructors, while FileName is never checked.
    /// </summary>
    class RemoveIniFileRecord : RecordBase, IRecord
    {
        public Identifier RemoveIniFile { get; set; }

        public Filename FileName { get; set; }

        public Identifier DirProperty { get; set; }

        public Formatted Section { get; set; }

        public Formatted Key { get; set; }

        public Formatted Value { get; set; }

        public IniFileActions Action { get; set; }

        public Identifier Component { get; set; }

        public RemoveIniFileRecord(Identifier iniFile, Filename fileName, Formatted section, Formatted key, Formatted value, IniFileActions action, Identifier component)
        {
            // This constructor also rejects a null value and leaves DirProperty null, which
            // WriteToMSIDB writes as an empty string.
            if (iniFile == null)
                throw new ArgumentNullException("iniFile");

            if (section == null)
                throw new ArgumentNullException("section");

            if (key == null)
                throw new ArgumentNullException("key");

            if (value == null)
                throw new ArgumentNullException("value");

            if (component == null)
                throw new ArgumentNullException("component");

            this.RemoveIniFile = iniFile;
            this.FileName = fileName;
            this.Section = section;
            this.Key = key;
            this.Value = value;
            this.Action = action;
            this.Component = component;
        }

        /// <param name="dirProperty">in MSI-table "Null" for builtin properties, else - property, which user will need to define.</param>
        public RemoveIniFileRecord(Identifier iniFile, Filename fileName, Identifier dirProperty, Formatted section, Formatted key, Formatted value, IniFileActions action, Identifier component)
        {
            // Unlike the first constructor, this one accepts a null value and a null dirProperty.
            if (iniFile == null)
                throw new ArgumentNullException("iniFile");

            if (section == null)
                throw new ArgumentNullException("section");

            if (key == null)
                throw new ArgumentNullException("key");

            if (component == null)
                throw new ArgumentNullException("component");

            this.RemoveIniFile = iniFile;
            this.FileName = fileName;
            this.DirProperty = dirProperty;
            this.Section = section;
            this.Key = key;
            this.Value = value;
            this.Action = action;
            this.Component = component;
        }

        public override string ToString()
        {
            // For example, key "Ini1" with file name "app.ini" gives "Ini1 app.ini".
            return string.Format("{0} {1}", RemoveIniFile, FileName);
        }

        public override string GetString()
        {
            // string.Concat treats null arguments as empty strings, so a null Value adds nothing
            // to the result.
            return string.Concat(FileName, Section, Key, Value);
        }

        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // The columns follow the RemoveIniFile table layout, and only RemoveIniFile is flagged
            // as the key. Null optional strings are written as empty strings, while a null Value
            // is written as a space.
            SqlConstructor[] fields = new SqlConstructor[] {
                                        new SqlConstructor{
                                                     Field = "RemoveIniFile",
                                                     IsKey = true,
                                                     Type ="Str",
                                                     Value = RemoveIniFile.ToString()},
                                        new SqlConstructor{
                                                     Field = "FileName",
                                                     IsKey = false,
                                                     Type ="Str",
                                                     Value = FileName.ToString()},
                                        new SqlConstructor{
                                                     Field = "DirProperty",
                                                     IsKey = false,
                                                     Type ="Str",
                                                     Value = (DirProperty != null) ? DirProperty.ToString() : string.Empty},
                                        new SqlConstructor{
                                                     Field = "Section",
                                                     IsKey = false,
                                                     Type ="Str",
                                                     Value = (Section != null) ? Section.ToString() : string.Empty},
                                        new SqlConstructor{
                                                     Field = "Key",
                                                     IsKey = false,
                                                     Type ="Str",
                                                     Value = (Key != null) ? Key.ToString() : string.Empty},
                                        new SqlConstructor{
                                                     Field = "Value",
                                                     IsKey = false,
                                                     Type ="Str",
                                                     Value = (Value != null) ? Value.ToString() : " "}, //' ' for old installers
                                        new SqlConstructor{
                                                     Field = "Action",
                                                     IsKey = false,
                                                     Type ="Num",
                                                     Value = ((int)Action).ToString(System.Globalization.NumberFormatInfo.InvariantInfo)},
                                        new SqlConstructor{
                                                     Field = "Component_",
                                                     IsKey = false,
                                                     Type ="Str",
                                                     Value = Component != null ? Component.ToString() : string.Empty}};
            // For an MST package the record's PersistAction is passed on to SetData, so rows
            // marked Ignore by Parse are handled differently from added ones; other package types
            // use the overload without it.
            if (DB.PackageType == PackageType.Mst)
                return DataHelper.SetData(hDatabase, "RemoveIniFile", fields, PersistAction);

            return DataHelper.SetData(hDatabase, "RemoveIniFile", fields);
        }
    }
}
