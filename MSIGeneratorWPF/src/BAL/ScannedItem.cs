/*
 * Adapts a SnapshotConfiguration.ScannedItem for binding: DisplayName is read-only, while
 * IsSelected and State write straight through to the wrapped object and raise PropertyChanged only
 * when the new value differs. Changes made to the wrapped object directly raise no notification
 * here.
 */
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Utils;
using BusinessLayer.TreeProcessing.ImportExport;
using System.ComponentModel;

namespace MSIGeneratorWPF.BAL
{
    public class ScannedItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Never replaced after construction; all reads and writes go through it, so this wrapper
        /// keeps no copy of its own.
        /// </summary>
        private SnapshotConfiguration.ScannedItem baseElement;

        public ScannedItem(SnapshotConfiguration.ScannedItem baseElem)
        {
            baseElement = baseElem;
        }

        public string DisplayName
        {
            get { return baseElement.DisplayName; }
        }

        public bool IsSelected
        {
            get
            {
                return baseElement.IsSelected;
            }
            set
            {
                // Comparing first means writing back the current value raises no event.
                if (value != baseElement.IsSelected)
                {
                    baseElement.IsSelected = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }
        }

        public SnapshotConfiguration.ScanState State
        {
            get
            {
                return baseElement.State;
            }
            set
            {
                if (value != baseElement.State)
                {
                    baseElement.State = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(State)));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }
    }
}
