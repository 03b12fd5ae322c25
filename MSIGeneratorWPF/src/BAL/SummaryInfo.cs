/*
 * Pairs a summary-information id with its value and raises PropertyChanged, named after the
 * property, whenever either is set. This includes the constructor, where no handler is attached
 * yet.
 */
using System.ComponentModel;

namespace MSIGeneratorWPF.BAL
{
    public class SummaryInfo : INotifyPropertyChanged
    {
        private string id;
        private string _value;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Setters do not compare old and new values, so each assignment notifies.
        /// </summary>
        public string Id
        {
            get { return id; }
            set
            {
                id = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Id"));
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

        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (this.PropertyChanged != null) this.PropertyChanged(this, e);
        }

        public SummaryInfo(string id, string value)
        {
            this.Id = id;
            this.Value = value;
        }
    }
}
