/*
 * Holds one editable row made of an action, a resource kind and location, name and value strings,
 * each string paired with its own separately stored ...Text string. Bound views are told about
 * every change through PropertyChanged. The constructor fills all eight fields at once, and each
 * setter then updates one field and raises the event named after its property.
 */
using System.ComponentModel;

using BusinessLayer.Common;

namespace MSIGeneratorWPF.BAL
{
    public class ExcItem : INotifyPropertyChanged
    {
        private ActionType _action;
        private ResourceType _resource;
        /// <summary>
        /// Location and LocationText, like Name/NameText and Value/ValueText, are stored
        /// independently: no setter copies one into the other, so callers must set both when they
        /// should match.
        /// </summary>
        private string _location;
        private string _locationText;
        private string _name;
        private string _nameText;
        private string _value;
        private string _valueText;

        public event PropertyChangedEventHandler PropertyChanged;

        public ActionType Action
        {
            get { return _action; }
            // Every setter raises PropertyChanged even when the new value equals the old one. The
            // string in the event argument must match the property name exactly, or bound views
            // will not refresh.
            set
            {
                _action = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Action"));
            }
        }

        public ResourceType Resource
        {
            get { return _resource; }
            set
            {
                _resource = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Resource"));
            }
        }

        public string Location
        {
            get { return _location; }
            set
            {
                _location = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Location"));
            }
        }

        public string LocationText
        {
            get { return _locationText; }
            set
            {
                _locationText = value;
                OnPropertyChanged(new PropertyChangedEventArgs("LocationText"));
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Name"));
            }
        }

        public string NameText
        {
            get { return _nameText; }
            set
            {
                _nameText = value;
                OnPropertyChanged(new PropertyChangedEventArgs("NameText"));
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

        public string ValueText
        {
            get { return _valueText; }
            set
            {
                _valueText = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ValueText"));
            }
        }

        /// <summary>
        /// Public, so outside code can raise a notification for any property name. It does nothing
        /// while no handler is attached.
        /// </summary>
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (this.PropertyChanged != null) this.PropertyChanged(this, e);
        }

        /// <summary>
        /// Writes the fields directly rather than through the setters, so building an item raises
        /// no PropertyChanged events; no handler could be attached at this point anyway.
        /// </summary>
        public ExcItem(ActionType action, ResourceType resource, string location, string name, string value,
                       string locationText, string nameText, string valueText)
        {
            _action = action;
            _resource = resource;
            _location = location;
            _name = name;
            _value = value;
            _locationText = locationText;
            _nameText = nameText;
            _valueText = valueText;
        }
    }
}
