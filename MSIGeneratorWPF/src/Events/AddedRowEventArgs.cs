using System.Windows;

namespace MSIGeneratorWPF.EventsArgs
{
    /// <summary>
    /// A grid added a row: the item of the new row.
    /// </summary>
    public class AddedRowEventArgs : RoutedEventArgs
    {
        public AddedRowEventArgs(RoutedEvent routedEvent, object row) : base(routedEvent)
        {
            Row = row;
        }

        public object Row { get; private set; }
    }
}
