/*
 * Presents a two-level tree of system resources for a WPF view: top items group resources of one
 * kind, and leaf items wrap one difference-model object and show its fields as editable name/value
 * rows. Each leaf's Load method rebuilds its rows from the model. Each edit of a row's Value marks
 * the row changed, notifies every ancestor and the top item's wrapper, then calls Save. Save
 * writes all rows back into the model by position or, for environment variables, by row name.
 * Checked state lives in the model's IsIncluded flag and is aggregated upward, so a group reads as
 * checked when any child is.
 */
using BusinessLayer;
using BusinessLayer.DiffModel;
using BusinessLayer.DiffModel.EnvVars;
using BusinessLayer.DiffModel.NetConn;
using BusinessLayer.DiffModel.Printers;
using MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs;
using MSIGeneratorWPF.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace MSIGeneratorWPF.BAL
{
    /// <summary>
    /// A node is either top, with Children and a wrapper but no Parametres, or a leaf, with
    /// modelItem, parent and Parametres; most members branch on IsTop to choose one behaviour.
    /// </summary>
    public class SystemResourcesItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Set only by the environment variable constructor before its rows are built, and cleared
        /// by Save for that kind; while true, every Property created for the item starts flagged as
        /// changed.
        /// </summary>
        public bool IsNew { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Type of this system resource
        /// </summary>
        public enum SystemResourceType
        {
            /// <summary>
            /// Default argument of Load and Save; it matches no case, so a leaf called with it
            /// reloads and writes nothing, though Save still clears its row flags.
            /// </summary>
            Undefined,
            Service,
            /// <summary>
            /// Covers both printers and printer drivers; Load and Save tell them apart by the
            /// runtime type of the model object.
            /// </summary>
            Printer,
            NetworkDrive,
            /// <summary>
            /// Covers both network connections and network adapters, told apart the same way as
            /// printers and drivers.
            /// </summary>
            NetworkConnection,
            EnvVar
        }

        /// <summary>
        /// One editable name/value row of a leaf item. It keeps a reference to its owning item so
        /// that a change of Value can notify the item's ancestors and write itself back into the
        /// model through the item.
        /// </summary>
        public class Property : INotifyPropertyChanged
        {
            private SystemResourcesItem item;
            private string val;

            public Property(string name, string value, SystemResourcesItem item)
            {
                this.item = item;
                Name = name;
                // The constructor assigns the field rather than the Value setter, so a loaded row
                // starts unchanged and construction runs no Save. Only a new item's rows are
                // flagged below, which notifies up the parent chain, so such an item needs its
                // parent set, unless it is top, before any Property is built.
                val = value;

                if (item.IsNew)
                {
                    IsValueChanged = true;
                    item.RefreshChangedStatusUp();
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Name of this property
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// Value of this property
            /// </summary>
            public string Value
            {
                get
                {
                    return val;
                }
                set
                {
                    // Only differing text counts as an edit, so assigning the same string again
                    // raises nothing and saves nothing.
                    if (val != value)
                    {
                        // The flag is raised and the ancestors told before the new text is stored;
                        // Save comes after the store because it reads every row's Value to rebuild
                        // the model fields.
                        IsValueChanged = true;
                        item.RefreshChangedStatusUp();

                        val = value;
                        // Save ends by clearing IsValueChanged on each row of the item, this one
                        // included.
                        item.Save(item.Type);
                        OnPropertyChanged("Value");
                    }
                }
            }

            /// <summary>
            /// Notify that value of object has modified
            /// </summary>
            public bool IsValueChanged { get; set; }

            /// <summary>
            /// Call bind updating function for propertyName
            /// </summary>
            /// <param name="propertyName">Name of changed property</param>
            public void OnPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }
        }

        /// <summary>
        /// If item doesn't has parent, it is top item
        /// </summary>
        public bool IsTop { get; set; }

        /// <summary>
        /// Flag, that the environment variable belongs to the machine
        /// </summary> 
        public readonly bool IsMachine;

        /// <summary>
        /// Frieandly name of items
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Flag, that item is modified
        /// </summary>
        public bool IsDataChanged {
            // A top item is changed when any child is, and a leaf when any row has IsValueChanged
            // set. Nothing is cached, so bound views see a new result only when IsDataChanged is
            // raised by the refresh methods.
            get { 
                if (IsTop)
                {
                    return Children.Any(ch => ch.IsDataChanged);
                }
                else
                {
                    return Parametres.Any(par => par.IsValueChanged);
                }
            }
        }

        /// <summary>
        /// Flag, that item is checked in view
        /// </summary>
        public bool IsChecked
        {
            // A leaf reads its model's IsIncluded directly; a top item counts as checked when at
            // least one child is, so children [checked, unchecked] give true.
            get
            {
                if (!IsTop)
                {
                    return modelItem.IsIncluded;
                }
                else
                {
                    return Children.Any(el => el.IsChecked);
                }
            }
            set
            {
                // The comparison uses the aggregated getter: with children [checked, unchecked],
                // setting the top to true finds it already true and leaves the unchecked child as
                // it is, while setting false unchecks both. In the leaf constructors modelItem is
                // assigned first, so assigning IsChecked from the same IsIncluded changes nothing.
                if (value != IsChecked)
                {
                    if (IsTop)
                    {
                        foreach (SystemResourcesItem child in Children)
                            child.IsChecked = value;
                    }
                    if (modelItem != null)
                    {
                        modelItem.IsIncluded = value;
                        // Listeners on this item receive an IsChecked change whose sender is the
                        // parent; the parent's own event is not raised by this call.
                        OnPropertyChanged(parent, "IsChecked");
                    }
                    OnPropertyChanged("IsChecked");
                }
            }
        }

        /// <summary>
        /// Flag, that this item is selected 
        /// </summary>
        private bool isSelected;

        /// <summary>
        /// Flag, that this item is selected 
        /// </summary>
        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                // Raised only on a real change, so selecting an already selected item sends
                // nothing.
                if (isSelected != value)
                {
                    isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        /// <summary>
        /// Description of service
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Type of this system resource
        /// </summary>
        public SystemResourceType Type { get; set; }

        /// <summary>
        /// Collection of parts - children
        /// </summary>
        public DispatchedObservableCollection<SystemResourcesItem> Children { get; set; }

        /// <summary>
        /// Collection of parameters
        /// </summary>
        public DispatchedObservableCollection<Property> Parametres { get; set; }

        /// <summary>
        /// State of component
        /// </summary>
        public BusinessLayer.State State { get; set; }

        /// <summary>
        /// Reference to source difference item
        /// </summary>
        public BasicItem modelItem;

        /// <summary>
        /// Reference to source wrapper for top item
        /// </summary>
        private SystemResourcesTabWrapper wrapp;

        /// <summary>
        /// Reference to parent item
        /// </summary>
        private SystemResourcesItem parent;

        /// <summary>
        /// Leaf constructors chain here so that Parametres exists before rows are loaded; Children
        /// stays null, and the top constructor does not chain here, so a top item has no
        /// Parametres.
        /// </summary>
        public SystemResourcesItem()
        {
            Parametres = new DispatchedObservableCollection<Property>();
        }

        /// <summary>
        /// Builds a group node. Children is not created here and must be assigned before
        /// IsDataChanged, IsChecked, Load, Save or RefreshChangedStatusDown run on it.
        /// </summary>
        public SystemResourcesItem(SystemResourceType type, string name, string descripription, SystemResourcesTabWrapper wrapp) 
        {
            Type = type;
            Name = name;
            Description = descripription;
            IsTop = true;
            this.wrapp = wrapp;
        }

        /// <summary>
        /// Leaf constructors copy name, state and inclusion from the model object and then build
        /// the rows, which also sets Type so later edits save through the right branch.
        /// </summary>
        public SystemResourcesItem(Printer diffPrinter, SystemResourcesItem parent)
            : this()
        {
            this.parent = parent;
            modelItem = diffPrinter;
            Name = diffPrinter.Name;
            State = diffPrinter.State;
            IsChecked = diffPrinter.IsIncluded;
            LoadPrinterParametres(diffPrinter);
        }

        public SystemResourcesItem(PrinterDriver diffPrintDrive, SystemResourcesItem parent)
            : this()
        {
            this.parent = parent;
            modelItem = diffPrintDrive;
            Name = diffPrintDrive.Name;
            State = diffPrintDrive.State;
            IsChecked = diffPrintDrive.IsIncluded;
            LoadPrinterDriverParametres(diffPrintDrive);
        }

        public SystemResourcesItem(BusinessLayer.DiffModel.Service diffServise, SystemResourcesItem parent)
            : this()
        {
            this.parent = parent;
            modelItem = diffServise;
            Name = diffServise.Name;
            State = diffServise.State;
            IsChecked = diffServise.IsIncluded;
            LoadServiceParametres(diffServise);
        }

        public SystemResourcesItem(NetworkDrive diffNetDrive, SystemResourcesItem parent)
            : this()
        {
            this.parent = parent;
            modelItem = diffNetDrive;
            Name = diffNetDrive.Name;
            // Unlike the other leaves, the state is fixed to Unmodified instead of read from the
            // model.
            State = State.Unmodified; 
            IsChecked = diffNetDrive.IsIncluded;
            LoadNetworkDriveParametres(diffNetDrive);
        }

        public SystemResourcesItem(NetworkAdapter diffNetAdapter, SystemResourcesItem parent)
            : this()
        {
            this.parent = parent;
            modelItem = diffNetAdapter;
            Name = diffNetAdapter.Name;
            State = diffNetAdapter.State;
            IsChecked = diffNetAdapter.IsIncluded;
            LoadNetworkAdapterParametres(diffNetAdapter);
        }

        public SystemResourcesItem(NetworkConnection diffNetConnection, SystemResourcesItem parent)
            : this()
        {
            this.parent = parent;
            modelItem = diffNetConnection;
            Name = diffNetConnection.Name;
            State = diffNetConnection.State;
            IsChecked = diffNetConnection.IsIncluded;
            LoadNetworkConnectionParametres(diffNetConnection);
        }

        /// <summary>
        /// Order matters here: parent and IsNew must be set before the rows are built so a new
        /// variable's rows can be flagged and reported upward, IsMachine picks the label of the
        /// first row, and State decides whether an Old Value row is shown.
        /// </summary>
        public SystemResourcesItem(EnvironmentVariable diffEnvVar, SystemResourcesItem parent, bool isMachine, bool isNew = false)
            : this()
        {

            this.parent = parent;
            IsMachine = isMachine;
            IsNew = isNew;

            modelItem = diffEnvVar;
            Name = diffEnvVar.Name;
            State = diffEnvVar.State;
            IsChecked = diffEnvVar.IsIncluded;
            LoadEnvironmentVariableParametres(diffEnvVar);
        }

        /// <summary>
        /// Refresh changed status of this item and its children
        /// </summary>
        public void RefreshChangedStatusDown() {
            // Children are refreshed first, depth first, so by the time the top raises
            // IsDataChanged each child has raised its own.
            if (IsTop)
            {
                foreach (SystemResourcesItem child in Children)
                {
                    child.RefreshChangedStatusDown();
                }
            }
            OnPropertyChanged("IsDataChanged");
        }

        /// <summary>
        /// Bind to top item
        /// </summary>
        public void RefreshChangedStatusUp()
        {
            // A top item with a wrapper notifies the wrapper; any other item recurses into parent.
            // A top item without a wrapper, or a leaf without a parent, reaches a null parent
            // here.
            if (IsTop && wrapp != null)
            {
                wrapp.OnPropertyChanged("IsDataChanged");
            }
            else
            {
                parent.RefreshChangedStatusUp();
            }
            // The item's own notice comes last, so for a leaf the order is wrapper, top item, then
            // the leaf.
            OnPropertyChanged("IsDataChanged");
        }

        /// <summary>
        /// Load paramertres to view
        /// </summary>
        /// <param name="type">Type od item</param>
        public void Load(SystemResourceType type = SystemResourceType.Undefined)
        {
            // A top item ignores its argument and passes its own Type down, so leaf rows are
            // rebuilt by the group's kind. A leaf called directly with the default Undefined
            // matches no case and keeps its rows.
            if (IsTop)
            {
                foreach (SystemResourcesItem child in Children)
                {
                    child.Load(Type);
                }
            }
            else
            {
                switch (type)
                {
                    case SystemResourceType.Service:
                        BusinessLayer.DiffModel.Service service = modelItem as BusinessLayer.DiffModel.Service;                        
                        if (service != null)
                        {
                            LoadServiceParametres(service);
                        }
                        break;
                    case SystemResourceType.Printer:
                        // Both casts are tried because printers and their drivers share this kind;
                        // whichever matches rebuilds the rows.
                        Printer printer = modelItem as Printer;
                        PrinterDriver driver = modelItem as PrinterDriver;
                        if (printer != null)
                        {
                            LoadPrinterParametres(printer);
                        }
                        if (driver != null)
                        {
                            LoadPrinterDriverParametres(driver);
                        }
                        break;
                    case SystemResourceType.NetworkDrive:
                        NetworkDrive netDrive = modelItem as NetworkDrive;
                        if (netDrive != null)
                        {
                            LoadNetworkDriveParametres(netDrive);
                        }
                        break;
                    case SystemResourceType.NetworkConnection:
                        // Connections and adapters share this kind, so both casts are tried here
                        // as well.
                        BusinessLayer.DiffModel.NetConn.NetworkConnection netConnection = modelItem as  BusinessLayer.DiffModel.NetConn.NetworkConnection;
                        NetworkAdapter netAdapter = modelItem as NetworkAdapter;
                        if (netConnection != null)
                        {
                            LoadNetworkConnectionParametres(netConnection);
                        }
                        if (netAdapter != null) 
                        {
                            LoadNetworkAdapterParametres(netAdapter);
                        }
                        break;
                    case SystemResourceType.EnvVar:
                        EnvironmentVariable envVariable = modelItem as EnvironmentVariable;
                        if (envVariable != null)
                        {
                            LoadEnvironmentVariableParametres(envVariable);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Save parametres in model item
        /// </summary>
        /// <param name="type">Type od item</param>
        public void Save(SystemResourceType type = SystemResourceType.Undefined)
        {
            // A top item ignores its argument and saves each child with its own Type. A leaf
            // writes rows back by position, and only when the row count equals what its Load
            // method builds; any other count skips the write without error.
            if (IsTop)
            {
                foreach (SystemResourcesItem child in Children)
                {
                    child.Save(Type);
                }
            }
            else
            {
                switch (type)
                {
                    case SystemResourceType.Service:
                        BusinessLayer.DiffModel.Service service = modelItem as BusinessLayer.DiffModel.Service;
                        if (service != null)
                        {
                            // Indexes follow the order in LoadServiceParametres: display name,
                            // description, executable, start type, start parameters, event.
                            if (Parametres.Count == 6)
                            {
                                service.DisplayName = Parametres[0].Value;
                                service.Description = Parametres[1].Value;
                                service.Path = Parametres[2].Value;
                                // Start Type is held as invariant integer text. Text that is not
                                // an integer leaves the model's start mode as it was, and any
                                // integer is cast to StartModeType even if the enum has no such
                                // member.
                                int startMode;
                                if (int.TryParse(Parametres[3].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out startMode))
                                {
                                    service.StartMode = (BusinessLayer.DiffModel.Service.StartModeType)startMode;
                                }
                                service.StartName = Parametres[4].Value;
                                // The int is narrowed to short before the enum cast, unchecked, so
                                // values outside the short range wrap: 65537 becomes 1. As with
                                // Start Type, text that is not an integer leaves the event as it was.
                                int serviceEvent;
                                if (int.TryParse(Parametres[5].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out serviceEvent))
                                {
                                    service.Event = (BusinessLayer.DiffModel.Service.ServiceControlEvent)(short)serviceEvent;
                                }
                            }
                        }
                        break;
                    case SystemResourceType.Printer:
                        Printer printer = modelItem as Printer;
                        PrinterDriver driver = modelItem as PrinterDriver;
                        if (printer != null)
                        {
                            if (Parametres.Count == 4)
                            {
                                // Only the exact text Yes maps to true; No, yes or any other text
                                // gives false.
                                printer.IsDefault = (Parametres[0].Value.Equals("Yes") ? true : false);
                                printer.DriverName = Parametres[1].Value;
                                printer.PortName = Parametres[2].Value;
                                printer.PrintProcessor = Parametres[3].Value;
                            }
                        }
                        if (driver != null)
                        {
                            // Three rows matches LoadPrinterDriverParametres: driver path, config
                            // file, data file, in that order.
                            if (Parametres.Count == 3)
                            {
                                driver.DriverPath = Parametres[0].Value;
                                driver.ConfigFile = Parametres[1].Value;
                                driver.DataFile = Parametres[2].Value;
                            }
                        }
                        break;
                    case SystemResourceType.NetworkDrive:
                        NetworkDrive netDrive = modelItem as NetworkDrive;
                        if (netDrive != null)
                        {
                            // A network drive has a single Location row.
                            if (Parametres.Count == 1)
                            {
                                netDrive.Location = Parametres[0].Value;
                            }
                        }
                        break;
                    case SystemResourceType.NetworkConnection:
                        BusinessLayer.DiffModel.NetConn.NetworkConnection connection = modelItem as BusinessLayer.DiffModel.NetConn.NetworkConnection;
                        NetworkAdapter netAdapter = modelItem as NetworkAdapter;
                        if (connection != null)
                        {
                            // Remote path, resource type and persistent, in Load order; persistent
                            // uses the same exact Yes match as the printer default flag.
                            if (Parametres.Count == 3)
                            {
                                connection.RemotePath = Parametres[0].Value;
                                connection.ResourceType = Parametres[1].Value;
                                connection.Persistent = (Parametres[2].Value.Equals("Yes") ? true : false);
                            }
                        }
                        if (netAdapter != null)
                        {
                            // Six rows in the order of LoadNetworkAdapterParametres, from full
                            // name to service name.
                            if (Parametres.Count == 6)
                            {
                                netAdapter.FullName = Parametres[0].Value;
                                netAdapter.Description = Parametres[1].Value;
                                netAdapter.GuidString = Parametres[2].Value;
                                netAdapter.Mac = Parametres[3].Value;
                                netAdapter.ProductName = Parametres[4].Value;
                                netAdapter.ServiceName = Parametres[5].Value;
                            }
                        }
                        break;
                    case SystemResourceType.EnvVar:
                        EnvironmentVariable envVariable = modelItem as EnvironmentVariable;
                        if (envVariable != null)
                        {
                            // Environment variable rows are found by name rather than position,
                            // since Old Value and Appended Value exist only when Load found them;
                            // a missing row leaves the model field untouched. The first row,
                            // labelled Machine or User, is never written back.
                            Property value = Parametres.FirstOrDefault(el => el.Name.Equals("Value"));
                            if (value != null)
                            {
                                envVariable.Value = value.Value;
                            }

                            Property oldValue = Parametres.FirstOrDefault(el => el.Name.Equals("Old Value"));
                            if (oldValue != null)
                            {
                                envVariable.OldValue = oldValue.Value;
                            }

                            Property appendedValue = Parametres.FirstOrDefault(el => el.Name.Equals("Appended Value"));
                            if (appendedValue != null)
                            {
                                envVariable.AppendedValue = appendedValue.Value;
                            }

                            // Once saved the variable is no longer new, so rows built by a later
                            // Load start unflagged.
                            IsNew = false;
                        }
                        break;
                }

                // Runs for every leaf whichever branch ran or was skipped, so a save with a
                // mismatched count or an Undefined type still marks all rows unchanged.
                foreach (Property param in Parametres)
                {
                    param.IsValueChanged = false;
                }
            }          
        }

        public void LoadPrinterParametres(Printer diffPrinter)
        {
            // Clearing first lets Load call this again without duplicating rows.
            Parametres.Clear();
            // Type is set before the rows are built because each edit of a row's Value calls
            // Save(Type), which picks the write-back branch by it.
            Type = SystemResourceType.Printer;
            // Row order is the index order Save relies on; the default flag becomes Yes or No
            // text.
            Parametres.AddRange(new Property[]
            {
                 new Property("Is Default:", diffPrinter.IsDefault ? "Yes" : "No", this),
                 new Property("Driver Name:", diffPrinter.DriverName, this),
                 new Property(" Port:", diffPrinter.PortName, this),
                 new Property("Print Processor:",diffPrinter.PrintProcessor, this)
            });
        }
        public void LoadPrinterDriverParametres(PrinterDriver diffPrintDrive)
        {
            Parametres.Clear();
            Type = SystemResourceType.Printer;
            // Row order matches the three indexes Save reads for a driver.
            Parametres.AddRange(new Property[]
            {
                 new Property("Driver Path:", diffPrintDrive.DriverPath, this),
                 new Property("Config File:", diffPrintDrive.ConfigFile, this),
                 new Property("Data File:", diffPrintDrive.DataFile, this)
            });
        }
        public void LoadServiceParametres(BusinessLayer.DiffModel.Service diffServise)
        {
            // Rows are rebuilt from scratch, and Type set, before any row exists, for the same
            // reason as for printers.
            Parametres.Clear();
            Type = SystemResourceType.Service;
            // Start Type and Event are shown as invariant integer text, Event narrowed to short,
            // which is the form Save parses back; a start mode of 2 shows as "2".
            Parametres.AddRange(new Property[]
            {
                 new Property("Display Name:", diffServise.DisplayName, this),
                 new Property("Description:", diffServise.Description, this),
                 new Property("Executable:", diffServise.Path, this),
                 new Property("Start Type:", ((int)diffServise.StartMode).ToString(CultureInfo.InvariantCulture), this),
                 new Property("Start Parameters:", diffServise.StartName, this),
                 new Property("Event:", ((short)diffServise.Event).ToString(CultureInfo.InvariantCulture), this)
            });
        }
        public void LoadNetworkDriveParametres(NetworkDrive diffNetDrive)
        {           
            Parametres.Clear();
            Type = SystemResourceType.NetworkDrive;
            // One row, read back by Save at index 0.
            Parametres.Add(new Property("Location:", diffNetDrive.Location, this));
        }
        public void LoadNetworkAdapterParametres(NetworkAdapter diffNetAdapter)
        {
            Parametres.Clear();
            // Adapters share the NetworkConnection kind with connections, so an edit saves through
            // the same case.
            Type = SystemResourceType.NetworkConnection;
            Parametres.AddRange(new Property[]
            {
                new Property("Full Name:", diffNetAdapter.FullName, this),
                new Property("Description:", diffNetAdapter.Description, this),
                new Property("Guid:", diffNetAdapter.GuidString, this),
                new Property("Mac Address:", diffNetAdapter.Mac, this),
                new Property("Product Name:", diffNetAdapter.ProductName, this),
                new Property("Service Name:", diffNetAdapter.ServiceName, this)
             });
        }
        public void LoadNetworkConnectionParametres(BusinessLayer.DiffModel.NetConn.NetworkConnection diffNetConnection)
        {           
            Parametres.Clear();
            Type = SystemResourceType.NetworkConnection;
            // Persistent is shown as Yes or No text, parsed back by exact match in Save.
            Parametres.AddRange(new Property[]
            {
                new Property("Remote Path:", diffNetConnection.RemotePath, this),
                new Property("Resource Type:", diffNetConnection.ResourceType, this),
                new Property("Persistent:", diffNetConnection.Persistent ? "Yes" : "No", this)
            });
        }
        public void LoadEnvironmentVariableParametres(EnvironmentVariable diffEnvVar)
        {
            Parametres.Clear();
            Type = SystemResourceType.EnvVar;
            // The first row only labels the scope, Machine or User, with an empty value.
            Parametres.Add(new Property(IsMachine ? "Machine" : "User", string.Empty, this));
            Parametres.Add(new Property("Value", diffEnvVar.Value, this));
            // Old Value is hidden for a created variable, and both optional rows are skipped when
            // empty, which is why Save looks rows up by name.
            if (!string.IsNullOrEmpty(diffEnvVar.OldValue) && State != State.Created)
            {
                Parametres.Add(new Property("Old Value", diffEnvVar.OldValue, this));
            }
            if (!string.IsNullOrEmpty(diffEnvVar.AppendedValue))
            {
                Parametres.Add(new Property("Appended Value", diffEnvVar.AppendedValue, this));
            }
        }

        /// <summary>
        /// Call bind updating function for propertyName
        /// </summary>
        /// <param name="propertyName">Name of changed property</param>
        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Call bind updating function for propertyName from sourse
        /// </summary>
        public void OnPropertyChanged(object sourse, string propertyName)
        {
            // Raises this item's event while naming another object as sender; IsChecked uses it to
            // report the change with the parent as sender.
            if (PropertyChanged != null)
            {
                PropertyChanged(sourse, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
