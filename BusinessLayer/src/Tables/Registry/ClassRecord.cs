/*
 * Holds one Class table row and writes it into an open package database. The constructor rejects
 * missing key columns and feature, then stores every value as given. WriteToMSIDB turns the row
 * into one column descriptor per field, marking CLSID, Context and Component_ as keys, and hands
 * the set to DataHelper.SetData. Null Icon_ and Argument are written as empty strings, while other
 * optional fields pass through as they are.
 */
using System;
using BusinessLayer.Utils;
using DataLayer;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;
using SqlConstructor = DataLayer.DataHelper.SqlConstructor;

namespace BusinessLayer.Tables.Registry
{
    /// <summary>
    /// One Class table row; CLSID, Context and Component_ form the primary key used when writing.
    /// </summary>
    internal class ClassRecord : RecordBase, IRecord
    {
        /// <summary>
        /// Upper-cased guid as an identifier; Class.Fill compares it by equality to skip a CLSID
        /// already added in its first pass. It is marked NotNullable even though the constructor
        /// never checks it.
        /// </summary>
        [NotNullable]
        public Identifier __CLSID { get; set; }
        /// <summary>
        /// Guid text written to the CLSID column; Class.AddRecord upper-cases it, and
        /// Class.UpdateClasses finds rows by comparing it without regard to case.
        /// </summary>
        [NotNullable]
        public string CLSID { get; set; }
        /// <summary>
        /// Server kind such as "InprocServer32" or "LocalServer"; because it is part of the key,
        /// Class replaces the row with a new one instead of editing this value.
        /// </summary>
        [NotNullable]
        public Identifier Context { get; set; }
        [NotNullable]
        public Identifier Component_ { get; set; }
        public string ProgId_Default { get; set; }
        public string Description { get; set; }
        public string AppId_ { get; set; }
        public string FileTypeMask { get; set; }
        public Identifier Icon_ { get; set; }
        /// <summary>
        /// Kept as text: rows parsed from a package carry the invariant-culture form of a short or
        /// null, and shortcut-based rows carry the shortcut's index text.
        /// </summary>
        public string IconIndex { get; set; }
        public string DefInprocHandler { get; set; }
        /// <summary>
        /// Text after the server executable, e.g. "/auto"; Class may wrap a null string here, and
        /// this type only guards against the Formatted itself being null.
        /// </summary>
        public Formatted Argument { get; set; }
        [NotNullable]
        public Identifier Feature_ { get; set; }
        /// <summary>
        /// Stays null for local servers built from registry entries; in-process servers get an
        /// empty string instead.
        /// </summary>
        public string Attributes { get; set; }

        /// <summary>
        /// Null CLSID, context, component or feature throws; the __CLSID identifier itself is not
        /// checked.
        /// </summary>
        public ClassRecord(Identifier clsid, string clsidS, Identifier context, Identifier component, string progIdDefault, string description, string appId, string fileTypeMask, Identifier icon, string iconIndex, string defInprocHandler, Formatted argument, Identifier feature, string attributes)
        {
            // Each exception names the failing column rather than the constructor parameter.
            if (clsidS == null)
            {
                throw new ArgumentNullException("CLSID");
            }
            if (context == null)
            {
                throw new ArgumentNullException("Context");
            }
            if (component == null)
            {
                throw new ArgumentNullException("Component_");
            }
            if (feature == null)
            {
                throw new ArgumentNullException("Feature_");
            }
            // Optional fields are stored unchecked and may stay null; callers change them later
            // through the setters and set PersistAction to Update.
            __CLSID = clsid;
            CLSID = clsidS;
            Context = context;
            Component_ = component;
            ProgId_Default = progIdDefault;
            Description = description;
            AppId_ = appId;
            FileTypeMask = fileTypeMask;
            Icon_ = icon;
            IconIndex = iconIndex;
            DefInprocHandler = defInprocHandler;
            Argument = argument;
            Feature_ = feature;
            Attributes = attributes;
        }

        public override string GetString()
        {
            // Concatenating with null yields a string, never null, so this branch cannot return;
            // a null Argument yields an empty string below.
            if (CLSID + ProgId_Default + Description + AppId_ + FileTypeMask + DefInprocHandler + Argument == null)
            {
                return string.Empty;
            }
            return (Argument != null) ? Argument.ToString() : string.Empty;
        }

        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // Every column is sent as "Str", including IconIndex and Attributes, because both are
            // held as text. Feature_, Context and Component_ need no null guard here because the
            // constructor rejects null for them.
            SqlConstructor[] constructors = new SqlConstructor[]
            {
            new SqlConstructor
            {
                Field = "CLSID",
                IsKey = true,
                Type = "Str",
                Value = CLSID
            },
            new SqlConstructor
            {
                Field = "Context",
                IsKey = true,
                Type = "Str",
                Value = Context.ToString()
            },
            new SqlConstructor
            {
                Field = "Component_",
                IsKey = true,
                Type = "Str",
                Value = Component_.ToString()
            },
            new SqlConstructor
            {
                Field = "ProgId_Default",
                IsKey = false,
                Type = "Str",
                Value = ProgId_Default
            },
            new SqlConstructor
            {
                Field = "Description",
                IsKey = false,
                Type = "Str",
                Value = Description
            },
            new SqlConstructor
            {
                Field = "AppId_",
                IsKey = false,
                Type = "Str",
                Value = AppId_
            },
            new SqlConstructor
            {
                Field = "FileTypeMask",
                IsKey = false,
                Type = "Str",
                Value = FileTypeMask
            },
            new SqlConstructor
            {
                Field = "Icon_",
                IsKey = false,
                Type = "Str",
                Value = (Icon_ != null) ? Icon_.ToString() : string.Empty
            },
            new SqlConstructor
            {
                Field = "IconIndex",
                IsKey = false,
                Type = "Str",
                Value = IconIndex
            },
            new SqlConstructor
            {
                Field = "DefInprocHandler",
                IsKey = false,
                Type = "Str",
                Value = DefInprocHandler
            },
            new SqlConstructor
            {
                Field = "Argument",
                IsKey = false,
                Type = "Str",
                Value = (Argument != null) ? Argument.ToString() : string.Empty
            },
            new SqlConstructor
            {
                Field = "Feature_",
                IsKey = false,
                Type = "Str",
                Value = Feature_.ToString()
            },
            new SqlConstructor
            {
                Field = "Attributes",
                IsKey = false,
                Type = "Str",
                Value = Attributes
            }
            };
            // Transforms pass PersistAction so the row is written as its insert, update or delete;
            // other package types omit it.
            if (DB.PackageType != PackageType.Mst)
            {
                return DataHelper.SetData(hDatabase, "Class", constructors);
            }
            return DataHelper.SetData(hDatabase, "Class", constructors, base.PersistAction);
        }
    }
}
