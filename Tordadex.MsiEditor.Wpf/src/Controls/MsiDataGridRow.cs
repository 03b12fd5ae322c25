/*
 * A DataGrid row that exposes two bindable flags, IsAdded and IsDeleted, as dependency properties
 * so that styles or triggers can mark the row; both start false and nothing in this class sets
 * them.
 */
using System.Windows;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    public class MsiDataGridRow : DataGridRow
    {
        /// <summary>
        /// Registered without a change callback, so setting either flag only changes the value that
        /// bindings and triggers read.
        /// </summary>
        public static readonly DependencyProperty IsAddedProperty = DependencyProperty.Register(
            "IsAdded",
            typeof (bool),
            typeof (MsiDataGridRow),
            new UIPropertyMetadata(default(bool)));

        public static readonly DependencyProperty IsDeletedProperty = DependencyProperty.Register(
            "IsDeleted",
            typeof (bool),
            typeof (MsiDataGridRow),
            new UIPropertyMetadata(default(bool)));

        public bool IsAdded
        {
            get { return (bool) GetValue(IsAddedProperty); }
            set { SetValue(IsAddedProperty, value); }
        }

        public bool IsDeleted
        {
            get { return (bool) GetValue(IsDeletedProperty); }
            set { SetValue(IsDeletedProperty, value); }
        }
    }
}
