/*
 * Opens a Windows Installer package read-only, optionally applies a transform, and opens a session
 * on it so callers can run the UI sequence and then read the resulting state. The constructor
 * validates the paths and builds the database and session that every other method shares through
 * _session, and Dispose closes both. Callers set properties with AddCommandlineProperties before
 * walking GetUiSequence, asking NeedToExecuteSequenceItem about each item and calling DoAction on
 * it, so that conditions see those values. Most table-reading methods first check that their table
 * exists and return an empty list, null or false when it does not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Deployment.WindowsInstaller;
using MsiDataModel;
using ZetaLongPaths;

namespace BusinessLayer.Tailoring
{
    internal class MsiPackage : IDisposable
    {
        /// <summary>
        /// Owned by this instance and kept open for as long as _session, which is opened on it;
        /// Dispose closes it after the session.
        /// </summary>
        private readonly Database _tempDatabase;
        private readonly Session _session;

        /// <summary>
        /// A null or empty mstFilePath means no transform. A non-empty path that does not exist
        /// throws before anything is opened, so a failed check leaves nothing to dispose.
        /// </summary>
        public MsiPackage(string msiPath, string mstFilePath)
        {
            if (!ZlpIOHelper.FileExists(msiPath))
                throw new ArgumentException("Target Msi file is missing!");
            if (!string.IsNullOrEmpty(mstFilePath) && !ZlpIOHelper.FileExists(mstFilePath))
                throw new ArgumentException("Target Mst file is missing!");
            
            // Sets the Windows Installer UI level for the whole process, so actions run later
            // through DoAction can show full dialogs.
            Installer.SetInternalUI(InstallUIOptions.Full);
            _tempDatabase = new Database(msiPath, DatabaseOpenMode.ReadOnly);
            if (!string.IsNullOrEmpty(mstFilePath))
            {
                // The transform is applied before OpenPackage, so the session and every later
                // query see the transformed tables.
                _tempDatabase.ApplyTransform(mstFilePath);
            }
            _session = Installer.OpenPackage(_tempDatabase, false);
        }

        /// <summary>
        /// Each pair is written into the session in enumeration order, so a repeated key keeps its
        /// last value; call this before evaluating conditions so they see these values.
        /// </summary>
        public void AddCommandlineProperties(IEnumerable<KeyValuePair<string, string>> arguments)
        {
            arguments.ToList().ForEach(arg => _session[arg.Key] = arg.Value);
        }

        public List<SequenceItem> GetUiSequence()
        {
            if (!_session.Database.Tables.Contains("InstallUISequence"))
                return new List<SequenceItem>();

            // Sorting by Sequence gives the order in which the UI actions are to run.
            using (var view = _session.Database.OpenView("SELECT * FROM `InstallUISequence` ORDER BY `Sequence`"))
            {
                view.Execute();
                // A null or non-numeric Sequence parses as 0 and is dropped by the filter below,
                // as are negative values such as -1, so only positively sequenced actions are
                // returned.
                return view.Select(x => new SequenceItem
                {
                    Action = x["Action"].ToString(),
                    Condition = x["Condition"].ToString(),
                    Sequence = int.TryParse(x["Sequence"]?.ToString(), out int sequence) ? sequence : 0
                }).Where(x => x.Sequence > 0).ToList();
            }
        }

        /// <summary>
        /// Returns false for ExecuteAction, the standard action that runs the execute sequence, so
        /// stepping through the UI sequence stays in the UI phase. An empty condition means always
        /// run; otherwise the condition is evaluated against the current session state, including
        /// properties set earlier.
        /// </summary>
        public bool NeedToExecuteSequenceItem(SequenceItem sequenceItem)
        {
            if (sequenceItem == null)
                throw new ArgumentNullException("sequenceItem");
            if (sequenceItem.Action == "ExecuteAction")
                return false;
            if (string.IsNullOrWhiteSpace(sequenceItem.Condition))
                return true;
            return _session.EvaluateCondition(sequenceItem.Condition);
        }

        public void DoAction(SequenceItem sequenceItem)
        {
            if (sequenceItem == null)
                throw new ArgumentNullException("sequenceItem");
            // Runs the named action in the session; its effects on properties and feature states
            // are what the later Get methods read.
            _session.DoAction(sequenceItem.Action);
        }

        /// <summary>
        /// Scans _Property row by row and returns the value of the first row whose name matches
        /// INSTALLLEVEL ignoring case, converted to int. A non-numeric value makes Convert.ToInt32
        /// throw; null is returned when the table or the row is absent.
        /// </summary>
        public int? GetInstallLevel()
        {
            if (!_session.Database.Tables.Contains("_Property"))
                return null;
            
            using (var view = _session.Database.OpenView("SELECT * FROM `_Property`"))
            {
                view.Execute();
                foreach (var record in view)
                {
                    // Record fields are 1-based, so field 1 is the name and field 2 the value.
                    string property = record[1].ToString();
                    string value = record[2].ToString();
                    if (property.Equals("INSTALLLEVEL", StringComparison.OrdinalIgnoreCase))
                        return Convert.ToInt32(value);
                }
            }
            return null;
        }

        /// <summary>
        /// Reads name and value pairs from the Property table as stored in the database, whereas
        /// GetRuntimeProperties reads _Property.
        /// </summary>
        public List<CapturedPropertyItem> GetProperties()
        {
            if (!_session.Database.Tables.Contains("Property"))
                return new List<CapturedPropertyItem>();

            using (var view = _session.Database.OpenView("SELECT * FROM `Property`"))
            {
                view.Execute();

                return view.Select(record =>
                {
                    string property = record[1].ToString();
                    string value = record[2].ToString();
                    return new CapturedPropertyItem { Property = property, Value = value };
                }).ToList();
            }
        }

        /// <summary>
        /// Returns true when the LaunchCondition table exists and has at least one row; the
        /// conditions themselves are not evaluated here.
        /// </summary>
        public bool CheckLaunchConditions()
        {
            if (!_session.Database.Tables.Contains("LaunchCondition"))
                return false;

            using (var view = _session.Database.OpenView("SELECT * FROM `LaunchCondition`"))
            {
                view.Execute();
                return view.Any();
            }
        }

        public List<CapturedPropertyItem> GetRuntimeProperties()
        {
            if (!_session.Database.Tables.Contains("_Property"))
                return new List<CapturedPropertyItem>();

            using (var view = _session.Database.OpenView("SELECT * FROM `_Property`"))
            {
                view.Execute();

                return view.Select(record =>
                {
                    string property = record[1].ToString(); 
                    string value = record[2].ToString();
                    return new CapturedPropertyItem {Property = property, Value = value};
                }).ToList();
            }
        }

        /// <summary>
        /// Returns the session's own feature collection instead of querying a table, so no
        /// existence check is made.
        /// </summary>
        public ICollection<FeatureInfo> GetFeaturesFromSession() => _session.Features;

        public List<CapturedFeatureItem> GetFeatures()
        {
            if (!_session.Database.Tables.Contains("Feature"))
                return new List<CapturedFeatureItem>();

            List<CapturedFeatureItem> result = new List<CapturedFeatureItem>();

            using (var view = _session.Database.OpenView("SELECT * FROM `Feature`"))
            {
                view.Execute();
                
                foreach (var record in view)
                {
                    // Fields 1 to 8 are read in every case; Level and Attributes go through
                    // Convert.ToInt32, which throws on non-numeric text.
                    CapturedFeatureItem item = new CapturedFeatureItem
                    {
                        Feature = record[1].ToString(),
                        Parent = record[2]?.ToString() ?? string.Empty,
                        Title = record[3].ToString() ?? string.Empty,
                        Descritpion = record[4]?.ToString() ?? string.Empty,
                        Display = record[5]?.ToString() ?? string.Empty,
                        Level = Convert.ToInt32(record[6].ToString()),
                        Directory = record[7]?.ToString() ?? string.Empty,
                        Attributes = Convert.ToInt32(record[8].ToString()),
                    };

                    // Fields 9 to 17 are read only when the view has that many columns and the
                    // field is not null. For example, an 8-column view leaves RuntimeLevel,
                    // RuntimeAttributes and Select unset, sets the six string fields from Action
                    // to DefaultSelect to empty strings and records ColumnsCount as 8.
                    if (view.Columns.Count >= 9 && record[9] != null)
                        item.RuntimeLevel = Convert.ToInt32(record[9].ToString());
                    if (view.Columns.Count >= 10 && record[10] != null)
                        item.RuntimeAttributes = Convert.ToInt32(record[10].ToString());
                    if (view.Columns.Count >= 11 && record[11] != null)
                        item.Select = Convert.ToInt32(record[11]);
                    item.Action = view.Columns.Count >= 12 && record[12] != null ? record[12].ToString() : string.Empty;
                    item.ActionRequested = view.Columns.Count >= 13 && record[13] != null ? record[13].ToString() : string.Empty;
                    item.Installed = view.Columns.Count >= 14 && record[14] != null ? record[14].ToString() : string.Empty;
                    item.Handle = view.Columns.Count >= 15 && record[15] != null ? record[15].ToString() : string.Empty;
                    item.RuntimeFlags = view.Columns.Count >= 16 && record[16] != null ? record[16].ToString() : string.Empty;
                    item.DefaultSelect = view.Columns.Count >= 17 && record[17] != null ? record[17].ToString() : string.Empty;
                    item.ColumnsCount = view.Columns.Count();

                    result.Add(item);
                }
            }
            return result;
        }

        public List<CapturedDirectoryItem> GetDirectories()
        {
            if (!_session.Database.Tables.Contains("Directory"))
                return new List<CapturedDirectoryItem>();

            using (var view = _session.Database.OpenView("SELECT * FROM `Directory`"))
            {
                view.Execute();
                return view.Select(record =>
                {
                    string directory = record["Directory"].ToString();
                    string directoryParent = record["Directory_Parent"].ToString();
                    string defaultDir = record["DefaultDir"].ToString();
                    // For example, a record with 6 fields gets three empty strings, and one with 8
                    // fields gets values for 7 and 8 and an empty string for 9.
                    string fieldNumber7 = string.Empty;
                    string fieldNumber8 = string.Empty;
                    string fieldNumber9 = string.Empty;
                    // When there are more than three fields, positions 7, 8 and 9 are read
                    // when present. A null field becomes an empty string.
                    if (record.FieldCount > 3)
                    {
                        fieldNumber7 = record.FieldCount >= 7 ? (record[7] ?? string.Empty).ToString() : string.Empty;
                        fieldNumber8 = record.FieldCount >= 8 ? (record[8] ?? string.Empty).ToString() : string.Empty;
                        fieldNumber9 = record.FieldCount >= 9 ? (record[9] ?? string.Empty).ToString() : string.Empty;
                    }

                    return new CapturedDirectoryItem
                    {
                        Directory = directory,
                        Parent = directoryParent,
                        DefaultDir = defaultDir,
                        FieldNumber8 = fieldNumber8,
                        FieldNumber9 = fieldNumber9,
                        FieldNumber7 = fieldNumber7
                    };
                }).ToList();
            }
        }

        /// <summary>
        /// Lists the name of every table in the session's database, in the order the Tables
        /// collection yields them.
        /// </summary>
        public List<string> GetTables()
        {
            List<string> tableNames = new List<string>();
            tableNames.AddRange(_session.Database.Tables.ToList().Select(table => table.Name));
            return tableNames;
        }

        /// <summary>
        /// Returns the Property value of each Control row, skipping empty ones; duplicates are
        /// kept.
        /// </summary>
        public List<string> GetControlsProperties()
        {
            if (!_session.Database.Tables.Contains("Control"))
                return new List<string>();

            using (var view = _session.Database.OpenView("SELECT * FROM `Control`"))
            {
                view.Execute();
                return view
                    .Select(record => record["Property"].ToString())
                    .Where(propertyName => !string.IsNullOrEmpty(propertyName))
                    .ToList();
            }
        }

        /// <summary>
        /// The session is closed and disposed before the database it was opened on.
        /// </summary>
        public void Dispose()
        {
            _session.Close();
            _session.Dispose();
            _tempDatabase.Close();
            _tempDatabase.Dispose();
        }
    }
}
