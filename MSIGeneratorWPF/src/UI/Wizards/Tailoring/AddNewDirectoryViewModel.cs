/*
 * Backs a dialog that adds one directory entry to a list it shares with its caller. The caller
 * passes in the list and a callback. The view binds ItemName and ItemNewValue and fires
 * AddItemCommand or CancelCommand with its window as the parameter. AddItem checks the name, then
 * the value, and only when both pass does it append a PropertyItem marked Added, close the window
 * and hand the new item to the callback. On any failed check an error box is shown, and the list
 * and the window are left as they are.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BusinessLayer.Common.Messaging;
using MSIGeneratorWPF.BAL.ValidationRules;
using MSIGeneratorWPF.UI.Wizards.TailoringEntities;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MessageBox;
using VALVINEX.Common.UI.Core;

namespace MSIGeneratorWPF.UI.Wizards.Tailoring
{
    public class AddNewDirectoryViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// Holds the caller's collection object itself, so items added here appear directly in the
        /// caller's list and in any views bound to it.
        /// </summary>
        private readonly ObservableCollection<PropertyItem> items;

        private ICommand addItemCommand;

        private ICommand cancelCommand;

        private System.Collections.ObjectModel.Collection<System.Windows.Controls.ValidationRule> errorValidationRules;

        private string itemName;

        private string itemNewValue;

        /// <summary>
        /// Invoked with the new item after it has been added and the window closed. In the
        /// captured-changes step it moves the directory view's current item to the new entry.
        /// </summary>
        private Action<PropertyItem> selectItemAction; 

        #endregion

        public AddNewDirectoryViewModel(ObservableCollection<PropertyItem> items, Action<PropertyItem> selectItemAction)
        {
            // AddItem invokes this callback without a null test, so a missing callback is rejected
            // here at construction.
            if (selectItemAction == null)
            {
                throw new ArgumentNullException("selectItemAction");
            }
            
            this.items = items;
            // Both fields start as empty strings and raise change notifications, so the dialog
            // opens with blank boxes.
            this.ItemName = string.Empty;
            this.ItemNewValue = string.Empty;
            this.selectItemAction = selectItemAction;
        }

        #region Commands

        public ICommand AddItemCommand
        {
            get
            {
                // Created on first read and reused afterwards, so every binding sees the same
                // command instance.
                return addItemCommand ?? (addItemCommand = new BaseCommand(AddItem));
            }
        }

        public ICommand CancelCommand
        {
            get
            {
                return cancelCommand ?? (cancelCommand = new BaseCommand(CloseWindow));
            }
        } 

        #endregion

        #region Data properties

        public string Title
        {
            get
            {
                return Messages.GetText("TailoringDialogAddNewDirectoryTitle");
            }
        }

        public string ItemName
        {
            get
            {
                return this.itemName;
            }

            set
            {
                this.itemName = value;
                OnPropertyChanged(() => ItemName);
            }
        }

        public string ItemNewValue
        {
            get
            {
                return this.itemNewValue;
            }

            set
            {
                this.itemNewValue = value;
                OnPropertyChanged(() => ItemNewValue);
            }
        }

        public bool ItemNameHasError
        {
            get;
            set;
        }

        #endregion

        #region Private members

        private void AddItem(object param)
        {
            // The name is checked first. A duplicate or invalid name stops here, so the value rule
            // never runs and only one error box appears.
            if (!ValidateItemName())
            {
                return;
            }

            if (!ValidateItemValue())
            {
                return;
            }

            // OldValue is empty because the entry is new, and CapturedState Added marks it as
            // created in this dialog.
            PropertyItem newItem = new PropertyItem
            {
                CapturedState = ItemCapturedState.Added,
                Name = this.ItemName,
                NewValue = this.ItemNewValue,
                OldValue = string.Empty
            };
            // Added before the callback runs, so a callback that selects the item (such as
            // MoveCurrentTo on a view of this list) finds it in the collection.
            this.items.Add(newItem);
            this.CloseWindow(param);
            selectItemAction(newItem);
        }

        private bool ValidateItemValue()
        {
            // The value rule is given a null culture, and its result decides whether the item may
            // be added.
            var result = new InstallTailorDirectoryValueValidationRule().Validate(this.ItemNewValue, null);
            if (!result.IsValid)
            {
                // The format text receives the field label "New value" and the rule's error
                // content as its two arguments.
                ValvinexMessageBox.Show(
                    "Error",
                    string.Format(Messages.GetText("TailoringFieldHasError"), "New value", result.ErrorContent));
                return false;
            }

            return true;
        }

        private bool ValidateItemName()
        {
            // The duplicate check ignores case: with an existing "INSTALLDIR", entering
            // "installdir" is rejected before the name rule runs.
            if (this.items.Any(i => i.Name.Equals(this.ItemName, StringComparison.InvariantCultureIgnoreCase)))
            {
                ValvinexMessageBox.Show("Error", Messages.GetText("TailoringErrorItemAlreadyExistsInList"));
                return false;
            }
            
            var result = new PublicPropertyNameValidationRule().Validate(this.ItemName, null);
            if (!result.IsValid)
            {
                ValvinexMessageBox.Show("Error", string.Format(Messages.GetText("TailoringFieldHasError"), "Item", result.ErrorContent));
                return false;
            }            

            return true;
        }

        private void CloseWindow(object param)
        {
            // If param is not a Window, including null, nothing is closed, but AddItem still adds
            // the item and calls the callback.
            var window = param as Window;
            if (object.ReferenceEquals(window, null))
            {
                return;
            }

            window.Close();
        } 

        #endregion
    }
}
