/*
 * A list box item with an edit mode. A left mouse press selects it and begins editing, losing
 * focus commits by leaving edit mode, and cancelling writes back the value saved when editing
 * began. The value is saved and restored only when Content is a NewRowViewModel; for any other
 * content these calls just toggle IsInEditMode.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Tordadex.MsiEditor.Wpf.ViewModels;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    public class MsiListBoxItem : ListBoxItem
    {
        public static readonly DependencyProperty IsInEditModeProperty = DependencyProperty.Register(
            "IsInEditMode",
            typeof (bool),
            typeof (MsiListBoxItem),
            new UIPropertyMetadata(default(bool)));

        /// <summary>
        /// Snapshot of the view model's Value taken in BeginEdit and written back by CancelEdit; a
        /// cancel with no earlier BeginEdit writes back whatever was saved last, or null at first.
        /// </summary>
        private object oldValue;

        public MsiListBoxItem()
        {
            PreviewMouseDown += OnPreviewMouseDown;
            LostFocus += MsiListBoxItemLostFocus;
        }

        public bool IsInEditMode
        {
            get { return (bool) GetValue(IsInEditModeProperty); }
            set { SetValue(IsInEditModeProperty, value); }
        }

        public object Value { get; set; }

        public void BeginEdit()
        {
            IsInEditMode = true;
            SaveBindingValue();
        }

        public void ComitEdit()
        {
            IsInEditMode = false;
        }

        public void CancelEdit()
        {
            ClearBindingValue();
            IsInEditMode = false;
        }

        private void SaveBindingValue()
        {
            var vm = Content as NewRowViewModel;
            if (vm != null)
            {
                oldValue = vm.Value;
            }
        }

        private void ClearBindingValue()
        {
            var vm = Content as NewRowViewModel;
            if (vm != null)
            {
                vm.Value = oldValue;
            }
        }

        private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            IsSelected = true;
            BeginEdit();
        }

        private void MsiListBoxItemLostFocus(object sender, RoutedEventArgs e)
        {
            // A focus loss raised by a ComboBox inside the item is ignored, so editing through the
            // drop-down keeps the item in edit mode.
            if (e.OriginalSource is ComboBox)
            {
                return;
            }

            ComitEdit();
        }
    }
}
