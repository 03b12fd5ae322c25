namespace Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using DevExpress.Xpf.Editors;
    using DevExpress.Xpf.Grid;
    using Tordadex.MsiEditor.Helpers;
    using Tordadex.MsiEditor.MsiDataModel;
    using Tordadex.MsiEditor.Wpf.Helpers;
    using Tordadex.MsiEditor.Wpf.Helpers.Validators;
    using Tordadex.MsiEditor.Wpf.ViewModels.TablesTab;
    using Tordadex.MsiEditor.Wpf.ViewModels.TablesTab.CellViewModels;

    /// <summary>
    /// Represents base class of cell editing controls
    /// </summary>
    public abstract class GridCellControl : UserControl
    {
        /// <summary>
        /// <see cref="DependencyProperty"/> for <see cref="ColumnInfo"/>
        /// </summary>
        public static readonly DependencyProperty ColumnInfoProperty =
            DependencyProperty.Register(
                "ColumnInfo",
                typeof(ColumnViewModel), 
                typeof(GridCellControl),
                new PropertyMetadata(ColumnInfoChanged));

        /// <summary>
        /// <see cref="DependencyProperty"/> for <see cref="CurrentMsiRow"/>
        /// </summary>
        public static readonly DependencyProperty CurrentMsiRowProperty =
            DependencyProperty.Register(
                "CurrentMsiRow", 
                typeof(MsiRow), 
                typeof(GridCellControl));

        /// <summary>
        /// <see cref="DependencyProperty"/> for <see cref="CurrentValue"/>
        /// </summary>
        public static readonly DependencyProperty CurrentValueProperty =
            DependencyProperty.Register(
                "CurrentValue", 
                typeof(object), 
                typeof(GridCellControl));

        /// <summary>
        /// <see cref="DependencyProperty"/> for <see cref="Value"/>
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(
                "Value", 
                typeof(object), 
                typeof(GridCellControl),
                new PropertyMetadata(PropertyChangedCallBack));

        /// <summary>
        /// <see cref="DependencyProperty"/> for <see cref="CellViewModel"/>
        /// </summary>
        public static DependencyProperty CellViewModelProperty =
            DependencyProperty.Register(
                "CellViewModel",
                typeof(ICellViewModel),
                typeof(GridCellControl));

        /// <summary>
        /// <see cref="DependencyProperty"/> for <see cref="IsValid"/>
        /// </summary>
        public static DependencyProperty IsValidProperty =
            DependencyProperty.Register(
                "IsValid",
                typeof(bool),
                typeof(GridCellControl), 
                new PropertyMetadata(true));

        /// <summary>
        /// TextBox to move initial text caret when cell is editing
        /// </summary>
        private TextBox textBox;

        /// <summary>
        /// Holds previous value of CurrentValue property
        /// (prevents sending unnecessary events)
        /// </summary>
        private object lastCheckedCurrentValue;

        /// <summary>
        /// Holds previous value of Value property
        /// (prevents sending unnecessary events)
        /// </summary>
        private object lastCheckedValue;
        /// <summary>
        /// Row value read just before a commit, kept so OnCanceledEditingKeyField can put it back
        /// when a key-field edit is cancelled.
        /// </summary>
        private object oldValue;

        /// <summary>
        /// Gets or sets result for Validation event
        /// </summary>
        public bool IsValid
        {
            get { return (bool)GetValue(IsValidProperty); }
            protected set { SetValue(IsValidProperty, value); }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GridCellControl"/> class.
        /// </summary>
        protected GridCellControl()
        {
            // Grid lookup and CellViewModel subscription wait for Loaded, because the ancestors
            // and bindings are only in place after load.
            Loaded += OnLoaded;
            Name = "GridCellControl";
        }

        /// <summary>
        /// Gets or sets <see cref="ICellViewModel"/>
        /// </summary>
        public ICellViewModel CellViewModel
        {
            get { return (ICellViewModel)GetValue(CellViewModelProperty); }
            set { SetValue(CellViewModelProperty, value); }
        }

        /// <summary>
        /// Gets or sets <see cref="ColumnViewModel"/>
        /// </summary>
        public ColumnViewModel ColumnInfo
        {
            get { return (ColumnViewModel)GetValue(ColumnInfoProperty); }

            set { SetValue(ColumnInfoProperty, value); }
        }

        /// <summary>
        /// Gets or sets <see cref="MsiRow"/>
        /// </summary>
        public MsiRow CurrentMsiRow
        {
            get { return (MsiRow)GetValue(CurrentMsiRowProperty); }

            set { SetValue(CurrentMsiRowProperty, value); }
        }

        /// <summary>
        /// Gets or sets <see cref="CurrentValue"/>
        /// </summary>
        public object CurrentValue
        {
            get { return GetValue(CurrentValueProperty); }

            set { SetValue(CurrentValueProperty, value); }
        }

        /// <summary>
        /// Gets or sets <see cref="Value"/>
        /// </summary>
        public object Value
        {
            get { return GetValue(ValueProperty); }

            set { SetValue(ValueProperty, value); }
        }

        /// <summary>
        /// Gets or sets the cell value validator
        /// </summary>
        protected MsiValueValidator Validator { get; set; }

        /// <summary>
        /// Process key press
        /// </summary>
        /// <param name="keyEventArgs">Argument with processed key</param>
        public virtual void ProcessKeyEvent(KeyEventArgs keyEventArgs)
        {
        }

        /// <summary>
        /// Passes a key press to the inner text box and moves focus on Escape or Return
        /// </summary>
        /// <param name="textEdit">Text edit</param>
        /// <param name="keyEventArgs">Key press event args</param>
        protected void MoveTextEditCaretIndex(DependencyObject textEdit, KeyEventArgs keyEventArgs)
        {
            // The enclosing grid receives the focus move after a plain Escape or Return.
            GridControl grid = VisualHelper.FindAncestor<GridControl>(textEdit);

            // textBox is only set by OnLoadedInsideGrid when the editor core is a TextBox;
            // otherwise no key is forwarded.
            if (this.textBox == null)
            {
                return;
            }

            // A KeyEventArgs needs a PresentationSource, and a text box not yet connected to a
            // window has none.
            var source = PresentationSource.FromVisual(this.textBox);
            if (source == null)
            {
                return;
            }

            // Re-raises the key as a new KeyDown on the inner text box, with the primary keyboard
            // and timestamp 0, so the text box handles it as if typed there.
            this.textBox.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, source, 0, keyEventArgs.Key)
                { RoutedEvent = Keyboard.KeyDownEvent });

            // Plain Escape drops the pending text by resetting CurrentValue to the committed Value
            // before leaving the cell; Escape with a modifier only reaches the text box.
            if (keyEventArgs.Key == Key.Escape && keyEventArgs.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                CurrentValue = Value;
                grid.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
            else
            {
                if (keyEventArgs.Key == Key.Return && keyEventArgs.KeyboardDevice.Modifiers == ModifierKeys.None)
                {
                    // Plain Return keeps the pending text; the commit happens in
                    // OnPreviewLostKeyboardFocus when focus leaves.
                    grid.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                }
            }
        }

        /// <summary>
        /// Updates for grid cell
        /// </summary>
        protected virtual void OnLoadedInsideGrid(object sender, RoutedEventArgs e)
        {
            var editor = sender as TextEdit;
            if (editor == null)
            {
                return;
            }

            // Each text change in the inner TextBox is mirrored into CurrentValue.
            textBox = editor.EditCore as TextBox;
            if (textBox != null)
            {
                textBox.TextChanged -= OnTextChanged;
                textBox.TextChanged += OnTextChanged;
            }
        }

        /// <summary>
        /// Loses focus control
        /// </summary>
        /// <param name="e">Event arguments</param>
        protected override void OnPreviewLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            // == on object compares references, so this returns early only when both hold the same
            // instance; equal text in two string instances goes on.
            if (CurrentValue == Value)
            {
                return;
            }

            // The duplicate-key check runs only when the mouse is away from this control, or
            // Tab, Return or Escape is down; otherwise the code goes straight to the commit step.
            if (!IsMouseOver ||
                e.KeyboardDevice.IsKeyDown(Key.Tab) ||
                e.KeyboardDevice.IsKeyDown(Key.Return) ||
                e.KeyboardDevice.IsKeyDown(Key.Escape))
            {
                // Without a column or a pending value there is nothing to check, and nothing is
                // committed.
                if (ColumnInfo == null || CurrentValue == null)
                {
                    return;
                }

                // The same pair already passed the check, so the focus change is cancelled by
                // Handled = true, and nothing is checked or committed again.
                if (lastCheckedCurrentValue == CurrentValue && lastCheckedValue == Value)
                {
                    e.Handled = true;
                    return;
                }

                // Remembers the checked pair for the guard above.
                lastCheckedCurrentValue = CurrentValue;
                lastCheckedValue = Value;

                // The pending text is compared against the primary keys of the other rows in this
                // column; on a duplicate the user is told and the cell reverts to Value without a
                // commit.
                if (CurrentMsiRow?.Table != null &&
                    CurrentMsiRow.Table.IsPKDuplicated(CurrentMsiRow, ColumnInfo.ColumnName, CurrentValue.ToString()))
                {
                    global::VALVINEX.Common.MessageBox.ValvinexMessageBox.Show(
                        TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ValidationError"),
                        TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("DublRowError"));
                    CurrentValue = Value;
                    return;
                }
            }

            // IsValid holds the result of the last ValidateData call.
            if (IsValid)
            {
                if (CurrentMsiRow != null)
                {
                    // Read before Value changes, so it still holds the pre-edit value.
                    oldValue = CurrentMsiRow[ColumnInfo.ColumnName];
                }

                // Setting Value runs PropertyChangedCallBack, which copies it back into
                // CurrentValue.
                Value = CurrentValue;

                // UpdateSource pushes the value to the source now, whatever UpdateSourceTrigger
                // the binding uses.
                BindingExpression be = GetBindingExpression(ValueProperty);
                if (be != null)
                {
                    be.UpdateSource();
                }
            }
            else
            {
                // Going through null forces a change notification even when both already hold the
                // same instance, so the editor shows the committed value again.
                CurrentValue = null;
                CurrentValue = Value;
            }
        }

        private void OnCanceledEditingKeyField(object sender, EventArgs eventArgs)
        {
            // Restores only when a value was captured and it differs, by reference, from the
            // current Value.
            if (oldValue != null && Value != oldValue)
            {
                Value = oldValue;
            }
        }

        /// <summary>
        /// Validate data in the cell
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event arguments</param>
        protected virtual void ValidateData(object sender, ValidationEventArgs e)
        {
            // Without a validator for the column (see ColumnInfoChanged), every value passes.
            IsValid = false;
            if (Validator == null)
            {
                IsValid = e.IsValid = true;
                return;
            }

            // OnPreviewLostKeyboardFocus uses the stored result to choose between commit and
            // revert.
            IsValid = Validator.CheckIsValid(e.Value);
            e.IsValid = IsValid;
            if (!IsValid)
            {
                e.ErrorType = DevExpress.XtraEditors.DXErrorProvider.ErrorType.Critical;
                e.ErrorContent = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("ValidationError");
            }
        }

        /// <summary>
        /// The column info property changed callback
        /// </summary>
        /// <param name="d">The dependency object</param>
        /// <param name="e">The event arguments</param>
        private static void ColumnInfoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var cellControl = d as GridCellControl;
            var columnInfo = e.NewValue as ColumnViewModel;

            if (cellControl == null || columnInfo == null)
            {
                return;
            }

            // The validator is rebuilt when the column changes; a null column keeps the previous
            // validator.
            cellControl.Validator = MsiValueValidator.GetValidator(columnInfo);
        }

        /// <summary>
        /// The property changed callback
        /// </summary>
        /// <param name="d">The dependency object</param>
        /// <param name="arg">The event argument</param>
        private static void PropertyChangedCallBack(DependencyObject d, DependencyPropertyChangedEventArgs arg)
        {
            var cellControl = d as GridCellControl;

            if (cellControl == null)
            {
                return;
            }

            // Any change to Value, from the binding or a commit, resets the pending value to it.
            cellControl.CurrentValue = cellControl.Value;
        }

        /// <summary>
        /// The on loaded event handler
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The event arguments</param>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Grid-specific wiring is done only when the control is hosted inside a GridControl.
            if (Helper.FindAncestor<GridControl>(this) != null)
            {
                OnLoadedInsideGrid(sender, e);
            }

            if (CellViewModel != null)
            {
                // Removing before adding keeps a single subscription when Loaded fires more than
                // once.
                CellViewModel.CanceledEditingKeyFieldEvent -= OnCanceledEditingKeyField;
                CellViewModel.CanceledEditingKeyFieldEvent += OnCanceledEditingKeyField;
            }
        }

        /// <summary>
        /// Text changed handler
        /// </summary>
        /// <param name="sender">Sender. Must be a <see cref="FrameworkElement"/></param>
        /// <param name="textChangedEventArgs">Event args</param>
        private void OnTextChanged(object sender, TextChangedEventArgs textChangedEventArgs)
        {
            // Mirrors every keystroke into CurrentValue without committing it.
            CurrentValue = textBox.Text;
        }
    }
}
