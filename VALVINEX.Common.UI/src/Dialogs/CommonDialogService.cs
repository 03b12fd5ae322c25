using System;
using System.Collections.Generic;
using System.Linq;
using VALVINEX.Common.MessageBox;
using VALVINEX.Common.UI.Dialogs.Helpers;

namespace VALVINEX.Common.UI
{
    /// <summary>The generator's error dialogs, shown through the suite's message box.</summary>
    public class CommonDialogService
    {
        public void ShowErrorMessageDialog(string message)
        {
            ValvinexMessageBox.Show("Error", message, ValvinexMessageBoxImage.Error);
        }

        /// <summary>One line per failed field, e.g. "Version: The value is required".</summary>
        public void ShowValidationErrorsDialog(IEnumerable<PropertyValidationMessage> errors)
        {
            ValvinexMessageBox.Show("Validation errors", string.Join(Environment.NewLine, errors.Select(error => error.ToString())),
                ValvinexMessageBoxImage.Error);
        }
    }
}
