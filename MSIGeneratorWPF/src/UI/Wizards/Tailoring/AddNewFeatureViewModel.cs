/*
 * Backs a dialog where the user picks a feature that is not yet in the captured list and gives it
 * a new state. The constructor filters the candidates against the existing items by name and sorts
 * them. Changing the chosen feature or the state raises change notifications for the validation
 * properties. The add command validates the input, appends a new captured item to the shared list,
 * closes the window passed as the command parameter, and then calls back with the new item.
 */
using BusinessLayer.Common.Messaging;
using MSIGeneratorWPF.UI.Wizards.TailoringEntities;
using VALVINEX.Common.MessageBox;
using VALVINEX.Common.UI.Core;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace MSIGeneratorWPF.UI.Wizards.Tailoring
{
    class AddNewFeatureViewModel : ViewModelBase
    {
        // added feature 
        private readonly ObservableCollection<FeatureItem> items;
        private ICommand addItemCommand;
        /// <summary>
        /// Candidate list built once in the constructor. It is a separate collection, so later
        /// changes to items do not update it.
        /// </summary>
        private ObservableCollection<FeatureItem> allFeatures;
        private ICommand cancelCommand;
        private FeatureItem item;
        private FeatureItemValue itemNewValue;
        private ObservableCollection<FeatureItemValue> itemValues;
        /// <summary>
        /// Invoked after a successful add so the caller can select the new item.
        /// </summary>
        private Action<FeatureItem> selectItemAction;

        public AddNewFeatureViewModel(ObservableCollection<FeatureItem> allFeatures,
                                      ObservableCollection<FeatureItem> items,
                                      string windowTitle,
                                      Action<FeatureItem> selectItemAction)
        {
            // Required because AddItem calls it without a null check after every successful add.
            if (selectItemAction == null)
            {
                throw new ArgumentNullException(nameof(selectItemAction));
            }

            // skip already added.
            this.allFeatures =
                new ObservableCollection<FeatureItem>(allFeatures.Where(i => items.All(f => f.Name != i.Name))
                                                                 .OrderBy(s => s.Name));    
            this.items = items;
            Title = windowTitle;

            // Offers every FeatureItemValue member as a choice, ordered by underlying value as
            // Enum.GetValues returns them.
            itemValues = new ObservableCollection<FeatureItemValue>(
                                Enum.GetValues(typeof(FeatureItemValue)).OfType<FeatureItemValue>());

            // Set through the property so the validation notifications are also raised for the
            // initial state.
            ItemNewValue = FeatureItemValue.Local;

            this.selectItemAction = selectItemAction;
        }

        public ICommand AddItemCommand
        {
            get { return addItemCommand ?? (addItemCommand = new BaseCommand(AddItem)); }
        }

        public ICommand CancelCommand
        {
            get { return cancelCommand ?? (cancelCommand = new BaseCommand(CloseWindow)); }
        }

        public string Title { get; private set; }

        public FeatureItem Item
        {
            get { return item; }
            set
            {
                item = value;
                // IsValidValue and ErrorMessage depend on the selection, so bindings are told to
                // re-read them.
                OnPropertyChanged(() => IsValidValue);
                OnPropertyChanged(() => ErrorMessage);
            }
        }

        public ObservableCollection<FeatureItemValue> ItemValues
        {
            get { return itemValues; }
        }

        public ObservableCollection<FeatureItem> AllFeatures
        {
            get { return allFeatures; }
        }

        public FeatureItemValue ItemNewValue
        {
            get { return itemNewValue; }
            set
            {
                itemNewValue = value;
                OnPropertyChanged(() => IsValidValue);
                OnPropertyChanged(() => ErrorMessage);
            }
        }

        public bool IsValidValue
        {
            // Valid when the new state differs from the feature's current one. With no selection
            // the left side is null, which compares unequal, so the result is true; AddItem checks
            // for a null Item separately.
            get { return Item?.OldValue != ItemNewValue; }
        }

        public string ErrorMessage
        {
            // Always the same localized text, whatever the selection.
            get { return Messages.GetText("InstallTailoringSelectedMsiFeatureAlreadyHasState"); }
        }

        private void AddItem(object param)
        {
            if (Item == null || !IsValidValue)
            {
                // Uses the empty-value text when nothing is selected and the already-has-state
                // text otherwise, then formats it together with the field name "Item".
                var message = Item == null ? Messages.GetText("PROPNAME_EMPTY") : ErrorMessage;
                ValvinexMessageBox.Show("Error",
                                    string.Format(Messages.GetText("TailoringFieldHasError"),
                                                  nameof(Item), message),
                                    ValvinexMessageBoxButtons.OK, ValvinexMessageBoxImage.Warning);
                return;
            }

            // Builds a fresh item marked captured with the chosen new state. It copies name, old
            // value and attributes from the selection, and the selected instance itself is not
            // added to items.
            var newItem = new FeatureItem
            {
                CapturedState = ItemCapturedState.Captured,
                Name = Item.Name,
                NewValue = ItemNewValue,
                OldValue = Item.OldValue,
                Attributes = Item.Attributes
            };

            items.Add(newItem);

            // The window closes before the callback, so selectItemAction runs after the dialog is
            // gone.
            CloseWindow(param);

            selectItemAction(newItem);
        }

        private void CloseWindow(object param)
        {
            // Closing only happens when the command parameter is a Window. Any other parameter
            // leaves the dialog open without error.
            if (!(param is Window w))
            {
                return;
            }

            w.Close();
        }
    }
}
