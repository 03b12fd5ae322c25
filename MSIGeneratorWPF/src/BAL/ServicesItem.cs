using BusinessLayer;
using BusinessLayer.DiffModel;
using BusinessLayer.DiffModel.Printers;

namespace MSIGeneratorWPF.BAL
{
    /// <summary>
    /// A captured service as the system resources tab lists it.
    /// </summary>
    public class ServicesItem : SystemResourceListItem<Service>
    {
        public ServicesItem(Service service) : base(service)
        {
        }
    }

    /// <summary>
    /// A captured printer as the system resources tab lists it.
    /// </summary>
    public class PrintersItem : SystemResourceListItem<Printer>
    {
        public PrintersItem(Printer printer) : base(printer)
        {
        }
    }

    /// <summary>
    /// A captured resource of the project in a list: its name, whether the package takes it, and
    /// the list's selection.
    /// </summary>
    public abstract class SystemResourceListItem<T> : Wrappers.BasicWrapper where T : BasicItem
    {
        private bool isSelected;

        protected SystemResourceListItem(T model)
        {
            Model = model;
        }

        public T Model { get; private set; }

        public string Name
        {
            get { return Model.Name; }
        }

        public State State
        {
            get { return Model.State; }
        }

        public bool IsIncluded
        {
            get { return Model.IsIncluded; }
            set
            {
                Model.IsIncluded = value;
                OnPropertyChanged("IsIncluded");
            }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }
    }
}
