/*
 * Code-behind for a window that lists regular-expression rules and lets the user sort, test, add,
 * edit and remove them. The constructor binds the window to the wrapper stored in Pools under
 * FormName.RegularExpressionList. Each handler looks that wrapper up again in Pools instead of
 * keeping a reference. The selection handler keeps listSelectedItems in step with the list view,
 * and the remove handler deletes those items from the collection that FormType picks on the
 * configuration or profile-settings wrapper. Add and edit open the same add/edit form, and Cancel
 * or closing the window releases the pool entry.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using BusinessLayer.Common;
using BusinessLayer.Common.Messaging;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Wrappers;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MessageBox;

namespace MSIGeneratorWPF.UI.Settings
{
    public partial class RegularExpressionListWindow : Window
    {
        /// <summary>
        /// Mirrors the list view's multi-selection, built from the AddedItems and RemovedItems
        /// deltas in lvRegExps_SelectionChanged, and read by btnRemove_Click to know what to
        /// delete.
        /// </summary>
        private readonly List<RegularExpression> listSelectedItems = new List<RegularExpression>();

        public RegularExpressionListWindow()
        {
            try
            {
                InitializeComponent();

                // Bindings in the window's XAML resolve against the pooled wrapper, so edits made
                // through it show here.
                DataContext = Pools.GetWrapper(FormName.RegularExpressionList);

                // A missing or wrongly typed wrapper throws here so the catch below logs it and
                // shows a message box; the window still opens, but the column width is left
                // unchanged.
                if (!(DataContext is RegularExpressionListWrapper currentRegularExpressionList))
                {
                    throw new Exception();
                }

                if (currentRegularExpressionList.FormType == RegExpType.Shortcuts ||
                    currentRegularExpressionList.FormType == RegExpType.IniFile ||
                    currentRegularExpressionList.FormType == RegExpType.FileAppend)
                {
                    // For these three rule kinds the gvcIncl column gets a width of 100; for any
                    // other kind it keeps the width set in XAML.
                    gvcIncl.Width = 100;
                }
            }
            catch (Exception exception)
            {
                Logger.Log(LogLevel.Error, exception, exception.Message);
                ValvinexMessageBox.Show("Error", exception.Message, ValvinexMessageBoxImage.Error);
            }
        }

        private void ListView_Click(object sender, RoutedEventArgs e)
        {
            ListView listView = sender as ListView;

            // Clicks on toggle buttons inside rows, such as a check box in a cell, bubble up to
            // this handler too; returning here keeps them from starting a sort.
            if (e.OriginalSource is ToggleButton)
            {
                return;
            }

            if (!(e.OriginalSource is GridViewColumnHeader clickedHeader))
            {
                return;
            }

            // A header with no column, such as the filler header WPF draws past the last column,
            // cannot be sorted.
            if (clickedHeader.Column == null)
            {
                return;
            }

            Binding binding = clickedHeader.Column.DisplayMemberBinding as Binding;

            Grid grid = null;
            if (clickedHeader.Column.CellTemplate != null)
            {
                // LoadContent builds a new instance of the cell template only to read the Name of
                // its root Grid, which serves as the sort key for template columns.
                grid = clickedHeader.Column.CellTemplate.LoadContent() as Grid;
            }

            string sortBy = string.Empty;

            // A bound column sorts by its binding path, and that takes priority over a template's
            // Grid name; a column with neither yields an empty key and is ignored below.
            if (binding != null)
            {
                sortBy = binding.Path.Path;
            }
            else if (grid != null)
            {
                sortBy = grid.Name;
            }

            if (string.IsNullOrEmpty(sortBy))
            {
                return;
            }

            if (!(Pools.GetWrapper(FormName.CreateMSI) is CreateMSIWrapper createMSIWrapper))
            {
                return;
            }

            if (!(Pools.GetWrapper(FormName.RegularExpressionList) is RegularExpressionListWrapper regularExpressionListWrapper))
            {
                return;
            }

            // Drawing the sort arrow and sorting are left to CreateMSIWrapper, which gets this
            // wrapper's Sort method to call. If either wrapper is missing from the pool, the
            // header click does nothing.
            createMSIWrapper.ShowSortingArrow(clickedHeader, listView, sortBy, regularExpressionListWrapper.Sort);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Pools.Close(FormName.RegularExpressionList);
        }

        private void btnTest_Click(object sender, RoutedEventArgs e)
        {
            // With no rule selected there is nothing to test.
            if (!(Pools.GetWrapper(FormName.RegularExpressionList) is RegularExpressionListWrapper currentRegularExpressionList) || currentRegularExpressionList.SelectedRegExp == null)
            {
                return;
            }

            try
            {
                // An invalid pattern makes the Regex constructor throw, and the catch below shows
                // the error text. Match succeeds when the pattern occurs anywhere in the trimmed
                // sample, not only when it covers the whole sample, ignoring case as the rules do
                // where they are applied.
                Regex regex = new Regex(currentRegularExpressionList.SelectedRegExp.RegExp, RegexOptions.IgnoreCase);

                // For example, the pattern \.exe against the sample " Setup.EXE " is tested on
                // "Setup.EXE" and succeeds.
                if (regex.Match(tbTest.Text.Trim()).Success)
                {
                    // Exactly one of the OK, warning and error texts is shown in each branch, and
                    // the result group is made visible in every case.
                    tbWarn.Visibility = Visibility.Collapsed;
                    tbError.Visibility = Visibility.Collapsed;
                    tbOk.Visibility = Visibility.Visible;
                    gbTestResult.Visibility = Visibility.Visible;
                }
                else
                {
                    tbWarn.Visibility = Visibility.Visible;
                    tbError.Visibility = Visibility.Collapsed;
                    tbOk.Visibility = Visibility.Collapsed;
                    gbTestResult.Visibility = Visibility.Visible;
                }
            }
            catch (Exception exception)
            {
                // The failure is logged as a warning under the localized test caption, and only
                // the error indicator is shown.
                Logger.Log(LogLevel.Warning, Messages.GetText("REGEXPLIST_TEST"), exception.Message);
                tbWarn.Visibility = Visibility.Collapsed;
                tbError.Visibility = Visibility.Visible;
                tbOk.Visibility = Visibility.Collapsed;
                gbTestResult.Visibility = Visibility.Visible;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Closing the window by any means releases the pool entry, the same call Cancel makes.
            Pools.Close(FormName.RegularExpressionList);
        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.MessageBoxResult msgBoxRes = MsgBoxWPFWrapper.ShowMessage(
                Messages.GetText("Delete"),
                Messages.GetText("CONFIRMATIO_REQUEST"),
                false, true).ButtonClicked;

            // Only Cancel aborts; any other button result goes on to delete.
            if (msgBoxRes == System.Windows.MessageBoxResult.Cancel)
            {
                return;
            }

            // Either wrapper may be null here. Each case below checks only the one it uses, so a
            // missing wrapper means nothing is removed and no message is shown.
            ProfileSettingsWrapper currentProfileSettings = Pools.GetWrapper(FormName.ProfileSettings) as ProfileSettingsWrapper;
            ConfigurationWrapper currentConfiguration = Pools.GetWrapper(FormName.Configuration) as ConfigurationWrapper;

            if (!(Pools.GetWrapper(FormName.RegularExpressionList) is RegularExpressionListWrapper currentRegularExpressionList))
            {
                return;
            }

            // Make a copy because listSelectedItems changes while the reg exps are removed
            List<RegularExpression> itemsToRemove = new List<RegularExpression>(listSelectedItems);

            // AppSetting, IniFile and FileAppend rules live on the configuration model, while
            // AppInstallerFiles and Shortcuts rules live on the profile settings. Any other
            // FormType removes nothing.
            switch (currentRegularExpressionList.FormType)
            {
                case RegExpType.AppSetting:
                {
                    if (currentConfiguration != null)
                    {
                        foreach (RegularExpression regularExpression in itemsToRemove)
                        {
                            currentConfiguration.ConfigModel.AppSettingRegExps.Remove(regularExpression);
                        }
                    }
                    break;
                }
                case RegExpType.AppInstallerFiles:
                {
                    if (currentProfileSettings != null)
                    {
                        foreach (RegularExpression regularExpression in itemsToRemove)
                        {
                            currentProfileSettings.FileTypesRegExp.Remove(regularExpression);
                        }
                    }
                    break;
                }
                case RegExpType.Shortcuts:
                {
                    if (currentProfileSettings != null)
                    {
                        foreach (RegularExpression regularExpression in itemsToRemove)
                        {
                            currentProfileSettings.ShortcutRegExps.Remove(regularExpression);
                        }
                    }
                    break;
                }
                case RegExpType.IniFile:
                {
                    if (currentConfiguration != null)
                    {
                        foreach (RegularExpression regularExpression in itemsToRemove)
                        {
                            currentConfiguration.ConfigModel.IniFileRegExps.Remove(regularExpression);
                        }
                    }
                    break;
                }
                case RegExpType.FileAppend:
                {
                    if (currentConfiguration != null)
                    {
                        foreach (RegularExpression regularExpression in itemsToRemove)
                        {
                            currentConfiguration.ConfigModel.AppendedFileRegExps.Remove(regularExpression);
                        }
                    }
                    break;
                }
            }
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            if (Pools.GetWrapper(FormName.RegularExpressionList) is RegularExpressionListWrapper currentRegularExpressionList)
            {
                // Clearing the selection before opening the shared add/edit form is what tells an
                // add apart from an edit, which opens the same form with SelectedRegExp left as it
                // is.
                currentRegularExpressionList.SelectedRegExp = null;
            }
            Pools.Show(FormName.RegularExpressionAddEdit);
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            Pools.Show(FormName.RegularExpressionAddEdit);
        }

        private void lvRegExps_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Test, Edit and Remove are enabled only while a rule is selected, which keeps them
            // from running without a selection.
            if (lvRegExps.SelectedItem == null)
            {
                btnTest.IsEnabled = false;
                btnEdit.IsEnabled = false;
                btnRemove.IsEnabled = false;
            }
            else
            {
                btnTest.IsEnabled = true;
                btnEdit.IsEnabled = true;
                btnRemove.IsEnabled = true;
            }

            // The event carries only the change in selection. Applying additions then removals
            // keeps listSelectedItems equal to the current selection, for example selecting A,
            // then B with Ctrl, then clicking C alone leaves just C.
            if (e.AddedItems.Count > 0)
            {
                foreach (RegularExpression regularExp in e.AddedItems)
                {
                    listSelectedItems.Add(regularExp);
                }
            }

            if (e.RemovedItems.Count > 0)
            {
                foreach (RegularExpression regularExp in e.RemovedItems)
                {
                    listSelectedItems.Remove(regularExp);
                }
            }
        }
    }
}
