/*
 * Holds rows of the Feature and FeatureComponents tables and writes each one to an open MSI
 * database through DataHelper.SetData. Each WriteToMSIDB builds one SqlConstructor per column,
 * marks the key columns, and writes null strings and identifiers as empty strings and numbers as
 * decimal text. For a transform package (PackageType.Mst), the record's PersistAction is passed on
 * so that SetData can choose the kind of change. Other package types call the overload without it.
 */
using BusinessLayer.Utils;
using DataLayer;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.Tables.Core
{
    /// <summary>
    /// One row of the Feature table; HasCondition and ComponentCount describe a feature read from
    /// the package and are not written.
    /// </summary>
    internal class FeatureRecord : RecordBase, IRecord
    {
        [NotNullable] public Identifier Feature { get; set; }
        public Identifier Feature_Parent { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public int Display { get; set; }
        public int Level { get; set; }
        public Identifier Directory { get; set; }
        public FeatureAttributes Attributes { get; set; }
        public bool HasCondition { get; set; }
        public int ComponentCount { get; set; }

        public FeatureRecord(Identifier feature, Identifier parent, string title, string description, int display, int level, Identifier directory, FeatureAttributes attributes, bool hasCondition, int componentCount)
        {
            Feature = feature;
            Feature_Parent = parent;
            Title = title;
            Description = description;
            Display = display;
            Level = level;
            Directory = directory;
            Attributes = attributes;
            HasCondition = hasCondition;
            ComponentCount = componentCount;
        }

        /// <summary>
        /// Display 0, Level 1, no description, directory or attributes, and not read from a
        /// package.
        /// </summary>
        public FeatureRecord(Identifier feature, Identifier parent, string title)
            : this(feature, parent, title, null, 0, 1, null, 0, false, 0)
        {
        }

        /// <summary>
        /// The raw int is cast to FeatureAttributes unchecked, so any bit pattern is kept; parent,
        /// title, description and directory stay null.
        /// </summary>
        public FeatureRecord(Identifier feature, int level, int attributes)
            : this(feature, null, null, null, 0, level, null, (FeatureAttributes)attributes, false, 0)
        {
        }

        public override string GetString()
        {
            // Joins the two texts with nothing between them; for example, title "Main" and
            // description "Core" give "MainCore", and a null part adds nothing.
            return Title + Description;
        }

        public override MSIERROR WriteToMSIDB(System.IntPtr hDatabase)
        {
            // Only Feature is marked as key; Attributes goes out as its integer value, so combined
            // flag bits are written as their sum.
            var row = new DataHelper.SqlConstructor[] {
            new DataHelper.SqlConstructor { Field = "Feature", IsKey = true, Type = "Str", Value = Feature.ToString() },
            new DataHelper.SqlConstructor { Field = "Feature_Parent", IsKey = false, Type = "Str", Value = Feature_Parent?.ToString() ?? string.Empty },
            new DataHelper.SqlConstructor { Field = "Title", IsKey = false, Type = "Str", Value = Title ?? string.Empty },
            new DataHelper.SqlConstructor { Field = "Description", IsKey = false, Type = "Str", Value = Description ?? string.Empty },
            new DataHelper.SqlConstructor { Field = "Display", IsKey = false, Type = "Num", Value = Display.ToString() },
            new DataHelper.SqlConstructor { Field = "Level", IsKey = false, Type = "Num", Value = Level.ToString() },
            new DataHelper.SqlConstructor { Field = "Directory_", IsKey = false, Type = "Str", Value = Directory?.ToString() ?? string.Empty },
            new DataHelper.SqlConstructor { Field = "Attributes", IsKey = false, Type = "Num", Value = ((int)Attributes).ToString() }};
            if (DB.PackageType == PackageType.Mst)
                return DataHelper.SetData(hDatabase, "Feature", row, PersistAction);
            return DataHelper.SetData(hDatabase, "Feature", row);
        }
    }

    /// <summary>
    /// One row of the FeatureComponents table.
    /// </summary>
    internal class FeatureComponentRecord : RecordBase, IRecord
    {
        [NotNullable] public Identifier Feature { get; set; }
        [NotNullable] public Identifier Component { get; set; }

        public FeatureComponentRecord(Identifier feature, Identifier component)
        {
            Feature = feature;
            Component = component;
        }

        public override string GetString()
        {
            // The row holds only two identifiers, so there is no text to return.
            return string.Empty;
        }

        public override MSIERROR WriteToMSIDB(System.IntPtr hDatabase)
        {
            // Both columns are marked as key, so the row is identified by the feature and
            // component together.
            var row = new DataHelper.SqlConstructor[] {
            new DataHelper.SqlConstructor { Field = "Feature_", IsKey = true, Type = "Str", Value = Feature.ToString() },
            new DataHelper.SqlConstructor { Field = "Component_", IsKey = true, Type = "Str", Value = Component.ToString() }};
            if (DB.PackageType == PackageType.Mst)
                return DataHelper.SetData(hDatabase, "FeatureComponents", row, PersistAction);
            return DataHelper.SetData(hDatabase, "FeatureComponents", row);
        }
    }
}
