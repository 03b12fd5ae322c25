/*
 * A name/value pair with a selection flag that raises change notifications and reports validation
 * errors through IDataErrorInfo.
 */
using System.ComponentModel;
using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.BAL
{
    public class Property : INotifyPropertyChanged, IDataErrorInfo
    {
        private string name;
        private string _value;
        private bool isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name
        {
            get { return name; }
            set
            {
                name = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Name"));
            }
        }

        public string Value
        {
            get { return _value; }
            set
            {
                _value = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Value"));
            }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IsSelected"));
            }
        }

        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (this.PropertyChanged != null) this.PropertyChanged(this, e);
        }

        public Property()
        {
        }

        /// <summary>
        /// Goes through the setters, but no handler can be attached yet, so no event is delivered.
        /// </summary>
        public Property(string name, string value)
        {
            this.Name = name;
            this.Value = value;
        }

        /// <summary>
        /// No object-level error is ever reported; validation happens only per property, in the
        /// indexer below.
        /// </summary>
        public string Error
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// Returns a localized message from Messages.GetText when Name or Value is null or empty.
        /// It returns an empty string, meaning valid, otherwise or for any other column name. It
        /// reads the backing fields, so an object from the parameterless constructor reports errors
        /// on both columns.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                string result = string.Empty;
                switch (columnName)
                {
                    case "Name":
                        if (string.IsNullOrEmpty(this.name))
                        {
                            result = Messages.GetText("NameCannotBeEmpty");
                        }
                        break;
                    case "Value":
                        if (string.IsNullOrEmpty(this._value))
                        {
                            result = Messages.GetText("ValueCannotBeEmpty");
                        }
                        break;
                }
                return result;
            }
        }
    }
}
