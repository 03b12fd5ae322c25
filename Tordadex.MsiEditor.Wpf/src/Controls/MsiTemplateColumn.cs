/*
 * Builds the cell controls for a DataGrid column over MSI table rows, in both display and editing
 * form. Each call loads a fresh control from the column's cell or editing template, copies the
 * column's metadata onto it, and binds its value to DataPath. Display cells pass the value through
 * CellConverter, while editing cells bind two-way. Editing cells also receive the underlying
 * MsiRow when the data item is an MsiRowView that carries one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Tordadex.MsiEditor.Constants.Enums;
using Tordadex.MsiEditor.Lookup;
using Tordadex.MsiEditor.MsiDataModel;
using Tordadex.MsiEditor.Wpf.Converters;
using System.Collections.ObjectModel;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    public class MsiTemplateColumn : DataGridTemplateColumn
    {
        /// <summary>
        /// These settings are copied onto each CellControl when it is generated, so a later change
        /// reaches only cells generated after it.
        /// </summary>
        public bool IsKeyColumn { get; set; }

        public bool IsRequired { get; set; }

        public string DataPath { get; set; }

        public int Size { get; set; }

        public Type Type { get; set; }

        public bool IsGuid { get; set; }

        public double NewWidth { get; set; }

        public MsiTable Table { get; set; }

        public SpecialLookupType SpecialLookupType { get; set; }

        public ObservableCollection<MaskedAttributeCollectionItem> MaskedAttributeCollection { get; set; }

        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
        {
            // If the item is not an MsiRowView, or has no Row, the editing control is still built,
            // just without CellRow.
            var row = dataItem as MsiRowView;
            if (row != null && row.Row != null)
            {
                return Generate(CellMode.Edit, row.Row);
            }
            return Generate(CellMode.Edit);
        }

        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            // Display cells are built without a row reference; only editing cells get CellRow.
            return Generate(CellMode.Display);
        }
        private FrameworkElement Generate(CellMode mode)
        {
            var content = new ContentPresenter();
            // The path is resolved against the cell's DataContext, which is the grid's row item.
            var binding = new Binding(DataPath);

            if (mode == CellMode.Display)
            {
                content.ContentTemplate = CellTemplate;
                content.ContentTemplateSelector = CellTemplateSelector;
                binding.Converter = new CellConverter();

            }
            else
            {
                content.ContentTemplate = CellEditingTemplate;
                content.ContentTemplateSelector = CellEditingTemplateSelector;
                // TwoWay makes edits in the control write back through DataPath to the row item.
                binding.Mode = BindingMode.TwoWay;
            }

            // LoadContent creates a new element tree on every call, so cells never share a
            // control. If the template's root is not a CellControl, the method returns null.
            var control = content.ContentTemplate.LoadContent() as CellControl;

            if (control != null)
            {
                control.IsKeyColumn = IsKeyColumn;
                control.IsRequired = IsRequired;
                control.Size = Size;
                control.Type = Type;
                control.SetColumnName(Header.ToString());
                // Any mode other than Display becomes Edit here.
                control.Mode = (mode == CellMode.Display ? CellMode.Display : CellMode.Edit);
                control.Table = Table;
                control.SpecialLookupType = SpecialLookupType;
                control.IsGuid = IsGuid;

                // When the column has no masked attributes, the control keeps whatever
                // MaskedAttributes it already had.
                if (MaskedAttributeCollection != null)
                {
                    control.MaskedAttributes = MaskedAttributeCollection;
                }

                // The binding is attached after all metadata is set, so the control is fully
                // configured when its first value arrives.
                control.SetBinding(CellControl.ValueProperty, binding);
            }

            return control;
        }

        /// <summary>
        /// Same steps as the overload above, plus the CellRow reference for the edited row.
        /// </summary>
        private FrameworkElement Generate(CellMode mode, MsiRow row)
        {
            var content = new ContentPresenter();
            var binding = new Binding(DataPath);

            if (mode == CellMode.Display)
            {
                content.ContentTemplate = CellTemplate;
                content.ContentTemplateSelector = CellTemplateSelector;
                binding.Converter = new CellConverter();

            }
            else
            {
                content.ContentTemplate = CellEditingTemplate;
                content.ContentTemplateSelector = CellEditingTemplateSelector;
                binding.Mode = BindingMode.TwoWay;
            }

            var control = content.ContentTemplate.LoadContent() as CellControl;

            if (control != null)
            {
                control.IsKeyColumn = IsKeyColumn;
                control.IsRequired = IsRequired;
                control.Size = Size;
                control.Type = Type;
                control.SetColumnName(Header.ToString());
                control.Mode = (mode == CellMode.Display ? CellMode.Display : CellMode.Edit);
                control.Table = Table;
                control.CellRow = row;
                control.SpecialLookupType = SpecialLookupType;
                control.IsGuid = IsGuid;

                if (MaskedAttributeCollection != null)
                {
                    control.MaskedAttributes = MaskedAttributeCollection;
                }

                control.SetBinding(CellControl.ValueProperty, binding);
            }

            return control;
        }
    }
}
