/*
 * Holds one cell view model, the data template that displays it, and its column name, for use in
 * an items list.
 */
using JetBrains.Annotations;
using System.Windows;

namespace Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype
{
    [UsedImplicitly]
    public class ContainerItem
    {
        public DataTemplate ContentTemplate { get; set; }

        public object Content { get; set; }

        public string ColumnName { get; set; }

        public int Index { get; set; }
    }
}
