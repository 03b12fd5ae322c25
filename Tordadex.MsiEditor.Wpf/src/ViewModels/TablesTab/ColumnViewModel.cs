using System;
using System.Collections.Generic;
using System.Linq;
using Tordadex.MsiEditor.ConfigurationXmlStructure;
using Tordadex.MsiEditor.Constants.Enums;
using Tordadex.MsiEditor.Lookup;
using Tordadex.MsiEditor.MsiDataModel;
using Tordadex.MsiEditor.Wpf.Models;

namespace Tordadex.MsiEditor.Wpf.ViewModels.TablesTab
{
    /// <summary>
    /// A column of the table shown in the grid: its MSI column and how its cells are edited.
    /// </summary>
    public class ColumnViewModel : IColumnInfo
    {
        public ColumnViewModel(MsiColumn column)
        {
            Column = column;
        }

        public MsiColumn Column { get; }

        public string ColumnName => Column.ColumnName;

        public Type ColumnDataType => Column.DataType;

        public MsiXmlColumnType ColumnEditorType => Column.LookupType;

        public ValidationColumnType SoftValidationType => Column.SoftValidationColumnType;

        public bool IsNullable => Column.ColumnInfo.IsNullable;

        public bool IsRequired => Column.ColumnInfo.IsRequired;

        public int Size => Column.ColumnInfo.Size;

        public bool IsKeyColumn => Column.IsKeyColumn;

        /// <summary>A column that shows information only (none of the package's columns is).</summary>
        public bool IsInfoColumn => false;

        public bool IsReadOnly => Column.Table.Msi != null && Column.Table.Msi.IsReadOnlyMode;

        /// <summary>How the package's lookup configuration edits the column (null where it says nothing).</summary>
        private ColumnConfiguration Configuration => Column.Table.Msi?.LookupConfig?[Column.Table.TableName, ColumnName];

        /// <summary>The flags an attributes column offers (its flag groups, a separator between two).</summary>
        public IEnumerable<MsiXmlFlagItem> MaskedAttributes =>
            Configuration?.AttributeGroups == null ? Enumerable.Empty<MsiXmlFlagItem>() : LookupHelper.GenerateMaskedAttributesCollection(Configuration.AttributeGroups);

        /// <summary>The values a lookup column offers: those of the columns it refers to.</summary>
        public IEnumerable<string> LookupCollection => GeneralContext.LookupHelper?.LookupStorage[Column.Table.TableName, Configuration];

        /// <summary>The items a special lookup column offers (properties, directories, files …).</summary>
        public IEnumerable<SpecialLookupCollectionItem> SpecialLookupCollection => GeneralContext.LookupHelper?.SpecialLookupStorage[Column.Table.TableName, ColumnName];

        /// <summary>The values an enumerated column offers.</summary>
        public IEnumerable<MsiXmlColumnEnumValue> EnumValues => Configuration?.EnumValues ?? new List<MsiXmlColumnEnumValue>();

        public override string ToString() => ColumnName;
    }
}
