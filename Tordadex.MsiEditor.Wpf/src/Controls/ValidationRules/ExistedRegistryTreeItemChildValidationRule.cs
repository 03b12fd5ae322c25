using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using Tordadex.MsiEditor.MsiDataModel.Lookup.LookupMaps;
using Tordadex.MsiEditor.Wpf;
using TranslationByMarkupExtension;

namespace Tordadex.MsiEditor.Wpf.Controls.ValidationRules
{
    /// <summary>
    /// Rejects a registry key name that matches, ignoring case, the name of another child under the
    /// same parent as the selected item.
    /// </summary>
    public class ExistedRegistryTreeItemChildValidationRule : ValidationRule
    {
        #region Public Properties

        public RegistryTreeItem SelectedRegistryInTree { get; set; }
        #endregion Public Properties

        #region Public Methods

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var stringValue = value as string;
            //error message
            string textResult = TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource(nameof(Resources.RegistryKeyExists));
            var registryTreeItem = SelectedRegistryInTree;

            // Nothing to compare against without a selected item or its parent, so the value
            // passes.
            if (stringValue == null || registryTreeItem == null || null == registryTreeItem.Parent)
                return new ValidationResult(true, null);

            // Copied into a new list so removing the selected item below leaves the tree's own
            // children untouched.
            var children = new List<TreeItemBase>(registryTreeItem.Parent.Children); //Вытягиваем всех дочерних членов родительского регистра выделенного в данный момент элемента

            if (children.Count() == 0) //Если в параметрах регистра нет дочерних элементов, выходим с проверки
                return new ValidationResult(true, null);

            // The selected item is excluded so keeping its current name is not reported as a
            // duplicate.
            children.Remove(registryTreeItem); //Remove the item we have selected at the moment

            // We Check if list of the other children contain duplicate element
            if (children.FirstOrDefault(el => string.Equals(el.Name, stringValue, StringComparison.InvariantCultureIgnoreCase)) == null)
                return new ValidationResult(true, null);

            return new ValidationResult(false, textResult);
        }

        #endregion Public Methods
    }
}
