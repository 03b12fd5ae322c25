// Stand-in for DevExpress.Xpf.Core.v14.2 (DevExpress WPF editors, not served): only the members the MSI editor calls,
// built on WPF's own TextBox, ComboBox and Popup.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/editors", "DevExpress.Xpf.Editors")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/core", "DevExpress.Xpf.Core")]

namespace DevExpress.Xpf.Core
{
    /// <summary>Which rows a best fit measures.</summary>
    public enum BestFitMode
    {
        Default,
        AllRows,
        VisibleRows
    }
}

namespace DevExpress.Xpf.Editors
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;
    using DevExpress.XtraEditors.DXErrorProvider;

    public delegate void ValidationEventHandler(object sender, ValidationEventArgs e);

    public delegate void EditValueChangedEventHandler(object sender, EditValueChangedEventArgs e);

    /// <summary>The value an editor is about to take; a handler sets IsValid (and the error) to refuse it.</summary>
    public class ValidationEventArgs : EventArgs
    {
        public ValidationEventArgs(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public bool IsValid { get; set; } = true;

        public ErrorType ErrorType { get; set; }

        public object ErrorContent { get; set; }
    }

    public class EditValueChangedEventArgs : EventArgs
    {
        public EditValueChangedEventArgs(object oldValue, object newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public object OldValue { get; }

        public object NewValue { get; }
    }

    /// <summary>
    /// Base of the editors: a WPF control (EditCore) inside; the typed value is validated (Validate) as the text changes
    /// (DevExpress's ValidateOnTextInput), when Return is pressed or the focus leaves, and becomes EditValue when valid;
    /// when refused, HasValidationError is set and the error shown.
    /// </summary>
    public abstract class BaseEdit : ContentControl
    {
        public static readonly DependencyProperty EditValueProperty = DependencyProperty.Register(
            "EditValue", typeof(object), typeof(BaseEdit),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((BaseEdit)d).OnEditValueChanged(e)));

        private Brush normalBorder;

        protected BaseEdit(FrameworkElement editCore)
        {
            EditCore = editCore;
            Content = editCore;
            Focusable = false;
            editCore.LostKeyboardFocus += (s, e) => DoValidate();
            editCore.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new TextChangedEventHandler((s, e) => DoValidate()));
            editCore.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Return)
                {
                    DoValidate();
                }
            };
        }

        public event ValidationEventHandler Validate;

        public event EditValueChangedEventHandler EditValueChanged;

        public FrameworkElement EditCore { get; }

        public object EditValue
        {
            get { return GetValue(EditValueProperty); }
            set { SetValue(EditValueProperty, value); }
        }

        public bool HasValidationError { get; private set; }

        /// <summary>The text shown in the editor.</summary>
        public abstract string Text { get; set; }

        /// <summary>The value the typed text stands for (the text, or a chosen item).</summary>
        protected virtual object PendingValue => Text;

        public new bool Focus()
        {
            return EditCore.Focus();
        }

        public abstract void SelectAll();

        /// <summary>Validates the pending value; a valid one becomes EditValue.</summary>
        public bool DoValidate()
        {
            var args = new ValidationEventArgs(PendingValue);
            Validate?.Invoke(this, args);
            HasValidationError = !args.IsValid;
            var control = EditCore as Control;
            if (control != null)
            {
                if (normalBorder == null)
                {
                    normalBorder = control.BorderBrush ?? Brushes.Gray;
                }

                control.BorderBrush = HasValidationError ? Brushes.Red : normalBorder;
            }

            EditCore.ToolTip = HasValidationError ? args.ErrorContent : null;
            if (!HasValidationError && !Equals(EditValue, args.Value))
            {
                EditValue = args.Value;
            }

            return !HasValidationError;
        }

        protected virtual void OnEditValueChanged(DependencyPropertyChangedEventArgs e)
        {
            if (!Equals(Text, e.NewValue?.ToString() ?? string.Empty) && !(e.NewValue != null && Equals(e.NewValue, PendingValue)))
            {
                Text = e.NewValue?.ToString() ?? string.Empty;
            }

            EditValueChanged?.Invoke(this, new EditValueChangedEventArgs(e.OldValue, e.NewValue));
        }
    }

    /// <summary>A text editor over a WPF TextBox.</summary>
    public class TextEdit : BaseEdit
    {
        public TextEdit()
            : this(new TextBox())
        {
        }

        protected TextEdit(FrameworkElement editCore)
            : base(editCore)
        {
        }

        protected TextBox TextBox => (TextBox)EditCore;

        public override string Text
        {
            get { return TextBox.Text; }
            set { TextBox.Text = value; }
        }

        public bool IsReadOnly
        {
            get { return TextBox.IsReadOnly; }
            set { TextBox.IsReadOnly = value; }
        }

        public override void SelectAll()
        {
            TextBox.SelectAll();
        }
    }

    /// <summary>A text editor with a drop-down showing PopupContentTemplate.</summary>
    public class PopupBaseEdit : TextEdit
    {
        public static readonly DependencyProperty PopupContentTemplateProperty = DependencyProperty.Register(
            "PopupContentTemplate", typeof(ControlTemplate), typeof(PopupBaseEdit));

        public PopupBaseEdit()
            : base(new TextBox())
        {
            var popupContent = new Control();
            popupContent.SetBinding(TemplateProperty, new System.Windows.Data.Binding("PopupContentTemplate") { Source = this });
            var popup = new Popup { Child = popupContent, StaysOpen = false, PlacementTarget = TextBox, Placement = PlacementMode.Bottom };
            var button = new ToggleButton { Content = "...", Focusable = false };
            button.SetBinding(ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding("IsOpen") { Source = popup, Mode = System.Windows.Data.BindingMode.TwoWay });
            DockPanel.SetDock(button, Dock.Right);
            var panel = new DockPanel();
            panel.Children.Add(button);
            panel.Children.Add(popup);
            panel.Children.Add(TextBox);
            Content = panel;
        }

        public ControlTemplate PopupContentTemplate
        {
            get { return (ControlTemplate)GetValue(PopupContentTemplateProperty); }
            set { SetValue(PopupContentTemplateProperty, value); }
        }
    }

    /// <summary>A drop-down editor over an editable WPF ComboBox; the value is the chosen item, else the typed text.</summary>
    public class ComboBoxEdit : BaseEdit
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            "ItemsSource", typeof(System.Collections.IEnumerable), typeof(ComboBoxEdit),
            new PropertyMetadata((d, e) => { ((ComboBoxEdit)d).ComboBox.ItemsSource = (System.Collections.IEnumerable)e.NewValue; ((ComboBoxEdit)d).SelectValueItem(); }));

        public ComboBoxEdit()
            : base(new ComboBox { IsEditable = true })
        {
            ComboBox.SelectionChanged += (s, e) => DoValidate();
        }

        private ComboBox ComboBox => (ComboBox)EditCore;

        public System.Collections.IEnumerable ItemsSource
        {
            get { return (System.Collections.IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public string DisplayMember
        {
            get { return ComboBox.DisplayMemberPath; }
            set { ComboBox.DisplayMemberPath = value; }
        }

        /// <summary>The member of the chosen item that becomes the value (the item itself when unset).</summary>
        public string ValueMember
        {
            get { return ComboBox.SelectedValuePath; }
            set { ComboBox.SelectedValuePath = value; }
        }

        public override string Text
        {
            get { return ComboBox.Text; }
            set { ComboBox.Text = value; }
        }

        protected override object PendingValue => (string.IsNullOrEmpty(ValueMember) ? ComboBox.SelectedItem : ComboBox.SelectedValue) ?? ComboBox.Text;

        protected override void OnEditValueChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnEditValueChanged(e);
            SelectValueItem();
        }

        /// <summary>
        /// With a ValueMember, the item that holds the edit value is the chosen one, as in DevExpress; the two are compared
        /// as text, so that a number (an int column's 2) finds its item (the value "2").
        /// </summary>
        private void SelectValueItem()
        {
            var text = EditValue?.ToString();
            if (string.IsNullOrEmpty(ValueMember) || ItemsSource == null || text == null)
            {
                return;
            }

            foreach (var item in ItemsSource)
            {
                if (item != null && System.ComponentModel.TypeDescriptor.GetProperties(item)[ValueMember]?.GetValue(item)?.ToString() == text)
                {
                    if (ComboBox.SelectedItem != item)
                    {
                        ComboBox.SelectedItem = item;
                    }

                    return;
                }
            }
        }

        public override void SelectAll()
        {
            ComboBox.ApplyTemplate();
            (ComboBox.Template.FindName("PART_EditableTextBox", ComboBox) as TextBox)?.SelectAll();
        }
    }
}
