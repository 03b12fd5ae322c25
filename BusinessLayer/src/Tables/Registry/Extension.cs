#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BusinessLayer.Common;
using BusinessLayer.Common.Constants;
using BusinessLayer.Common.Events;
using BusinessLayer.Configurations;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Core;
using BusinessLayer.Tables.Exceptions;
using BusinessLayer.Tables.Factories;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Utils;
using DataLayer;
using GalaSoft.MvvmLight.Messaging;
using MSILayer.ColumnDataTypes;
using MsiDataModel;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MsiDllWrapper;

#endregion

namespace BusinessLayer.Tables.Registry
{
    /// <summary>
    /// Builds the rows of the MSI Extension table, which are keyed by extension and component.
    /// Parse loads them from an existing package and marks them NA. Fill then syncs those rows with
    /// the registry records and derives new rows from extension keys under ClassesRoot.
    /// </summary>
    internal class Extension : TableBase<ExtensionKey, ExtensionRecord, ExtensionIdentifierFactory>, IFillable,
        IParseMsiStrategy
    {
        public override string TableName
        {
            get { return "Extension"; }
        }

        /// <summary>
        /// Runs in this order: the profile flag check, then the UpdateRegistry pass over parsed
        /// rows, then the AddRegistry pass that turns registry records into new rows.
        /// </summary>
        public void Fill()
        {
            Stopwatch performanceStopwatch = new Stopwatch();

            Logger.Log(LogLevel.Performance,
                PerfomanceTag.GetStartTag("[FillTable]", "Table: " + TableName));
            Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Info,
                "Processing data for the " + TableName +
                " table"));
            performanceStopwatch.Start();


            if (!ProfileConfiguration.CurrentProfile.IsFillExtension)
                return;

            // Runs before the add pass, so that registry values absorbed into parsed rows are
            // already flagged ToRemove and are filtered out below.
            if (DB.IsOptionApplied(TransformUpdate.UpdateRegistry))
                UpdateExtensions();

            if (!DB.IsOptionApplied(TransformUpdate.AddRegistry))
                return;

            // The key path prefix of the default registry component; records belonging to that
            // component are excluded by the filter below.
            var defReg = DB.Registry.GetDefaultRegistry();

            // Selects live added ClassesRoot records whose key begins with a dot. Components whose
            // key path starts with the default registry prefix, and components whose name ends in
            // "_files" (in any case), are skipped.
            foreach (RegistryRecord record in
                DB.Registry.Values.Where(
                    record =>
                        record.Root == RegistryRoots.ClassesRoot &&
                        record.PersistAction == RecordAction.Add && !record.ToRemove &&
                        record.Key.ToString().StartsWith(".") &&
                        !DB.Component[record.Component_].KeyPath.ToString()
                            .StartsWith(defReg) /*El registro no es del componente del defaulreg*/&&
                        !record.Component_.ToString().ToLower().EndsWith("_files")))
            {
                // Derives the bare extension from the key, for example ".txt\shell\open" becomes
                // "txt\shell\open" and is then cut at the first backslash to "txt".
                string extension = record.Key.ToString().Substring(1);

                if (extension.Contains("\\"))
                {
                    extension = extension.Substring(0, extension.IndexOf("\\", StringComparison.Ordinal));
                }

                // Without an HKLM component, the record's own component is used unless its key
                // path lies under RegistryBase.DefaultRegistry.
                if (record.HKLM_component == null)
                {
                    if (!DB.Component[record.Component_].KeyPath.ToString().StartsWith(RegistryBase.DefaultRegistry))
                    {
                        AddRecord(extension, record.Component_);
                    }
                    else
                    {
                        Identifier id = null;
                        // In the default registry case a row is added only when GetHklmComponent
                        // reports success and fills id; otherwise no row is created.
                        if (DB.Registry.GetHklmComponent(ref id))
                        {
                            AddRecord(extension, id);
                        }
                    }
                }
                else
                {
                    AddRecord(extension, record.HKLM_component);
                }
            }

            performanceStopwatch.Stop();

            Logger.Log(LogLevel.Performance,
                PerfomanceTag.GetCompletedTag("[FillTable]", performanceStopwatch.Elapsed,
                    "Table: " + TableName));
        }

        /// <summary>
        /// Adds a row for ext and component, taking its ProgId and MIME from the registry values on
        /// the extension key. Any failure is logged as an error event, not rethrown.
        /// </summary>
        public void AddRecord(string ext, Identifier component)
        {
            try
            {
                // A pair that already has a row is left untouched, so repeated registry records
                // for the same extension add nothing.
                if (ContainsKey(new ExtensionKey(ext, component)))
                    return;

                // Both stay empty when the registry has no matching value, and the row is then
                // written with empty ProgId_ or MIME_.
                string foundProgId = string.Empty;
                string foundMime = string.Empty;

                foreach (var pair in DB.Registry)
                {
                    if (pair.Value.Root != RegistryRoots.ClassesRoot) continue;

                    var key = pair.Value.Key.ToString();
                    // Only values set directly on the extension key are read; subkeys and longer
                    // extensions such as ".txt2" for "txt" are skipped.
                    if (!key.Equals("." + ext)) continue;

                    var name = pair.Value.Name.ToString();
                    var value = pair.Value.Value.ToString();

                    // An unnamed value with non-empty data is the key's default value and is taken
                    // as the ProgId.
                    if (string.Equals(key, "." + ext, StringComparison.OrdinalIgnoreCase) &&
                        string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value))
                    {
                        // found progId
                        foundProgId = value;
                        // The consumed registry value is flagged for removal so that it is not
                        // also written as a plain Registry row.
                        DB.Registry[pair.Key].ToRemove = true;
                        // The scan goes on until the content type value has also been seen, and
                        // stops once both are found.
                        if (string.IsNullOrEmpty(foundMime)) continue;
                        break;
                    }

                    // For example, a value named "Content Type" with data "text/plain" on ".txt"
                    // gives MIME "text/plain".
                    if (name.Equals("content type", StringComparison.InvariantCultureIgnoreCase))
                    {
                        foundMime = value;
                        DB.Registry[pair.Key].ToRemove = true;
                        if (!string.IsNullOrEmpty(foundProgId)) break;
                    }

                }//End foreach


                // Compared against a new empty identifier; the row is added only when the lookup
                // returned something different.
                Identifier featureIdentifier = FeatureIdentifier(component);
                if (featureIdentifier !=
                    new Identifier(string.Empty, false))
                    AddRecord(ext, component, foundProgId, foundMime, featureIdentifier);
            }
            catch (Exception e)
            {
                // The message carries the extension so the failing entry can be identified in the
                // log.
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error,
                    $"{e.Message}\n{ext}\n{e.StackTrace}\n"));
            }
        }

        /// <summary>
        /// Returns the feature of the first FeatureComponent entry, in enumeration order, whose
        /// component equals the given one. It returns an empty identifier when there is none.
        /// </summary>
        public Identifier FeatureIdentifier(Identifier component)
        {
            Identifier indFeature = new Identifier(string.Empty, false);
            foreach (var pair in DB.FeatureComponent)
            {
                if (pair.Value.Component != component) continue;

                indFeature = pair.Value.Feature;
                break;
            }
            return indFeature;
        }

        /// <summary>
        /// Loads the package's existing Extension rows into this table.
        /// </summary>
        public void Parse(MsiParsed msi)
        {
            // A package without an Extension table leaves this table empty.
            MsiTable table = msi.Msi.GetTable("extension");

            //The .msi does not has this table
            if (table == null)
                return;

            foreach (MsiRow row in table.Rows)
            {
                string extension, component, progId, mime, feature;

                // A missing column surfaces as KeyNotFoundException from the row indexer. It is
                // rethrown as MsiColumnNotFoundException naming the file and table.
                try
                {
                    extension = row["Extension"] as string;
                    component = row["Component_"] as string;
                    progId = row["ProgId_"] as string;
                    mime = row["MIME_"] as string;
                    feature = row["Feature_"] as string;
                }
                catch (KeyNotFoundException knfEx)
                {
                    throw new MsiColumnNotFoundException(msi.Msi.FileName,
                        "Extension", string.Empty,
                        "Table Extension does not contains all necessary columns.", knfEx);
                }


                // Null ProgId_, MIME_ and Feature_ cells become empty strings, so the stored row
                // never holds null for them.
                var record = AddRecord(extension, new Identifier(component, false), progId ?? string.Empty,
                    mime ?? string.Empty, new Identifier(feature ?? string.Empty, false));
                // NA marks the row as already present in the package; UpdateExtensions later
                // selects exactly these rows.
                record.PersistAction = RecordAction.NA;
            }
        }

        /// <summary>
        /// Creates or overwrites the row for the extension and component pair and returns it so the
        /// caller can set its PersistAction.
        /// </summary>
        private ExtensionRecord AddRecord(string ext, Identifier component, string progId, string mime, Identifier feature)
        {
            ExtensionKey key = new ExtensionKey(ext, component);

            //Matching with same ProgId record on DataBase to assign the ProgId_ value
            var inDb = Values.FirstOrDefault(existing => existing.ProgId_.Equals(progId, StringComparison.InvariantCultureIgnoreCase));
            // Adopts the casing of an existing row's ProgId, for example "txtfile" becomes
            // "TxtFile" when such a row exists.
            if (inDb != null)
                progId = inDb.ProgId_;

            ExtensionRecord record = new ExtensionRecord(new Identifier(ext, false), ext, component, progId, mime, feature);
            // The indexer replaces any existing row with the same key.
            this[key] = record;
            return record;
        }

        /// <summary>
        /// Reconciles rows parsed from the package with the current registry, updating their ProgId
        /// or MIME and absorbing the matching registry values.
        /// </summary>
        private void UpdateExtensions()
        {
            foreach (
                ExtensionRecord rec in
                    DB.Extension.Values.Where(item => item.PersistAction == RecordAction.NA))
            {
                string ext = rec.Extension;

                // The prefix match also admits subkeys and longer extensions such as ".txt2" for
                // "txt". The exact-key checks in UpdateExtensionRecord filter these out.
                foreach (RegistryRecord registryRecord in
                    DB.Registry.Values.Where(
                        item =>
                            item.Key.ToString().StartsWith("." + ext, StringComparison.InvariantCultureIgnoreCase)))
                {
                    if (UpdateExtensionRecord(rec, registryRecord))
                    {
                        // Only values that matched the row's key are removed; nonmatching
                        // candidates stay in the Registry table.
                        DB.Registry[registryRecord.Registry].ToRemove = true;
                    }
                }
            }
        }

        /// <summary>
        /// Short-circuits: a value recognised as the ProgId is not tested as MIME. The two tests
        /// need an empty and a non-empty name, so at most one can match.
        /// </summary>
        private bool UpdateExtensionRecord(ExtensionRecord extensionRecord, RegistryRecord registryRecord)
        {
            return UpdateExtensionProgId(extensionRecord, registryRecord) ||
                   UpdateExtensionMime(extensionRecord, registryRecord);
        }

        /// <summary>
        /// Matches the unnamed default value on the exact extension key, compared without regard to
        /// case.
        /// </summary>
        private bool UpdateExtensionProgId(ExtensionRecord extensionRecord, RegistryRecord registryRecord)
        {
            if (registryRecord.Key.ToString().Equals("." + extensionRecord.Extension,
                    StringComparison.InvariantCultureIgnoreCase) && string.IsNullOrEmpty(registryRecord.Name.ToString()))
            {
                // The ordinal, case-sensitive comparison means that a change only in casing also
                // marks the row for update.
                if (!registryRecord.Value.ToString().Equals(extensionRecord.ProgId_))
                {
                    extensionRecord.PersistAction = RecordAction.Update;
                    extensionRecord.ProgId_ = registryRecord.Value.ToString();
                }
                // Returns true even when the value is unchanged, so the registry value is still
                // absorbed into this row.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Matches the value named "Content Type" in any case on the exact extension key and syncs
        /// MIME_ from it.
        /// </summary>
        private bool UpdateExtensionMime(ExtensionRecord extensionRecord, RegistryRecord registryRecord)
        {
            if (registryRecord.Key.ToString().Equals("." + extensionRecord.Extension,
                    StringComparison.InvariantCultureIgnoreCase) &&
                !string.IsNullOrEmpty(registryRecord.Name.ToString()) &&
                registryRecord.Name.ToString().Equals("Content Type", StringComparison.InvariantCultureIgnoreCase))
            {
                if (!registryRecord.Value.ToString().Equals(extensionRecord.MIME_))
                {
                    extensionRecord.PersistAction = RecordAction.Update;
                    extensionRecord.MIME_ = registryRecord.Value.ToString();
                }
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// One Extension table row. The first identifier is the record's own identity; Extension and
    /// Component_ form the database key.
    /// </summary>
    internal class ExtensionRecord : RecordBase, IRecord
    {
        public ExtensionRecord(Identifier ___Extension, string _Extension, Identifier _Component_, string _ProgId,
            string _MIME_, Identifier _Feature_)
        {
            // Extension, Component_ and Feature_ must not be null. ProgId and MIME may be null,
            // and the first identifier is not checked.
            if (_Extension == null)
                throw new ArgumentNullException("Extension");

            if (_Component_ == null)
                throw new ArgumentNullException("Component_");

            if (_Feature_ == null)
                throw new ArgumentNullException("Feature_");

            this.__Extension = ___Extension;
            this.Extension = _Extension;
            this.Component_ = _Component_;
            this.ProgId_ = _ProgId;
            this.MIME_ = _MIME_;
            this.Feature_ = _Feature_;
        }

        [NotNullable]
        public Identifier __Extension { get; set; }

        [NotNullable]
        public string Extension { get; set; }

        [NotNullable]
        public Identifier Component_ { get; set; }

        public string ProgId_ { get; set; }

        public string MIME_ { get; set; }

        [NotNullable]
        public Identifier Feature_ { get; set; }

        /// <summary>
        /// Concatenates the extension, ProgId and MIME with no separator.
        /// </summary>
        public override string GetString()
        {
            return Extension + ProgId_ + MIME_;
        }

        /// <summary>
        /// Writes the row through DataHelper.SetData with all five columns as strings, keyed on
        /// Extension and Component_.
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {

            DataLayer.DataHelper.SqlConstructor[] cd = new[]
            {
                new DataLayer.DataHelper.SqlConstructor
                {
                    Field = "Extension",
                    IsKey = true,
                    Type = "Str",
                    Value = Extension
                },
                new DataLayer.DataHelper.SqlConstructor
                {
                    Field = "Component_",
                    IsKey = true,
                    Type = "Str",
                    Value = Component_.ToString()
                },
                new DataLayer.DataHelper.SqlConstructor
                {
                    Field = "ProgId_",
                    IsKey = false,
                    Type = "Str",
                    Value = ProgId_
                },
                new DataLayer.DataHelper.SqlConstructor
                {
                    Field = "MIME_",
                    IsKey = false,
                    Type = "Str",
                    Value = MIME_
                },
                new DataLayer.DataHelper.SqlConstructor
                {
                    Field = "Feature_",
                    IsKey = false,
                    Type = "Str",
                    Value = Feature_.ToString()
                }
            };

            // For a transform package the record's PersistAction is passed along so the change is
            // applied as that action. Other package types write the row without it.
            if (DB.PackageType == PackageType.Mst)
                return DataLayer.DataHelper.SetData(hDatabase, "Extension", cd, PersistAction);

            return DataLayer.DataHelper.SetData(hDatabase, "Extension", cd);
        }
    }
}
