/*
 * Wraps an EnvironmentVariable model for data binding, so each property reads and writes ModelItem
 * and most raise OnPropertyChanged only on a real change. The parameterless constructor builds a
 * fresh machine-level variable marked New and included, while the other leaves an existing model
 * as it is. State decides which model field Value edits, and SelectedType maps an integer index
 * onto IsMachine.
 */
using System.Windows;
using BusinessLayer;
using BusinessLayer.DiffModel.EnvVars;
using MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs;

namespace MSIGeneratorWPF.BAL
{
    public class EnvironmentVariableItemWrapper : BasicItemWrapper
    {
        /// <summary>
        /// Every property below reads and writes this instance directly, so edits land in the model
        /// itself.
        /// </summary>
        public readonly EnvironmentVariable ModelItem;

        public EnvironmentVariableItemWrapper()
        {
            ModelItem = new EnvironmentVariable { IsMachine = true };
            State = State.New;
            IsChecked = true;
        }

        public EnvironmentVariableItemWrapper(EnvironmentVariable modelItem)
        {
            // The model's existing State, IsIncluded and scope are kept untouched.
            ModelItem = modelItem;
        }

        public string Name
        {
            get { return ModelItem.Name; }
            set
            {
                if (value != ModelItem.Name)
                {
                    ModelItem.Name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }

        public bool IsChecked
        {
            get
            {
                return ModelItem.IsIncluded;
            }
            set
            {
                if (value != IsChecked)
                {
                    if (ModelItem != null)
                    {
                        ModelItem.IsIncluded = value;
                        OnPropertyChanged(nameof(IsChecked));
                    }
                }
            }
        }

        public enum VariablesTypes
        {
            Machine = 0,
            User = 1
        }

        public int SelectedType
        {
            get
            {
                // Any value other than Machine (0) selects user scope: setting 2 makes IsMachine
                // false, so the getter then reads back 1.
                return IsMachine ? (int)VariablesTypes.Machine : (int)VariablesTypes.User;
            }

            set
            {
                if (value != SelectedType)
                {
                    // IsMachine raises no notification itself, so SelectedType is the only change
                    // announced.
                    IsMachine = value == (int)VariablesTypes.Machine;
                    OnPropertyChanged(nameof(SelectedType));
                }
            }
        }

        public string Value
        {
            get
            {
                // For Appended items the edited text is AppendedValue; changing State switches
                // which field Value shows without raising a Value notification.
                return State == State.Appended ? ModelItem.AppendedValue : ModelItem.Value;
            }

            set
            {
                if (Value != value)
                {
                    if (State == State.Appended)
                    {
                        ModelItem.AppendedValue = value;
                    }
                    else
                    {
                        ModelItem.Value = value;
                    }

                    OnPropertyChanged(nameof(Value));
                }
            }
        }

        public State State
        {
            get
            {
                return ModelItem.State;
            }

            set
            {
                // Writes and notifies even when the value is unchanged.
                ModelItem.State = value;
                OnPropertyChanged(nameof(State));
            }
        }

        public bool IsMachine
        {
            get
            {
                return ModelItem.IsMachine;
            }
            set
            {
                // No OnPropertyChanged here; bound views learn of scope changes only through
                // SelectedType.
                if (value != ModelItem.IsMachine)
                {
                    ModelItem.IsMachine = value;
                }
            }
        }
    }
}
