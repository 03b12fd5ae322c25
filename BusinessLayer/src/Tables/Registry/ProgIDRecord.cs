/*
 * Holds one row of the ProgId table and writes it into an open MSI database handle. The
 * constructor rejects a null ProgId. WriteToMSIDB builds a column list keyed on ProgId and hands
 * it to DataHelper.SetData, which also receives PersistAction when the package is a transform.
 */
using System;
using VALVINEX.Common.MsiDllWrapper;
using MSILayer.ColumnDataTypes;
using BusinessLayer.Utils;
using DataLayer;

namespace BusinessLayer.Tables.Registry
{
    internal class ProgIDRecord : RecordBase, IRecord
    {
        [NotNullable]
        public Identifier __ProgId { get; set; }
        [NotNullable]
        public string ProgId { get; set; }
        public string ProgId_Parent { get; set; }
        public string Class_ { get; set; }
        public string Description { get; set; }
        public Identifier Icon_ { get; set; }
        public string IconIndex { get; set; }

        public ProgIDRecord(Identifier ___ProgId, string _ProgId, string _ProgId_Parent, string _Class_, string _Description, Identifier _Icon_, string _IconIndex)
        {
            // Only ProgId is checked; every other argument, including __ProgId, may be null.
            if (_ProgId == null) throw new ArgumentNullException("ProgId");
            __ProgId = ___ProgId;
            ProgId = _ProgId;
            ProgId_Parent = _ProgId_Parent;
            Class_ = _Class_;
            Description = _Description;
            Icon_ = _Icon_;
            IconIndex = _IconIndex;
        }

        public override string GetString()
        {
            // Joins four text fields with no separator, and null parts add nothing: "A" + null +
            // "B" gives "AB". The icon fields are left out.
            return (ProgId  + ProgId_Parent  + Class_  + Description );
        }

        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
            {
            DataHelper.SqlConstructor[] columns; 
            // Every column is typed "Str" and only ProgId is marked as key. A null Icon_ is
            // written as an empty string.
            columns = new DataHelper.SqlConstructor[] {
                new DataHelper.SqlConstructor { Field = @"ProgId", IsKey = true, Type = @"Str", Value = ProgId },
                new DataHelper.SqlConstructor { Field = @"ProgId_Parent", IsKey = false, Type = @"Str", Value = ProgId_Parent },
                new DataHelper.SqlConstructor { Field = @"Class_", IsKey = false, Type = @"Str", Value = Class_ },
                new DataHelper.SqlConstructor { Field = @"Description", IsKey = false, Type = @"Str", Value = Description },
                new DataHelper.SqlConstructor { Field = @"Icon_", IsKey = false, Type = @"Str", Value = Icon_ != null ? Icon_.ToString() : string.Empty },
                new DataHelper.SqlConstructor { Field = @"IconIndex", IsKey = false, Type = @"Str", Value = IconIndex }
            };
            // Only Mst packages pass PersistAction to SetData.
            if (DB.PackageType == PackageType.Mst)
            {
                return DataHelper.SetData(hDatabase, "ProgId", columns, PersistAction);
            }
            else
            {
                return DataHelper.SetData(hDatabase, "ProgId", columns);
            }
        }
    }
}
