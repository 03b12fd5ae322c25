/*
 * Backs a dialog that adds one property entry to a list it shares with its caller. It follows the
 * directory dialog: the view binds ItemName and ItemNewValue, and AddItemCommand, given the window
 * as parameter, checks the name and appends a PropertyItem marked AddedByUser. It then logs the
 * item, closes the window and passes the item to the caller's callback. Only the name is
 * validated, so any value, including an empty one, is accepted. WindowLoaded clears the value text
 * when the view loads.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BusinessLayer.Common.Messaging;
using MSIGeneratorWPF.BAL.ValidationRules;
using GalaSoft.MvvmLight.Threading;
using MSIGeneratorWPF.UI.Wizards.TailoringEntities;
using MSIGeneratorWPF.Utils;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MessageBox;
using VALVINEX.Common.UI.Core;

namespace MSIGeneratorWPF.UI.Wizards.Tailoring
{
    public class AddNewPropertyViewModel : ViewModelBase
    {
        #region Fields

        private readonly ObservableCollection<PropertyItem> items;

        private ICommand addItemCommand;

        private ICommand cancelCommand;

        private string itemName;

        private string itemNewValue;

        private Action<PropertyItem> selectItemAction;

        #endregion

        /// <summary>
        /// Rejects a null callback because AddItem invokes it without a check. The items collection
        /// is stored as given and is shared with the caller.
        /// </summary>
        public AddNewPropertyViewModel(ObservableCollection<PropertyItem> items, Action<PropertyItem> selectItemAction)
        {
            if (selectItemAction == null)
            {
                throw new ArgumentNullException("selectItemAction");
            }

            this.items = items;
            this.ItemName = string.Empty;
            this.ItemNewValue = string.Empty;
            this.selectItemAction = selectItemAction;
        }

        public ICommand WindowLoaded
        {
            get
            {
                // Unlike the other commands this one is not cached, so each read builds a new
                // Command. CheckBeginInvokeOnUI runs the reset at once when already on the UI
                // thread and otherwise queues it to the dispatcher.
                return new Command(
                    o =>
                    {
                        DispatcherHelper.CheckBeginInvokeOnUI(() =>
                        {
                            this.ItemNewValue = string.Empty;
                        });
                    }, null);
            }
        }

        #region Commands

        public ICommand AddItemCommand
        {
            get
            {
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
                return Messages.GetText("TailoringDialogAddNewPropertyTitle");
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
            // Only the name is checked; ItemNewValue goes into the item exactly as typed.
            if (!ValidateItemName())
            {
                return;
            }
            
            // Uses AddedByUser, not Added as in the directory dialog, so added properties carry a
            // different captured state from added directories.
            PropertyItem newItem = new PropertyItem
            {
                CapturedState = ItemCapturedState.AddedByUser,
                Name = this.ItemName,
                NewValue = this.ItemNewValue,
                OldValue = string.Empty
            };

            // Logged before the item enters the list. The log line carries the name and the value
            // separated by a space.
            Logger.Log(LogLevel.Info, $"[UserAction] Adding property item {newItem.Name} {newItem.NewValue}");
            this.items.Add(newItem);
            this.CloseWindow(param);
            // Runs after the item is in the list and the window is closed, so a callback that
            // selects the item finds it in the collection.
            selectItemAction(newItem);
        }

        private bool ValidateItemName()
        {
            // The comparison ignores case: "Prop" counts as a duplicate of an existing "PROP", and
            // the error box is shown without running the name rule.
            if (this.items.Any(i => i.Name.Equals(this.ItemName, StringComparison.InvariantCultureIgnoreCase)))
            {
                ValvinexMessageBox.Show("Error", Messages.GetText("TailoringErrorItemAlreadyExistsInList"));
                return false;
            }
            
            // Uses the same name rule as the directory dialog, and its error content is reported
            // under the label "Item".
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
            var window = param as Window;

            // A parameter that is not a Window, or is null, leaves every window open.
            if (!ReferenceEquals(window, null))
            {
                window.Close();
            }
        }

        #endregion
    }
}
