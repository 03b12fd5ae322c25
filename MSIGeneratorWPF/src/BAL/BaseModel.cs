/*
 * Raises PropertyChanged so bound views refresh; the string overload wraps the name in event args,
 * and nothing happens while no handler is subscribed.
 */
using System.ComponentModel;

namespace MSIGeneratorWPF.BAL
{
    /// <summary>
    /// A model whose properties the views bind to.
    /// </summary>
    public class BaseModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        public void OnPropertyChanged(string propertyName)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }
    }
}
