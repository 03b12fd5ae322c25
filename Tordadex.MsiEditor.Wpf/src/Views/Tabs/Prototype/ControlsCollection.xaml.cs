/*
 * Turns a sequence of cell view models into ContainerItem entries for display. Setting
 * ControlCollection fires the change callback, which pairs each view model with the template
 * CellTemplates picks for its column and uses the result as ItemsSource. Because the callback uses
 * CellTemplates, it must be set before a non-null collection arrives.
 */
using JetBrains.Annotations;
using Tordadex.MsiEditor.Wpf.ViewModels.TablesTab.CellViewModels;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype
{
    [UsedImplicitly]
    public class ControlsCollection : ItemsControl
    {
        public GridDataTemplateSelector CellTemplates { get; set; }

        public static readonly DependencyProperty ControlCollectionProperty = DependencyProperty.Register(
            "ControlCollection",
            typeof(IEnumerable<ICellViewModel>),
            typeof(ControlsCollection),
            new PropertyMetadata(OnControlCollectionChanged));

        private static void OnControlCollectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var controlsCollection = d as ControlsCollection;
            if (controlsCollection == null)
            {
                return;
            }

            // A null collection leaves the previous ItemsSource in place instead of clearing it.
            if (e.NewValue == null)
            {
                return;
            }

            controlsCollection.GenerateItems(e.NewValue as IEnumerable<ICellViewModel>);
        }

        public IEnumerable<ICellViewModel> ControlCollection
        {
            get
            {
                return (IEnumerable<ICellViewModel>)GetValue(ControlCollectionProperty);
            }

            set
            {
                SetValue(ControlCollectionProperty, value);
            }
        }

        private void GenerateItems(IEnumerable<ICellViewModel> collection)
        {
            // Select is lazy, so ItemsSource receives a deferred query, and the template lookups
            // run as the ItemsControl enumerates it. ColumnName is the key other editors use to
            // find a cell's position in Items.
            ItemsSource = collection.Select(item =>
                                            new ContainerItem
                                                {
                                                    ContentTemplate = CellTemplates.GetTemplate(item.ColumnInfo),
                                                    Content = item,
                                                    ColumnName = item.ColumnInfo.ColumnName
                                                });
        }
    }
}
