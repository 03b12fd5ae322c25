/*
 * Rejects a name that matches, ignoring case, another child of the selected directory's parent,
 * excluding the selected item itself. For example, renaming to "bin" fails if a sibling is named
 * "BIN".
 */
namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Windows.Controls;

    using Tordadex.MsiEditor.Wpf.ViewModels.Tree;

    public class ExistedDirectoryTreeItemChildValidationRule : ValidationRule
    {
        public UIDirectoryTreeItem SelectedDirectoryInTree { get; set; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var str = value as string;
            // A null anywhere along the selected item, parent or children chain makes the check
            // pass.
            if (SelectedDirectoryInTree?.Parent?.Children?.Any(item => string.Equals(item.Name, str, StringComparison.InvariantCultureIgnoreCase) && this.SelectedDirectoryInTree != item) == true)
            {
                var message = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("DirectoryRenameErrorMessage");
                return new ValidationResult(false, message);
            }

            return new ValidationResult(true, null);
        }
    }
}
