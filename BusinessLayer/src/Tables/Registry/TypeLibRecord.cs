/*
 * Holds one row of the TypeLib table, with an uppercased identifier as a pseudo key and the MSI
 * columns as properties. The constructor rejects a null LibID, Language, Component_ or Feature_.
 * WriteToMSIDB sends the eight real columns to SetData, with LibID, Language and Component_ as the
 * key. For a transform package it also passes the row's PersistAction.
 */
using System;
using DataLayer;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;
using static DataLayer.DataHelper;
using Component = System.ComponentModel.Component;

namespace BusinessLayer.Tables.Registry
{
    internal class TypeLibRecord : RecordBase, IRecord
    {
        [Utils.NotNullable]
        public Identifier __LibID { get; set; }                 //Pseudo column

        [Utils.NotNullable]
        public string LibID { get; set; }

        public string Language { get; set; }

        [Utils.NotNullable]
        public Identifier Component_ { get; set; }

        public string Version { get; set; }

        public string Description { get; set; }

        public Identifier Directory_ { get; set; }

        [Utils.NotNullable]
        public Identifier Feature_ { get; set; }

        public string Cost { get; set; }

        /// <summary>
        /// Version, Description, Directory_ and Cost may be null. Parse passes null for empty
        /// Version and Cost cells.
        /// </summary>
        public TypeLibRecord(Identifier ___LibID, string _LibID, string _Language, Identifier _Component_, string _Version, string _Description, Identifier _Directory_, Identifier _Feature_, string _Cost)
        {
            if (_LibID == null)
                throw new System.ArgumentNullException("LibID");
            if (_Language == null)
                throw new System.ArgumentNullException("Language");
            if (_Component_ == null)
                throw new System.ArgumentNullException("Component_");
            if (_Feature_ == null)
                throw new System.ArgumentNullException("Feature_");

            __LibID = ___LibID;
            LibID = _LibID;
            Language = _Language;
            Component_ = _Component_;
            Version = _Version;
            Description = _Description;
            Directory_ = _Directory_;
            Feature_ = _Feature_;
            Cost = _Cost;
        }

        public override string GetString()
        {
            // Concatenates Language, Description and Cost with no separator, so different field
            // splits can give the same string.
            return Language + Description + Cost;
        }

        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // LibID, Language and Component_ form the row key. A null Directory_ or Feature_ is
            // written as an empty string. Version and Language are sent as numbers, even though
            // they are held as strings.
            var parameters = new SqlConstructor[]
            {
                new SqlConstructor() {Field = "LibID", IsKey = true, Type = "Str", Value = this.LibID},
                new SqlConstructor() {Field = "Language", IsKey = true, Type = "Num", Value = this.Language},
                new SqlConstructor() {Field = "Component_", IsKey = true, Type = "Str", Value = this.Component_.ToString()},
                new SqlConstructor() {Field = "Version", IsKey = false, Type = "Num", Value = this.Version},
                new SqlConstructor() {Field = "Description", IsKey = false, Type = "Str", Value = this.Description},
                new SqlConstructor() {Field = "Directory_", IsKey = false, Type = "Str", Value = this.Directory_ != null ? this.Directory_.ToString() : string.Empty},
                new SqlConstructor() {Field = "Feature_", IsKey = false, Type = "Str", Value = this.Feature_ != null ? this.Feature_.ToString() : string.Empty},
                new SqlConstructor() {Field = "Cost", IsKey = false, Type = "Str", Value = this.Cost}
            };

            // Only transform (Mst) packages pass the row's PersistAction to SetData. Other package
            // types are written without it.
            return DB.PackageType == PackageType.Mst ? SetData(hDatabase, "TypeLib", parameters, PersistAction) : SetData(hDatabase, "TypeLib", parameters);
        }
    }
}
