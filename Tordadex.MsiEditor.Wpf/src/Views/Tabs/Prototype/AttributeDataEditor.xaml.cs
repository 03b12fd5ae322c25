/*
 * Edits an integer attribute held in a grid cell, both as text in AttributePopupEdit and as a list
 * of flag checkboxes built from MaskedAttributes. Setting MaskedAttributes wraps each flag item in
 * a MaskedAttributeItem whose IsSet tracks whether the flag counts as present. Text changes flow
 * into UpdateCheckBoxes, which recomputes every IsSet from the parsed number. Clicking a list item
 * flows the other way: calculateAttributes rewrites the number according to the item's required,
 * incompatible and uncheck rules. A click also publishes AttributeChangedEvent when the editor
 * sits close enough under a FormulaBarControl.
 */
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Grid;
using Tordadex.MsiEditor.Annotations;
using Tordadex.MsiEditor.ConfigurationXmlStructure;
using Tordadex.MsiEditor.Extensions;
using Tordadex.MsiEditor.MsiDataModel;
using Tordadex.MsiEditor.MsiDataModel.Helpers;
using Tordadex.MsiEditor.Wpf.Events;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype
{
    /// <summary>
    /// Interaction logic for AttributeDataEditor.xaml
    /// </summary>
    public partial class AttributeDataEditor : GridCellControl
    {
        /// <summary>
        /// Committed cell value; navigation keys restore the edit text from it, discarding typed
        /// but uncommitted changes.
        /// </summary>
        public static readonly DependencyProperty AttributeValueProperty =
            DependencyProperty.Register("AttributeValue", typeof(object), typeof(AttributeDataEditor));

        public AttributeDataEditor()
        {
            InitializeComponent();
        }

        public object AttributeValue
        {
            get { return GetValue(AttributeValueProperty); }
            set { SetValue(AttributeValueProperty, value); }
        }

        /// <summary>
        /// Flag definitions from configuration; each change rebuilds the internal wrapper list
        /// through AttributesChanged.
        /// </summary>
        public static readonly DependencyProperty MaskedAttributesProperty =
            DependencyProperty.Register("MaskedAttributes",
                typeof(IEnumerable<MsiXmlFlagItem>),
                typeof(AttributeDataEditor), new PropertyMetadata(AttributesChanged));

        public IEnumerable<MsiXmlFlagItem> MaskedAttributes
        {
            get { return (IEnumerable<MsiXmlFlagItem>)GetValue(MaskedAttributesProperty); }
            set
            {
                SetValue(MaskedAttributesProperty, value);
            }
        }

        /// <summary>
        /// Copy of a flag definition plus an IsSet state that raises PropertyChanged, so observers
        /// see each checkbox recalculation.
        /// </summary>
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        private sealed class MaskedAttributeItem : MsiXmlFlagItem, INotifyPropertyChanged
        {
            public MaskedAttributeItem(MsiXmlFlagItem item)
            {
                FlagValue = item.FlagValue;
                FlagDescription = item.FlagDescription;
                IsSeparator = item.IsSeparator;
                IncompatibleFlags = item.IncompatibleFlags;
                RequiredFlags = item.RequiredFlags;
                InvisibleInCaseOfFlags = item.InvisibleInCaseOfFlags;
                UncheckIfAbsentRequiredFlags = item.UncheckIfAbsentRequiredFlags;
                ToolTip = item.ToolTip;
            }

            private bool isSet;

            public bool IsSet
            {
                get
                {
                    return isSet;
                }
                set
                {
                    // Notifies on every assignment, even an unchanged value, so the reset-then-set
                    // pass in UpdateCheckBoxes can raise two notifications per item.
                    isSet = value;
                    OnPropertyChanged(nameof(IsSet));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            [NotifyPropertyChangedInvocator]
            private void OnPropertyChanged(string propertyName)
            {
                var handler = PropertyChanged;

                handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public MsiXmlFlagItem SelectedItem { get; set; }

        /// <summary>
        /// Wrappers whose IsSet states UpdateCheckBoxes writes and calculateAttributes reads; null
        /// until MaskedAttributes has been set.
        /// </summary>
        private static readonly DependencyProperty MaskedAttributesInternalProperty =
            DependencyProperty.Register("MaskedAttributesInternal",
                typeof(IEnumerable<MaskedAttributeItem>),
                typeof(AttributeDataEditor));

        private IEnumerable<MaskedAttributeItem> MaskedAttributesInternal
        {
            get { return (IEnumerable<MaskedAttributeItem>)GetValue(MaskedAttributesInternalProperty); }
            set { SetValue(MaskedAttributesInternalProperty, value); }
        }

        public override void ProcessKeyEvent(KeyEventArgs keyEventArgs)
        {
            switch (keyEventArgs.Key)
            {
                case Key.Tab:
                case Key.Escape:
                case Key.PageUp:
                case Key.PageDown:
                case Key.End:
                case Key.Home:
                case Key.Left:
                case Key.Up:
                case Key.Right:
                case Key.Down:
                    // Leaving the cell by any of these keys reverts the text to the stored value.
                    AttributePopupEdit.Text = AttributeValue?.ToString();
                    break;
                case Key.Return:
                    // Return is ignored while the base control reports the input invalid;
                    // otherwise the caret handling is left to the base helper.
                    if (!IsValid) return;
                    MoveTextEditCaretIndex(AttributePopupEdit, keyEventArgs);
                    break;
            }
        }



        protected override void OnLoadedInsideGrid(object sender, RoutedEventArgs e)
        {
            // Selecting everything means the first keystroke replaces the old number.
            AttributePopupEdit.Focus();
            AttributePopupEdit.SelectAll();
        }

        private static void AttributesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var editor = d as AttributeDataEditor;
            if (e.NewValue is IEnumerable<MsiXmlFlagItem> attr && editor != null)
            {
                // ToArray matters: a lazy Select would build new wrappers on each enumeration, so
                // IsSet values written in one pass would be lost by the next.
                editor.MaskedAttributesInternal = attr.Select(x => new MaskedAttributeItem(x)).ToArray();
            }
        }

        private void AttributePopupEdit_EditValueChanged(object sender, EditValueChangedEventArgs e)
        {
            UpdateCheckBoxes();
        }


        private void UpdateCheckBoxes()
        {
            // Empty or non-numeric text leaves the checkboxes as they were rather than clearing
            // them.
            if (string.IsNullOrEmpty(AttributePopupEdit.Text)) return;
            int currentValue;
            if (!int.TryParse(AttributePopupEdit.Text, out currentValue)) return;
            // All states start cleared so only flags confirmed below end up checked.
            MaskedAttributesInternal.ToList().ForEach(x => x.IsSet = false);
            // Larger flag values are considered first, so when two present flags are incompatible
            // the larger one wins and the smaller stays unchecked.
            foreach (var item in MaskedAttributesInternal.OrderByDescending(x => x.FlagValue))
            {
                if (currentValue.HasFlag(item.FlagValue))
                {
                    // set item as active unless a set item is incompatible with it
                    if (!(from it in MaskedAttributesInternal.Where(t => t.IsSet)
                         from incSet in it.IncompatibleFlags
                         select new { it, incSet }).Where(a => a.incSet.Equals(item.FlagValue) || item.IncompatibleFlags.Any(x => x.Equals(a.it.FlagValue))).Select(x => x.it).Any())
                    {
                        item.IsSet = true;
                    }

                    // Only the first required flag is checked; if it is absent from the value, the
                    // item stays unchecked even though its own value is present.
                    if (item.RequiredFlags.Count > 0 && !currentValue.HasFlag(item.RequiredFlags[0]))
                    {
                        item.IsSet = false;
                    }

                    // disable flag if counted incompatible
                    foreach (var invFlagValue in item.InvisibleInCaseOfFlags)
                    {
                        if (currentValue.HasFlag(invFlagValue))
                        {
                            item.IsSet = false;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Toggles the clicked flag in the numeric text and applies its rules; the checkbox states
        /// are not set here but follow from the rewritten text.
        /// </summary>
        private void calculateAttributes(string attributeValue, MsiXmlFlagItem selectedItem)
        {
            int numericValue;
            // TryParse yields 0 on failure, so an unparseable text is treated as no flags set.
            int.TryParse(attributeValue, out numericValue);

            // Items are matched by description, not by reference, to decide whether the clicked
            // flag is currently checked.
            if (MaskedAttributesInternal.FirstOrDefault(x => x.FlagDescription == selectedItem.FlagDescription && x.IsSet) != null)
            {
                // Unchecking just subtracts the value, e.g. text 12 with a checked flag of 4
                // becomes 8.
                numericValue -= selectedItem.FlagValue;   
            }
            else
            {
                var requiredFlagsAbsent = true;
                foreach (var reqFlagValue in selectedItem.RequiredFlags)
                {
                    if (numericValue.HasFlag(reqFlagValue))
                    {
                        requiredFlagsAbsent = false;
                        break;
                    }
                }

                // Runs only when the item has required flags and none of them is present: the
                // item's own value and its dependent flags are removed, then the first required
                // flag is added.
                if (requiredFlagsAbsent && selectedItem.RequiredFlags.Count > 0)
                {
                    if (numericValue.HasFlag(selectedItem.FlagValue))
                    {
                        numericValue -= selectedItem.FlagValue;
                    }

                    foreach (var uncheckFlagValue in selectedItem.UncheckIfAbsentRequiredFlags)
                    {
                        if (numericValue.HasFlag(uncheckFlagValue))
                        {
                            numericValue -= uncheckFlagValue;
                        }
                    }
                    numericValue += selectedItem.RequiredFlags[0];
                }

                // Conflicting flags are stripped before the clicked flag is added, largest first.
                foreach (var incompFlagValue in selectedItem.IncompatibleFlags.OrderByDescending(x => x).ToArray())
                {
                    if (numericValue.HasFlag(incompFlagValue))
                    {
                        numericValue -= incompFlagValue;
                    }
                }
                // The presence test keeps the flag from being added twice when the value already
                // contains it.
                if (!numericValue.HasFlag(selectedItem.FlagValue))
                {
                    numericValue += selectedItem.FlagValue;
                }
            }

            // Items without required flags clear their dependent flags on every click, whether
            // checking or unchecking.
            if (selectedItem.RequiredFlags.Count == 0)
            {
                foreach (var uncheckFlagValue in selectedItem.UncheckIfAbsentRequiredFlags)
                {
                    if (numericValue.HasFlag(uncheckFlagValue))
                    {
                        numericValue -= uncheckFlagValue;
                    }
                }
            }

            AttributePopupEdit.Text = numericValue.ToString();
        }

        private void AttributeListView1_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var listView = sender as ListView;
            if (listView == null) return;
            // The click usually lands on an element inside the row template, so the visual tree is
            // climbed until the containing ListViewItem is reached.
            var dep = (DependencyObject)e.OriginalSource;
            while ((dep != null) && !(dep is ListViewItem))
            {
                dep = VisualTreeHelper.GetParent(dep);
            }

            // Clicks outside any row, such as on empty list space, change nothing.
            if (dep == null) return;
            var clickedItem = (MaskedAttributeItem)listView.ItemContainerGenerator.ItemFromContainer(dep);

            listView.Focus();
            string currentAttributeValue = this.AttributePopupEdit.Text;

            calculateAttributes(currentAttributeValue, clickedItem);

            DependencyObject ancestor = this.GetParent();
            int levelsUp = 0;
            // Searches at most six parents for a FormulaBarControl; the loop also ends at six when
            // none is found.
            while (!(ancestor is FormulaBarControl) && levelsUp < 6)
            {
                ancestor = ((FrameworkElement)ancestor).GetParent();
                levelsUp++;
            }
            // Publishes only when the FormulaBarControl was found within five steps; a match on
            // the sixth step or no match at all sends nothing.
            if (levelsUp < 5)
            {
                // The event carries no payload, so subscribers must read the new value themselves.
                CoreHelper.EventAggregator.GetEvent<AttributeChangedEvent>().Publish(null);
            }
        }
    }
}
