// Stand-in for DevExpress.Xpf.Grid.v14.2 (DevExpress WPF grid, not served): only the members the MSI editor calls,
// built on WPF's DataGrid: GridControl holds its View (TableView), which shows a DataGrid of the grid's ItemsSource
// with one DataGrid column per GridColumn (its cells shown and edited through the column's templates where it has them).
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/grid", "DevExpress.Xpf.Grid")]

namespace DevExpress.Xpf.Grid
{
    using System.Collections;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Media;
    using DevExpress.Utils;
    using DevExpress.Xpf.Core;

    /// <summary>A column of the grid.</summary>
    public class GridColumn : FrameworkContentElement
    {
        private static readonly DependencyPropertyKey ActualWidthPropertyKey = DependencyProperty.RegisterReadOnly(
            "ActualWidth", typeof(double), typeof(GridColumn), new PropertyMetadata(0d));

        public static readonly DependencyProperty ActualWidthProperty = ActualWidthPropertyKey.DependencyProperty;

        private string fieldName;

        public GridColumn()
        {
            DataGridColumn = new TemplatedTextColumn();
            DependencyPropertyDescriptor.FromProperty(System.Windows.Controls.DataGridColumn.ActualWidthProperty, typeof(System.Windows.Controls.DataGridColumn))
                .AddValueChanged(DataGridColumn, (s, e) => SetValue(ActualWidthPropertyKey, DataGridColumn.ActualWidth));
        }

        /// <summary>The DataGrid column that shows this column.</summary>
        public DataGridTextColumn DataGridColumn { get; }

        public string FieldName
        {
            get { return fieldName; }
            set
            {
                fieldName = value;
                DataGridColumn.Binding = new Binding(value);
                if (DataGridColumn.Header == null)
                {
                    DataGridColumn.Header = value;
                }
            }
        }

        public object Header
        {
            get { return DataGridColumn.Header; }
            set { DataGridColumn.Header = value; }
        }

        public double ActualWidth => (double)GetValue(ActualWidthProperty);

        /// <summary>The template of a cell while shown (its content is the FieldName's value); text when unset.</summary>
        public DataTemplate CellDisplayTemplate
        {
            get { return ((TemplatedTextColumn)DataGridColumn).DisplayTemplate; }
            set { ((TemplatedTextColumn)DataGridColumn).DisplayTemplate = value; }
        }

        /// <summary>The template of a cell while edited (its content is the FieldName's value); a text box when unset.</summary>
        public DataTemplate CellEditTemplate
        {
            get { return ((TemplatedTextColumn)DataGridColumn).EditTemplate; }
            set { ((TemplatedTextColumn)DataGridColumn).EditTemplate = value; }
        }

        public bool ReadOnly
        {
            get { return DataGridColumn.IsReadOnly; }
            set { DataGridColumn.IsReadOnly = value; }
        }

        /// <summary>The width; NaN while the column sizes itself.</summary>
        public double Width
        {
            get { return DataGridColumn.Width.IsAbsolute ? DataGridColumn.Width.Value : double.NaN; }
            set { DataGridColumn.Width = double.IsNaN(value) ? DataGridLength.Auto : new DataGridLength(value); }
        }

        /// <summary>
        /// AllowBestFit and the column's BestFitMode are only stored. CalcColumnBestFitWidth reads
        /// the view's BestFitMode and this column's BestFitMaxRowCount, so neither of these changes
        /// a width here, unlike DevExpress, where they decide whether and how a column is fitted.
        /// </summary>
        public DefaultBoolean AllowBestFit { get; set; } = DefaultBoolean.Default;

        public BestFitMode BestFitMode { get; set; }

        public int BestFitMaxRowCount { get; set; } = -1;

        /// <summary>A text column whose cells, where templates are given, show the bound value through them.</summary>
        private sealed class TemplatedTextColumn : DataGridTextColumn
        {
            public DataTemplate DisplayTemplate { get; set; }

            public DataTemplate EditTemplate { get; set; }

            protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
            {
                return DisplayTemplate == null ? base.GenerateElement(cell, dataItem) : Present(DisplayTemplate);
            }

            protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
            {
                return EditTemplate == null ? base.GenerateEditingElement(cell, dataItem) : Present(EditTemplate);
            }

            private FrameworkElement Present(DataTemplate template)
            {
                var presenter = new ContentPresenter { ContentTemplate = template };
                // The content is bound one way, so a value changed inside EditTemplate is not
                // written back to the row by this binding, unlike DevExpress, whose edit templates
                // write the edited value back.
                BindingOperations.SetBinding(presenter, ContentPresenter.ContentProperty, new Binding(((Binding)Binding).Path.Path) { Mode = BindingMode.OneWay });
                return presenter;
            }
        }
    }

    /// <summary>What lies under a point of a table view.</summary>
    public class TableViewHitInfo
    {
        public bool InColumnHeader { get; internal set; }

        public bool InRow { get; internal set; }
    }

    /// <summary>The focused row.</summary>
    public class RowData
    {
        public object Row { get; internal set; }
    }

    /// <summary>The table view of a grid: a WPF DataGrid.</summary>
    public class TableView : ContentControl
    {
        public TableView()
        {
            DataGrid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, SelectionUnit = DataGridSelectionUnit.FullRow };
            Content = DataGrid;
        }

        public DataGrid DataGrid { get; }

        public BestFitMode BestFitMode { get; set; }

        public RowData FocusedRowData => new RowData { Row = DataGrid.CurrentItem ?? DataGrid.SelectedItem };

        public TableViewHitInfo CalcHitInfo(DependencyObject element)
        {
            var info = new TableViewHitInfo();
            for (var d = element; d != null && d != this; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            {
                info.InColumnHeader |= d is DataGridColumnHeader;
                info.InRow |= d is DataGridRow;
            }

            return info;
        }

        /// <summary>The width that shows the column's content (its header and the rows on screen, or at most BestFitMaxRowCount).</summary>
        public double CalcColumnBestFitWidth(GridColumn column)
        {
            // The header's text width plus 16 is the starting minimum, and each row's text width
            // plus 8 can raise it. With BestFitMaxRowCount 2, the first two items are measured
            // (count 0 and 1), and the third stops the loop because count 2 is not below 2. The
            // default of -1 measures every item. Under VisibleRows, items whose cell has not been
            // generated are skipped; otherwise their FieldName value is measured as text.
            double width = MeasureText(column.Header?.ToString()) + 16;
            int count = 0;
            foreach (var item in DataGrid.Items)
            {
                if (column.BestFitMaxRowCount >= 0 && count++ >= column.BestFitMaxRowCount)
                {
                    break;
                }

                var cell = FindTextBlock(column.DataGridColumn.GetCellContent(item));
                if (cell == null)
                {
                    if (BestFitMode == BestFitMode.VisibleRows)
                    {
                        continue;
                    }

                    var value = column.FieldName == null ? null : TypeDescriptor.GetProperties(item)[column.FieldName]?.GetValue(item);
                    width = System.Math.Max(width, MeasureText(value?.ToString()) + 8);
                }
                else
                {
                    width = System.Math.Max(width, MeasureText(cell.Text) + 8);
                }
            }

            return width;
        }

        private static TextBlock FindTextBlock(DependencyObject element)
        {
            if (element == null || element is TextBlock)
            {
                return (TextBlock)element;
            }

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                var block = FindTextBlock(VisualTreeHelper.GetChild(element, i));
                if (block != null)
                {
                    return block;
                }
            }

            return null;
        }

        private double MeasureText(string text)
        {
            var block = new TextBlock { Text = text ?? string.Empty, FontFamily = FontFamily, FontSize = FontSize };
            block.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return block.DesiredSize.Width;
        }
    }

    /// <summary>The grid: shows its ItemsSource in its View, with its Columns.</summary>
    public class GridControl : ContentControl
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            "ItemsSource", typeof(IEnumerable), typeof(GridControl), new PropertyMetadata((d, e) => ((GridControl)d).Attach()));

        public static readonly DependencyProperty ViewProperty = DependencyProperty.Register(
            "View", typeof(TableView), typeof(GridControl), new PropertyMetadata((d, e) => ((GridControl)d).Attach()));

        public GridControl()
        {
            Columns.CollectionChanged += OnColumnsChanged;
            View = new TableView();
        }

        public ObservableCollection<GridColumn> Columns { get; } = new ObservableCollection<GridColumn>();

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public TableView View
        {
            get { return (TableView)GetValue(ViewProperty); }
            set { SetValue(ViewProperty, value); }
        }

        private void Attach()
        {
            Content = View;
            if (View == null)
            {
                return;
            }

            View.DataGrid.ItemsSource = ItemsSource;
            View.DataGrid.Columns.Clear();
            foreach (var column in Columns)
            {
                View.DataGrid.Columns.Add(column.DataGridColumn);
            }
        }

        private void OnColumnsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (var column in Columns)
            {
                AddLogicalChild(column);
            }

            Attach();
        }
    }
}
