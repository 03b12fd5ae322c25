/*
 * Presents the system-resource changes recorded in a DiffFile as bindable collections for one tab:
 * services, printers, environment variables, and grouped items for network drives and connections.
 * The constructor fills these collections from the model once. Commands then edit the model
 * directly when variables are added or deleted, and addedEnvVars remembers the additions so
 * CancelChanges can take them out again. SaveChanges saves each grouped item, forgets that record,
 * and serializes the whole DiffFile to the configured location. The three expander flags in
 * ExpandedProperties act like an accordion: opening one closes the others, and the only open one
 * cannot be closed.
 */
using BusinessLayer.DiffModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BusinessLayer.Utils;
using MSIGeneratorWPF.Collections;
using BusinessLayer.DiffModel.NetConn;
using System.Windows.Data;
using System.Windows.Controls;
using MSIGeneratorWPF.Controls;
using ZetaLongPaths;
using MSIGeneratorWPF.EventsArgs;
using BusinessLayer.DiffModel.EnvVars;
using BusinessLayer.Configurations;
using BusinessLayer.Common.Messaging;
using VALVINEX.Common.UI.Core;

namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
    /// <summary>
    /// Wrapper class for displaying the revertable changes in Mgg view
    /// </summary>
    public class SystemResourcesTabWrapper : BasicWrapper
    {
        /// <summary>
        /// Type of expnansion
        /// </summary>
        public enum ExpanderType
        {
            /// <summary>
            /// Each member is a key of ExpandedProperties and backs one of IsServicesExpanded,
            /// IsPrintersExpanded and IsEnvVarsExpanded.
            /// </summary>
            Services,
            Printers,
            EnvVars
        }

        #region Fields

        /// <summary>
        /// Parent DiffFile model item
        /// </summary>
        private readonly DiffFile diff;

        #endregion Fields

        /// <summary>
        /// Environment variables added since the last save, which a cancel takes out again
        /// </summary>
        private readonly List<EnvironmentVariableItemWrapper> addedEnvVars = new List<EnvironmentVariableItemWrapper>();

        /// <summary>
        /// Text of the inline new-variable form; CreateNewEnvVar reads it and CancelNewEnvVar
        /// resets it to empty.
        /// </summary>
        private string nameNewEnvVar;

        /// <summary>
        /// True while the new-variable form is shown; AddEnvVar sets it and CancelNewEnvVar clears
        /// it.
        /// </summary>
        private bool newEnvVar;

        private string valueNewEnvVar;

        /// <summary>
        /// For MgC UI 
        /// </summary>
        private string typeNewEnvVar = "Machine";

        #region Properties

        /// <summary>
        /// Each command getter builds a new BaseCommand on every read, bound to one of the private
        /// handlers below.
        /// </summary>
        public ICommand AddEnvVarCommand
        {
            get
            {
                return new BaseCommand(AddEnvVar);
            }
        }

        /// <summary>
        /// The parameter is expected to be AddedRowEventArgs; AddNewEnvVar ignores anything else.
        /// </summary>
        public ICommand AddNewEnvVarCommand
        {
            get
            {
                return new BaseCommand(AddNewEnvVar);
            }
        }

        public ICommand CancelChangesCommand
        {
            get
            {
                return new BaseCommand(CancelChanges);
            }
        }

        public ICommand CancelNewEnvVarCommand
        {
            get
            {
                return new BaseCommand(CancelNewEnvVar);
            }
        }

        public ICommand CreateNewEnvVarCommand
        {
            get
            {
                return new BaseCommand(CreateNewEnvVar);
            }
        }

        public ICommand DeleteEnvVarCommand
        {
            get
            {
                // This is the only command here with a CanExecute check, and that check needs the
                // grid as its parameter.
                return new BaseCommand(DeleteEnvVar, CanDeleteEnvVar);
            }
        }

        /// <summary>
        /// Child EnvVariables list
        /// </summary>
        public DispatchedObservableCollection<EnvironmentVariableItemWrapper> EnvVariables
        {
            get;
            set;
        }

        /// <summary>
        /// Contains information about expanded state of each expander
        /// </summary>
        public Dictionary<ExpanderType, bool> ExpandedProperties
        {
            get;
            set;
        }

        /// <summary>
        /// True if the data is changed due to selection or text editing etc.
        /// </summary>
        public bool IsDataChanged
        {
            // Only the grouped SystemResources items are asked, so services, printers and the
            // EnvVariables list never make this true.
            get { return SystemResources.Any(el => el.IsDataChanged); }
        }

        public bool IsEnvVarsExpanded
        {
            get
            {
                // The indexers rely on all three ExpanderType keys being present, which the
                // constructor ensures before anything sets these properties.
                return ExpandedProperties[ExpanderType.EnvVars];
            }

            set
            {
                // UpdateIsExpanded runs only on a real change, and it may then reset the other
                // flags or revert this one.
                if (ExpandedProperties[ExpanderType.EnvVars] != value)
                {
                    ExpandedProperties[ExpanderType.EnvVars] = value;
                    UpdateIsExpanded(ExpanderType.EnvVars);
                }
            }
        }

        public bool IsPrintersExpanded
        {
            get
            {
                return ExpandedProperties[ExpanderType.Printers];
            }

            set
            {
                if (ExpandedProperties[ExpanderType.Printers] != value)
                {
                    ExpandedProperties[ExpanderType.Printers] = value;
                    UpdateIsExpanded(ExpanderType.Printers);
                }
            }
        }

        public bool IsServicesExpanded
        {
            get
            {
                return ExpandedProperties[ExpanderType.Services];
            }

            set
            {
                if (ExpandedProperties[ExpanderType.Services] != value)
                {
                    ExpandedProperties[ExpanderType.Services] = value;
                    UpdateIsExpanded(ExpanderType.Services);
                }
            }
        }

        public string NameNewEnvVar
        {
            get
            {
                return nameNewEnvVar;
            }

            set
            {
                // PropertyChanged is raised only when the value really differs, the same pattern
                // as the other form properties.
                if (value != nameNewEnvVar)
                {
                    nameNewEnvVar = value;
                    base.OnPropertyChanged("NameNewEnvVar");
                }
            }
        }

        public bool NewEnvVar
        {
            get
            {
                return newEnvVar;
            }

            set
            {
                if (value != newEnvVar)
                {
                    newEnvVar = value;
                    base.OnPropertyChanged("NewEnvVar");
                }
            }
        }

        /// <summary>
        /// Child Printers list
        /// </summary>
        public DispatchedObservableCollection<PrintersItem> Printers
        {
            get;
            set;
        }

        public ICommand SaveChangesCommand
        {
            get
            {
                return new BaseCommand(SaveChanges);
            }
        }

        /// <summary>
        /// Child Services list
        /// </summary>
        public DispatchedObservableCollection<ServicesItem> Services
        {
            get;
            set;
        }

        /// <summary>
        /// Child System Resources list
        /// </summary>
        public DispatchedObservableCollection<SystemResourcesItem> SystemResources
        {
            get;
            set;
        }

        /// <summary>
        /// For MgC UI
        /// </summary>
        public string TypeNewEnvVar
        {
            get
            {
                return typeNewEnvVar;
            }

            set
            {
                if (value != typeNewEnvVar)
                {
                    typeNewEnvVar = value;
                    base.OnPropertyChanged("TypeNewEnvVar");
                }
            }
        }

        public string ValueNewEnvVar
        {
            get
            {
                return valueNewEnvVar;
            }

            set
            {
                if (value != valueNewEnvVar)
                {
                    valueNewEnvVar = value;
                    base.OnPropertyChanged("ValueNewEnvVar");
                }
            }
        }

        #endregion Properties

        #region Constructor

        /// <summary>
        /// Wrapper class for displaying the captured data in Snapshot model
        /// </summary>
        /// <param name="file"></param>
        public SystemResourcesTabWrapper(DiffFile file)
            : base()
        {
            diff = file;
            // The collections must exist before FillSystemResources runs, because it adds into
            // them.
            SystemResources = new DispatchedObservableCollection<SystemResourcesItem>();
            Printers = new DispatchedObservableCollection<PrintersItem>();
            EnvVariables = new DispatchedObservableCollection<EnvironmentVariableItemWrapper>();
            Services = new DispatchedObservableCollection<ServicesItem>();

            // Filling runs before ExpandedProperties exists, so nothing on the fill path may read
            // the expander flags.
            FillSystemResources();
            ExpandedProperties = new Dictionary<ExpanderType, bool>
            {
                { ExpanderType.Services, false },
                { ExpanderType.Printers, false },
                { ExpanderType.EnvVars, false },
            };

            // Because the flag starts false, this goes through UpdateIsExpanded, which opens the
            // services expander and selects the first service if there is one.
            IsServicesExpanded = true;
        }

        /// <summary>
        /// For MgC UI to add new element to the model
        /// </summary>
        /// <param name="item"></param>
        public void AddModelItem(object item)
        {
            // Anything other than a variable wrapper is ignored.
            EnvironmentVariableItemWrapper envvar = item as EnvironmentVariableItemWrapper;
            if (envvar == null)
            {
                return;
            }

            // The model item is linked to the diff's variable collection, then joins the Machine
            // or User list chosen by IsMachine. The wrapper itself is not added to EnvVariables
            // here.
            envvar.ModelItem.ParentCollections = diff.EnvironmentVariables;
            if (envvar.IsMachine)
            {
                diff.EnvironmentVariables.Machine.Add(envvar.ModelItem);
            }
            else
            {
                diff.EnvironmentVariables.User.Add(envvar.ModelItem);
            }
            // Recorded so that CancelChanges can take it out if the user cancels before saving.
            addedEnvVars.Add(envvar);

            OnPropertyChanged("EnvVariables");
        }

        #endregion Constructor

        #region Private

        private void AddEnvVar(object args)
        {
            NewEnvVar = true;
        }

        private void AddNewEnvVar(object args)
        {
            AddedRowEventArgs evArgs = args as AddedRowEventArgs;
            if (evArgs != null)
            {
                AddModelItem(evArgs.Row);
            }
        }

        /// <summary>
        /// Delete is allowed only when a grid is passed, it is not editing, the list is not empty,
        /// and the selection holds more than the grid's new-row placeholder. For example, one
        /// selected placeholder gives false, while a placeholder plus one variable gives true.
        /// </summary>
        private bool CanDeleteEnvVar(object arg)
        {
            MsiGenDataGrid grid = arg as MsiGenDataGrid;
            if (grid == null)
            {
                return false;
            }

            if (grid.IsEditing)
            {
                return false;
            }

            if (EnvVariables.Count == 0)
            {
                return false;
            }

            if (grid.SelectedItems.Count == 1 && grid.SelectedItems[0] == CollectionView.NewItemPlaceholder)
            {
                return false;
            }

            return grid.SelectedItems.Count > 0;
        }

        /// <summary>
        /// Reverts every system resource to its stored state, then drops any environment variables
        /// that were added since the last save from both the grid and the model.
        /// </summary>
        private void CancelChanges(object args)
        {
            foreach (SystemResourcesItem item in SystemResources)
            {
                // Each grouped item reloads its stored state for its own type before its changed
                // status is refreshed.
                item.Load(item.Type);
                item.RefreshChangedStatusDown();
            }

            // A group of type EnvVar, if one is present, loses its children marked IsNew, both in
            // the group and in the Machine or User model list. A group left empty is then dropped.
            var parent = SystemResources.FirstOrDefault(el => el.Type == SystemResourcesItem.SystemResourceType.EnvVar);
            if (parent != null)
            {
                // A copy of the filtered children is iterated so that removing from
                // parent.Children does not alter the sequence being enumerated.
                foreach (var item in new List<SystemResourcesItem>(parent.Children.Where(ch => ch.IsNew)))
                {
                    parent.Children.Remove(item);
                    if (item.IsMachine)
                    {
                        diff.EnvironmentVariables.Machine.Remove(item.modelItem as EnvironmentVariable);
                    }
                    else
                    {
                        diff.EnvironmentVariables.User.Remove(item.modelItem as EnvironmentVariable);
                    }
                }

                if (parent.Children.Count == 0)
                {
                    SystemResources.Remove(parent);
                }
            }

            // No EnvVar group is put in SystemResources: the variables are listed in EnvVariables,
            // and RemoveFromModel takes each one out of whichever scope list holds it.
            foreach (EnvironmentVariableItemWrapper item in addedEnvVars)
            {
                EnvVariables.Remove(item);
                item.ModelItem.RemoveFromModel();
            }
            // Cleared so that a second cancel does not try to remove the same variables again.
            addedEnvVars.Clear();

            OnPropertyChanged("EnvVariables");
        }

        private void CancelNewEnvVar(object args)
        {
            NewEnvVar = false;

            // Clearing the fields means the form starts empty the next time it opens.
            NameNewEnvVar = string.Empty;
            ValueNewEnvVar = string.Empty;
        }

        /// <summary>
        /// The ID is the lower-cased name, so names that differ only by case get the same ID. The
        /// new variable joins the grid and the form closes.
        /// </summary>
        private void CreateNewEnvVar(object args)
        {
            // NameNewEnvVar must not be null here, since ToLower is called on it.
            EnvironmentVariable envvar = new EnvironmentVariable()
            {
                Name = NameNewEnvVar,
                Value = ValueNewEnvVar,
                AppendedValue = null,
                ID = NameNewEnvVar.ToLower(),
                State = BusinessLayer.State.Created,
                IsIncluded = true,
                ParentCollections = diff.EnvironmentVariables
            };

            // Only the exact strings Machine and User choose a model list, and IsMachine is set
            // only for Machine.
            if (TypeNewEnvVar.Equals("Machine"))
            {
                diff.EnvironmentVariables.Machine.Add(envvar);
                envvar.IsMachine = true;
            }

            if (TypeNewEnvVar.Equals("User"))
            {
                diff.EnvironmentVariables.User.Add(envvar);
            }

            EnvironmentVariableItemWrapper item = new EnvironmentVariableItemWrapper(envvar);
            EnvVariables.Add(item);
            // Tracked so that a cancel before saving removes it again.
            addedEnvVars.Add(item);
            // CancelNewEnvVar is reused to hide the form and clear its fields once the variable
            // exists.
            CancelNewEnvVar(args);

            OnPropertyChanged("IsDataChanged");
        }

        private void DeleteEnvVar(object args)
        {
            MsiGenDataGrid grid = args as MsiGenDataGrid;
            if (grid == null)
            {
                return;
            }

            // OfType drops the new-row placeholder and any other non-variable selection, so the
            // count shown matches what is deleted.
            List<EnvironmentVariableItemWrapper> items = grid.SelectedItems.OfType<EnvironmentVariableItemWrapper>().ToList();
            // The count and a singular or plural word fill the confirmation text. For example, two
            // selected variables give 2 and the plural word.
            string text = string.Format(Messages.GetText("DeleteItemConfirmationText"), items.Count, items.Count == 1 ? Messages.GetText("VariableText") : Messages.GetText("VariablesText"));

            // Only an explicit Cancel stops the delete; any other result goes ahead.
            if (MsgBoxWPFWrapper.ShowMessage(Messages.GetText("Delete"), text, false, true).ButtonClicked == MessageBoxResult.Cancel)
            {
                return;
            }

            foreach (EnvironmentVariableItemWrapper item in items)
            {
                EnvVariables.Remove(item);
                // Each variable leaves both the displayed list and the model.
                item.ModelItem.RemoveFromModel();
            }

            OnPropertyChanged("EnvVariables");
        }

        /// <summary>
        /// Returns null rather than an empty list when both scope lists are empty. Otherwise
        /// machine variables come first, then user ones.
        /// </summary>
        private List<EnvironmentVariableItemWrapper> FillEnvVar(bool isNew = false)
        {
            if (diff.EnvironmentVariables.Machine.Count == 0 && diff.EnvironmentVariables.User.Count == 0)
            {
                return null;
            }

            List<EnvironmentVariableItemWrapper> envItems = new List<EnvironmentVariableItemWrapper>();

            foreach (EnvironmentVariable envVar in diff.EnvironmentVariables.Machine)
            {
                envItems.Add(new EnvironmentVariableItemWrapper(envVar));
            }

            foreach (EnvironmentVariable envVar in diff.EnvironmentVariables.User)
            {
                envItems.Add(new EnvironmentVariableItemWrapper(envVar));
            }

            return envItems;
        }

        /// <summary>
        /// Builds one parent group whose children are the adapters followed by the connections. The
        /// parent is checked when any child is.
        /// </summary>
        private SystemResourcesItem FillNetworkConnection()
        {
            if (diff.NetworkConnectionsAndAdapters.Adapters.Count == 0 && diff.NetworkConnectionsAndAdapters.Connections.Count == 0)
            {
                // Returning null lets the caller skip adding an empty group.
                return null;
            }

            SystemResourcesItem parentItem = new SystemResourcesItem(SystemResourcesItem.SystemResourceType.NetworkConnection, "Network Connection", "List of network connections changes", this);

            // add list of adapters
            parentItem.Children = new DispatchedObservableCollection<SystemResourcesItem>();
            foreach (NetworkAdapter item in diff.NetworkConnectionsAndAdapters.Adapters)
            {
                parentItem.Children.Add(new SystemResourcesItem(item, parentItem));
            }

            // add list of connections
            foreach (NetworkConnection item in diff.NetworkConnectionsAndAdapters.Connections)
            {
                parentItem.Children.Add(new SystemResourcesItem(item, parentItem));
            }

            parentItem.IsChecked = parentItem.Children.Any(el => el.IsChecked);
            return parentItem;
        }

        /// <summary>
        /// Same shape as FillNetworkConnection: one parent group, a child per mapped drive, and
        /// null when there are none.
        /// </summary>
        private SystemResourcesItem FillNetworkDrive()
        {
            if (diff.MappedNetworkDrives.Count == 0)
            {
                return null;
            }

            SystemResourcesItem parentItem = new SystemResourcesItem(SystemResourcesItem.SystemResourceType.NetworkDrive, "Network Drives", "List of mapped network drives changes", this);

            // add list of drives
            parentItem.Children = new DispatchedObservableCollection<SystemResourcesItem>();
            foreach (NetworkDrive item in diff.MappedNetworkDrives)
            {
                parentItem.Children.Add(new SystemResourcesItem(item, parentItem));
            }

            parentItem.IsChecked = parentItem.Children.Any(el => el.IsChecked);
            return parentItem;
        }

        private void FillPrinters()
        {

            // Printer drivers appear only in this emptiness check; only printers are turned into
            // PrintersItem entries.
            if (diff.PrintersAndPrinterDrivers.Printers.Count == 0 && diff.PrintersAndPrinterDrivers.PrinterDrivers.Count == 0)
            {
                return;
            }

            foreach (var item in diff.PrintersAndPrinterDrivers.Printers)
            {
                Printers.Add(new PrintersItem(item));
            }
        }

        private void FillServices()
        {
            if (diff.Services.Count == 0)
            {
                return;
            }

            foreach (var item in diff.Services)
            {
                Services.Add(new ServicesItem(item));
            }
        }

        /// <summary>
        /// Network drives are added to SystemResources before network connections. EnvVariables is
        /// replaced only when variables exist; otherwise the empty collection from the constructor
        /// stays.
        /// </summary>
        private void FillSystemResources()
        {
            FillServices();
            FillPrinters();

            SystemResourcesItem itemNetDrive = FillNetworkDrive();
            if (itemNetDrive != null)
            {
                SystemResources.Add(itemNetDrive);
            }

            SystemResourcesItem itemNetConn = FillNetworkConnection();
            if (itemNetConn != null)
            {
                SystemResources.Add(itemNetConn);
            }

            List<EnvironmentVariableItemWrapper> vars = FillEnvVar();
            if(vars != null)
            {
                EnvVariables = new DispatchedObservableCollection<EnvironmentVariableItemWrapper>(vars);
            }
        }

        /// <summary>
        /// Saves each grouped item, then forgets the record of added variables so a later cancel
        /// keeps them. It then writes the whole DiffFile, including variable changes already
        /// applied to the model, to GeneralConfiguration.DiffFileLocation.
        /// </summary>
        private void SaveChanges(object args)
        {
            foreach (SystemResourcesItem item in SystemResources)
            {
                item.Save(item.Type);
                item.RefreshChangedStatusDown();
            }
            addedEnvVars.Clear();

            TSerializer<DiffFile> writer = new TSerializer<DiffFile>();
            writer.Save(diff, GeneralConfiguration.DiffFileLocation);
        }

        /// <summary>
        /// Only services and printers get a first item selected; opening the environment variables
        /// expander selects nothing.
        /// </summary>
        private void SelectFirstSystemResourcesItem(ExpanderType type)
        {
            if (type == ExpanderType.Services)
            {
                ServicesItem item = Services.FirstOrDefault();
                if (item != null)
                {
                    item.IsSelected = true;
                }
            }

            if (type == ExpanderType.Printers)
            {
                PrintersItem item = Printers.FirstOrDefault();
                if (item != null)
                {
                    item.IsSelected = true;
                }
            }
        }

        /// <summary>
        /// With services open, setting IsPrintersExpanded true selects the first printer, sets
        /// services and variables false, and raises notices for all three. Setting the only open
        /// flag false leaves all flags false, so it is put back to true and no notice is raised.
        /// </summary>
        private void UpdateIsExpanded(ExpanderType type)
        {
            if (ExpandedProperties.Values.All(el => !el))
            {
                ExpandedProperties[type] = true;
                return;
            }

            if (ExpandedProperties[type])
            {
                SelectFirstSystemResourcesItem(type);
                // The keys are copied to a list first, because changing a Dictionary while
                // enumerating its Keys can throw.
                foreach (ExpanderType key in (new List<ExpanderType>(ExpandedProperties.Keys.Where(el => el != type))))
                {
                    ExpandedProperties[key] = false;
                }

                OnPropertyChanged("IsServicesExpanded");
                OnPropertyChanged("IsPrintersExpanded");
                OnPropertyChanged("IsEnvVarsExpanded");
            }
        }

        #endregion Private
    }
}
