using System;
using System.Linq;
using BusinessLayer.Configurations;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Interfaces;
using DataLayer;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.Tables.Registry
{
    /// <summary>
    /// ProgId table: built from HKCR\&lt;ProgId&gt;\CLSID registry rows whose class is in the Class
    /// table, and completed for the ProgIds that Class and Extension rows name.
    /// </summary>
    internal class ProgID : IdentifierTable<ProgIDRecord>, IFillable, IParseMsiStrategy
    {
        public override string TableName
        {
            get { return "ProgId"; }
        }

        public ProgIDRecord AddRecord(string progId, string classId, string description)
        {
            var record = new ProgIDRecord(NewUniqueKey(progId), progId, null, classId, description, null, null);
            this[record.__ProgId] = record;
            return record;
        }

        private ProgIDRecord Find(string progId)
        {
            return Values.FirstOrDefault(item => string.Equals(item.ProgId, progId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Each new "&lt;ProgId&gt;\CLSID" default value naming a class of the Class table becomes a
        /// ProgId row; that value and the ProgId's own default value (its description) leave the
        /// Registry table.
        /// </summary>
        public void Fill()
        {
            if (!DB.IsOptionApplied(TransformUpdate.AddRegistry))
                return;
            foreach (var clsidRecord in DB.Registry.Values.Where(record => record.PersistAction == RecordAction.Insert && !record.ToRemove && record.Root == RegistryRoots.HKCR
                && string.IsNullOrEmpty(record.Name?.ToString()) && record.Key.ToString().EndsWith(@"\CLSID", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                var progId = clsidRecord.Key.ToString().Substring(0, clsidRecord.Key.ToString().Length - @"\CLSID".Length);
                var classId = clsidRecord.Value?.ToString();
                if (progId.StartsWith(".") || progId.Contains("\\") || Find(progId) != null || !DB.Class.Values.Any(item => string.Equals(item.CLSID, classId, StringComparison.OrdinalIgnoreCase)))
                    continue;
                var descriptionRecord = DB.Registry.Values.FirstOrDefault(record => record.PersistAction == RecordAction.Insert && !record.ToRemove && record.Root == RegistryRoots.HKCR
                    && string.IsNullOrEmpty(record.Name?.ToString()) && string.Equals(record.Key.ToString(), progId, StringComparison.OrdinalIgnoreCase));
                AddRecord(progId, classId, descriptionRecord?.Value?.ToString());
                clsidRecord.ToRemove = true;
                if (descriptionRecord != null)
                    descriptionRecord.ToRemove = true;
            }
        }

        /// <summary>
        /// Keeps the foreign keys whole: a class no longer in the Class table is dropped from its
        /// ProgId, and a ProgId that a Class or Extension row names gets a row.
        /// </summary>
        public void Check_ProgId()
        {
            foreach (var record in Values.Where(item => item.PersistAction != RecordAction.Transform && !string.IsNullOrEmpty(item.Class_)
                && !DB.Class.Values.Any(cls => string.Equals(cls.CLSID, item.Class_, StringComparison.OrdinalIgnoreCase))))
            {
                record.Class_ = null;
            }
            var named = DB.Class.Values.Select(item => item.ProgId_Default).Concat(DB.Extension.Values.Select(item => item.ProgId_));
            foreach (var progId in named.Where(name => !string.IsNullOrEmpty(name)).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
            {
                if (Find(progId) == null)
                    AddRecord(progId, null, null);
            }
        }

        /// <summary>
        /// A new ProgId without a class takes the class whose default ProgId it is.
        /// </summary>
        public void ClassId_Set()
        {
            foreach (var record in Values.Where(item => item.PersistAction != RecordAction.Transform && string.IsNullOrEmpty(item.Class_)))
            {
                record.Class_ = DB.Class.Values.FirstOrDefault(cls => string.Equals(cls.ProgId_Default, record.ProgId, StringComparison.OrdinalIgnoreCase))?.CLSID;
            }
        }

        public void Parse(MsiParsed msi)
        {
            var progIdTable = msi.Msi.GetTable("progid");
            if (progIdTable == null)
                return;
            foreach (var row in progIdTable.Rows)
            {
                var progId = row[0] as string;
                var record = new ProgIDRecord(new Identifier(progId, false), progId, row[1] as string, row[2] as string, row[3] as string, new Identifier(row[4] as string, false), row[5]?.ToString())
                { PersistAction = RecordAction.Transform };
                this[record.__ProgId] = record;
            }
        }
    }
}
