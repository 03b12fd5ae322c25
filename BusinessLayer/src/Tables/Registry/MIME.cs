/*
 * Builds the MIME table from captured HKCR values under "MIME\Database\Content Type\" and from the
 * MIME table of an existing database. Fill takes each such value named "Extension" and derives the
 * content type from its key. It keeps the entry only if the extension is already a key of
 * DB.Extension, so Extension rows must be filled or parsed first or nothing is added. Fill then
 * passes the content type to AddRecord, which reads a sibling CLSID value and adds or updates a
 * row depending on the AddRegistry and UpdateRegistry options. Registry values consumed this way
 * are flagged ToRemove. ExtensionFKCheck then keeps MIME_ values of non-NA Extension rows
 * consistent with the MIME rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BusinessLayer.Common;
using BusinessLayer.Common.Constants;
using BusinessLayer.Common.Events;
using BusinessLayer.Configurations;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Exceptions;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Utils;
using DataLayer;
using GalaSoft.MvvmLight.Messaging;
using MSILayer.ColumnDataTypes;
using MsiDataModel;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.Tables.Registry
{
    /// <summary>
    /// MIME table keyed by content type, built from HKCR "MIME\Database\Content Type\&lt;type&gt;"
    /// entries whose Extension value names an extension already in the Extension table.
    /// </summary>
    internal class MIME : IdentifierTable<MIMERecord>, IFillable, IParseMsiStrategy
    {
        public override string TableName
        {
            get { return "MIME"; }
        }

        public void Fill()
        {
            Stopwatch performanceStopwatch = new Stopwatch();

            Logger.Log(LogLevel.Performance,
                PerfomanceTag.GetStartTag("[FillTable]", "Table: " + TableName));
            Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Info,
                "Processing data for the " + TableName +
                " table"));
            performanceStopwatch.Start();

            // Returning here skips the closing performance log, so a start tag can be logged with
            // no completed tag.
            if (!ProfileConfiguration.CurrentProfile.IsFillMIME)
                return;

            // Key and name are lowercased first, so the path and the "extension" name both match
            // in any case; the query is lazy and is evaluated by the foreach below.
            var mimeRecords =
                DB.Registry.Values.Where(
                    record =>
                    {
                        string key = record.Key.ToString().ToLower();
                        string name = record.Name.ToString().ToLower();
                        return record.Root == RegistryRoots.ClassesRoot && key.StartsWith(@"mime\database\content type\") &&
                               name.Equals("extension", StringComparison.InvariantCultureIgnoreCase);
                    });
            foreach (RegistryRecord record in mimeRecords)
            {
                string extension;
                string uncheckedKey = record.Key.ToString();
                string uncheckedName = record.Name.ToString();

                // A name of length one or less is skipped.
                if (string.IsNullOrEmpty(uncheckedName) || uncheckedName.Length <= 1 || record.Value == null)
                    continue;

                // Every leading dot is trimmed, e.g. ".txt" and "..txt" both give "txt".
                extension = record.Value.ToString().TrimStart('.');

                // A value made only of dots, such as ".", becomes empty and is skipped.
                if (string.IsNullOrEmpty(extension))
                    continue;

                // A content type is only added for an extension already in the Extension table,
                // using that table's casing, e.g. ".TXT" becomes "txt" if stored so.
                ExtensionKey extensionKey = DB.Extension.Keys.FirstOrDefault(key => key.Extension.Equals(extension, StringComparison.InvariantCultureIgnoreCase));
                if (extensionKey == null) continue;

                extension = extensionKey.Extension;

                // The content type is the key's remainder after the database path, lowercased and
                // cut at the next subkey, e.g. "MIME\Database\Content Type\text\plain" yields
                // "text" here.
                string mime = uncheckedKey.ToLower().Replace(@"mime\database\content type\", string.Empty);

                if (mime.Contains("\\"))
                {
                    mime = mime.Substring(0,
                        mime.IndexOf("\\", StringComparison.Ordinal));
                }

                // The registry value is only flagged for removal when the row was handled without
                // error and a MIME row was written for it.
                if (!string.IsNullOrEmpty(mime) && AddRecord(mime, extension) &&
                    ((ContainsKey(new Identifier(mime, true)) && DB.IsOptionApplied(TransformUpdate.UpdateRegistry)) ||
                     DB.IsOptionApplied(TransformUpdate.AddRegistry)))
                    record.ToRemove = true;

            }

            performanceStopwatch.Stop();

            Logger.Log(LogLevel.Performance,
                PerfomanceTag.GetCompletedTag("[FillTable]", performanceStopwatch.Elapsed,
                    "Table: " + TableName));
        }

        /// <summary>
        /// Returns true even when the extension is empty and nothing is added; false only after a
        /// logged exception.
        /// </summary>
        public bool AddRecord(string mime, string extension)
        {
            try
            {
                // Stays empty when no CLSID value exists for the content type, and the row is then
                // written with an empty CLSID.
                string clsid = string.Empty;
                // The key must equal the content-type path exactly, so a CLSID value stored under
                // a deeper subkey is not found; Fill already passes a lowercased content type, so
                // the ToLower here only matters for other callers.
                RegistryRecord record = DB.Registry.Values.FirstOrDefault(
                    item =>
                    {
                        string key = item.Key.ToString().ToLower();
                        string name = item.Name.ToString().ToLower();
                        return item.Root == RegistryRoots.ClassesRoot &&
                               key.Equals(@"mime\database\content type\" + mime.ToLower()) &&
                               name.Equals("clsid");
                    });

                // The CLSID is uppercased, e.g. "{ab12...}" becomes "{AB12...}".
                if (record != null && record.Value != null)
                    clsid = record.Value.ToString().ToUpper();

                // With an empty extension nothing is added or flagged, but the method still
                // reports success.
                if (!string.IsNullOrEmpty(extension))
                {
                    var indMime = new Identifier(mime, true);

                    // With an update transform an existing content type is overwritten in place;
                    // otherwise a new row is added only when adding is allowed.
                    if (ContainsKey(indMime) && DB.IsOptionApplied(TransformUpdate.UpdateRegistry))
                    {
                        // Only Extension_ and CLSID are replaced; the stored ContentType keeps its
                        // casing from the parsed row.
                        this[indMime].Extension_ = extension;
                        this[indMime].CLSID = clsid;
                        this[indMime].PersistAction = RecordAction.Update;
                    }
                    else if (DB.IsOptionApplied(TransformUpdate.AddRegistry))
                        AddRecord(mime, extension, clsid);

                    // The CLSID value is removed under the same option test Fill applies to the
                    // Extension value, so with neither option applied both registry values stay as
                    // plain registry entries.
                    if (record != null && ((ContainsKey(indMime) && DB.IsOptionApplied(TransformUpdate.UpdateRegistry)) ||
                                           DB.IsOptionApplied(TransformUpdate.AddRegistry)))
                        record.ToRemove = true;
                }
                return true;
            }
            catch (Exception e)
            {
                // The content type goes into the log message, and the false return keeps Fill from
                // flagging the Extension value.
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error,
                    string.Format("{0}\n{1}\n{2}\n", e.Message, mime, e.StackTrace)));
                return false;
            }
        }

        /// <summary>
        /// Makes every new or changed Extension row with a MIME_ value have a matching MIME row,
        /// creating one if absent, and fills an empty MIME_ from a MIME row naming the same
        /// extension.
        /// </summary>
        public void ExtensionFKCheck()
        {
            // Both variables are reassigned at the top of every iteration, so nothing carries over
            // between Extension rows.
            string mimeString = string.Empty;
            string extension = string.Empty;

            // Rows marked NA, as Parse does for rows loaded from an existing database, are not
            // checked.
            foreach (ExtensionRecord element in DB.Extension.Values.Where(item => item.PersistAction != RecordAction.NA))
            {
                // A MIME_ holding only whitespace is treated as empty and takes the fill-from-MIME
                // branch below.
                mimeString = element.MIME_.Trim();
                extension = element.Extension;

                // This identifier is also the key of any MIME row created at the end of this
                // iteration.
                Identifier indMime = new Identifier(mimeString, false);
                bool itExists = false;

                if (!string.IsNullOrEmpty(mimeString))
                {
                    // string.CompareTo is culture-sensitive and case-sensitive, so "Text/Plain"
                    // does not match a stored "text/plain" and would lead to a second row.
                    foreach (
                        MIMERecord record in Values.Where(record => record.ContentType.CompareTo(mimeString) == 0))
                    {
                        // Any match counts as existing, which alone prevents a new row from being
                        // created below.
                        itExists = true;
                        string ext = record.ContentType;

                        if (ext.CompareTo(mimeString) == 0)
                            break;

                        if (string.IsNullOrEmpty(ext))
                        {
                            this[indMime].ContentType = mimeString;
                        }
                        else
                        {
                            Identifier indExt = new Identifier(ext, false);
                            ext = DB.Extension.Values.First(item => item.__Extension == indExt).MIME_;
                            Identifier indExtMime = new Identifier(ext, false);

                            if (ext.CompareTo(mimeString) == 0 || !ContainsKey(indExtMime))
                                break;

                            this[indMime].ContentType = mimeString;
                        }
                        break;
                    }
                }
                else
                {
                    // The first MIME row naming this extension decides the outcome; if its
                    // ContentType is empty, MIME_ stays empty even when a later row has a value.
                    foreach (MIMERecord record in Values.Where(record => record.Extension_.CompareTo(extension) == 0))
                    {
                        string mime = record.ContentType;

                        if (string.IsNullOrEmpty(mime))
                            break;
                        // The target is found as the first Extension row whose __Extension equals
                        // this row's identifier, not necessarily the element itself.
                        DB.Extension.Values.First(item => item.__Extension == element.__Extension).MIME_ = mime;
                        break;
                    }
                }

                // A MIME row is created only when the content type is not found and both content
                // type and extension are non-empty.
                if (itExists || string.IsNullOrEmpty(mimeString) || string.IsNullOrEmpty(extension))
                    continue;

                // E.g. an Extension row "txt" with MIME_ "text/plain" and no matching MIME row
                // yields ContentType "text/plain", Extension_ "txt" and an empty CLSID.
                MIMERecord tmpMIME = new MIMERecord(indMime, mimeString, extension, string.Empty);
                this[indMime] = tmpMIME;
            }
        }

        public void Parse(MsiParsed msi)
        {
            // The table is requested by its lowercase name, and a database without it contributes
            // no rows.
            MsiTable table = msi.Msi.GetTable("mime");

            //The .msi does not has this table
            if (table == null)
                return;

            foreach (MsiRow row in table.Rows)
            {
                string contentType, extension, clsid;

                try
                {
                    // A missing column throws KeyNotFoundException, which is rethrown below as a
                    // column-not-found error naming the file.
                    contentType = row["ContentType"] as string;
                    extension = row["Extension_"] as string;
                    clsid = row["CLSID"] as string;
                }
                catch (KeyNotFoundException knfEx)
                {
                    var builderTable = "MIME";
                    throw new MsiColumnNotFoundException(msi.Msi.FileName,
                        builderTable, string.Empty,
                        $@"Table {builderTable} does not contains all necessary columns.", knfEx);
                }

                // Parsed rows are marked NA so they are not rewritten unless later changed.
                var indContent = new Identifier(contentType, true);

                MIMERecord record = new MIMERecord(indContent, contentType, extension, clsid) { PersistAction = RecordAction.NA };

                // Rows with the same content type identifier overwrite each other, so the last one
                // read is kept.
                this[indContent] = record;
            }
        }

        /// <summary>
        /// Any row already stored under the same identifier is replaced rather than merged.
        /// </summary>
        private void AddRecord(string mime, string extension, string clsid)
        {
            Identifier indContentType = new Identifier(mime, false);

            MIMERecord record = new MIMERecord(indContentType, mime, extension, clsid);
            this[indContentType] = record;
        }
    }

    internal class MIMERecord : RecordBase, IRecord
    {
        /// <summary>
        /// ContentType and Extension_ must be non-null or construction throws; CLSID may be null.
        /// </summary>
        public MIMERecord(Identifier ___ContentType, string _ContentType, string _Extension_, string CLSID_)
        {
            if (_ContentType == null)
                throw new ArgumentNullException("ContentType");

            if (_Extension_ == null)
                throw new ArgumentNullException("Extension_");

            this.__ContentType = ___ContentType;
            this.ContentType = _ContentType;
            this.Extension_ = _Extension_;
            this.CLSID = CLSID_;
        }

        [NotNullable]
        public Identifier __ContentType { get; set; }

        [NotNullable]
        public string ContentType { get; set; }

        [NotNullable]
        public string Extension_ { get; set; }

        public string CLSID { get; set; }

        /// <summary>
        /// The three column values are concatenated with no separator.
        /// </summary>
        public override string GetString()
        {
            return ContentType + Extension_ + CLSID;
        }

        /// <summary>
        /// ContentType is the only key column, so a write for an existing content type targets that
        /// row.
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            DataLayer.DataHelper.SqlConstructor[] cd =
            {
                new DataLayer.DataHelper.SqlConstructor
                {
                    Field = "ContentType",
                    IsKey = true,
                    Type = "Str",
                    Value = ContentType
                },
                new DataLayer.DataHelper.SqlConstructor
                {
                    Field = "Extension_",
                    IsKey = false,
                    Type = "Str",
                    Value = Extension_
                },
                new DataLayer.DataHelper.SqlConstructor
                {
                    Field = "CLSID",
                    IsKey = false,
                    Type = "Str",
                    Value = CLSID
                }
            };

            // Transforms pass the row's action; full packages write the row directly.
            if (DB.PackageType == PackageType.Mst)
                return DataLayer.DataHelper.SetData(hDatabase, "MIME", cd, PersistAction);

            return DataLayer.DataHelper.SetData(hDatabase, "MIME", cd);
        }
    }
}
