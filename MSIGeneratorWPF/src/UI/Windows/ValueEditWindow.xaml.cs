/*
 * Asks for one value through a title, a label, preset text and a button caption. The constructor
 * clears GeneralConfiguration.EditedValue. OK trims the text and checks it against each enabled
 * rule. On the first failing rule it shows that rule's message in tbError and stays open.
 * Otherwise it stores the value and sets DialogResult.
 */
using System.IO;
using System.Windows;
using BusinessLayer.Configurations;
using MSIGeneratorWPF.BAL.Wrappers;

namespace MSIGeneratorWPF.UI.Windows
{
    /// <summary>
    /// Asks for one value (e.g. an exclusion list's name); OK puts it in GeneralConfiguration.EditedValue.
    /// IsFileNameChecked refuses characters a file name can't hold; IsExclNameChecked refuses the name of an existing exclusion list.
    /// </summary>
    public partial class ValueEditWindow : Window
    {
        public ValueEditWindow(string title, string label, string value, string buttonText)
        {
            InitializeComponent();
            Title = title;
            tbLabel.Text = label;
            tbValue.Text = value;
            btnOk.Content = buttonText;
            // This is cleared here so that closing without OK leaves EditedValue empty, not
            // holding a value from an earlier dialog.
            GeneralConfiguration.EditedValue = string.Empty;
        }

        public bool IsFileNameChecked { get; set; }

        public bool IsExclNameChecked { get; set; }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // The text is trimmed first, so the checks and EditedValue see the same text; for
            // example, " Base " is checked and stored as "Base".
            string value = tbValue.Text.Trim();
            string error = null;
            // Only one error is shown; when both flags are set, a bad file name skips the
            // exclusion check. That check looks for value + ".exl" in the configuration's
            // ExclusionFolder, and the check passes when Pools has no ConfigurationWrapper.
            if (IsFileNameChecked && value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                error = "The name holds characters a file name can't have.";
            }
            else if (IsExclNameChecked && Pools.GetWrapper(FormName.Configuration) is ConfigurationWrapper configuration &&
                     File.Exists(Path.Combine(configuration.ConfigModel.ExclusionFolder, value + ".exl")))
            {
                error = "An exclusion list of that name exists.";
            }

            if (error != null)
            {
                tbError.Text = error;
                tbError.Visibility = Visibility.Visible;
                // DialogResult stays unset, so the window remains open for another try.
                return;
            }

            GeneralConfiguration.EditedValue = value;
            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return true.
            DialogResult = true;
        }
    }
}
