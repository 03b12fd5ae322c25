using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using MSIGeneratorWPF.BAL.Wrappers;
using MSIGeneratorWPF.UI.MainTabs.ShortcutsAndFTAs;
using MSIGeneratorWPF.UI.Settings;
using MSIGeneratorWPF.UI.Windows;

namespace MSIGeneratorWPF
{
    /// <summary>
    /// The program's windows, each known by one name.
    /// </summary>
    public enum FormName
    {
        AboutBox,
        Configuration,
        CreateDirectoryForListView,
        CreateMSI,
        InstallationMonitoring,
        LicenseForm,
        LockedFileList,
        MsgBoxWPF,
        ProfileSettings,
        RegularExpressionAddEdit,
        RegularExpressionList,
        SelectIcon,
        SelectMode,
        StandardExclusionFileAddEdit,
        WaitingForUserAction
    }

    /// <summary>
    /// The open windows and their view models (at most one of each name), and the one background
    /// worker the long jobs (build, capture, licence check) run on.
    /// </summary>
    public static class Pools
    {
        public static Dictionary<FormName, Window> Forms
        {
            get { return WindowStore.Forms; }
        }

        public static Dictionary<FormName, BasicWrapper> Wrappers { get; } = new Dictionary<FormName, BasicWrapper>();

        public static BackgroundWorker BackgroundWorker { get; set; } =
            new BackgroundWorker { WorkerSupportsCancellation = true, WorkerReportsProgress = true };

        /// <summary>
        /// The view model of the window of that name, null while it has none.
        /// </summary>
        public static BasicWrapper GetWrapper(FormName name)
        {
            BasicWrapper wrapper;
            return Wrappers.TryGetValue(name, out wrapper) ? wrapper : null;
        }

        /// <summary>
        /// Makes the view model (kept if it exists) and then the window of that name; the window
        /// takes the view model as its DataContext.
        /// </summary>
        public static void Create(FormName name)
        {
            if (!Wrappers.ContainsKey(name))
            {
                var wrapper = CreateWrapper(name);
                if (wrapper != null)
                {
                    Wrappers[name] = wrapper;
                }
            }

            if (!WindowStore.Forms.ContainsKey(name))
            {
                WindowStore.Create(name, GetWrapper(name));
            }
        }

        public static void Show(FormName name)
        {
            Create(name);
            WindowStore.Forms[name].Show();
            WindowStore.Forms[name].Activate();
        }

        public static bool? ShowDialog(FormName name)
        {
            Create(name);
            return WindowStore.Forms[name].ShowDialog();
        }

        /// <summary>
        /// Closes the window of that name and drops its view model; with no name, every window.
        /// </summary>
        public static void Close(FormName? name = null)
        {
            if (name == null)
            {
                foreach (var form in new List<FormName>(WindowStore.Forms.Keys))
                {
                    Close(form);
                }
                Wrappers.Clear();
                return;
            }

            Wrappers.Remove(name.Value);
            WindowStore.Close(name.Value);
        }

        private static BasicWrapper CreateWrapper(FormName name)
        {
            switch (name)
            {
                case FormName.Configuration: return new ConfigurationWrapper();
                case FormName.CreateDirectoryForListView: return new CreateDirectoryForListViewWrapper();
                case FormName.CreateMSI: return new CreateMSIWrapper();
                case FormName.InstallationMonitoring: return new InstallationMonitoringWrapper();
                case FormName.LicenseForm: return new LicenseFormWrapper();
                case FormName.LockedFileList: return new LockedFileListWrapper();
                case FormName.MsgBoxWPF: return new MsgBoxWPFWrapper();
                case FormName.ProfileSettings: return new ProfileSettingsWrapper();
                case FormName.RegularExpressionAddEdit: return new RegularExpressionAddEditWrapper();
                case FormName.RegularExpressionList: return new RegularExpressionListWrapper();
                case FormName.SelectIcon: return new SelectIconWrapper();
                case FormName.SelectMode: return new SelectModeWrapper();
                case FormName.StandardExclusionFileAddEdit: return new StandardExclusionFileEditWrapper();
                case FormName.WaitingForUserAction: return new WaitingForUserActionWrapper();
                default: return null; // the about box takes the licence view model of 023
            }
        }

        /// <summary>
        /// The windows, apart so that Pools and the view models load where WPF does not.
        /// </summary>
        private static class WindowStore
        {
            public static readonly Dictionary<FormName, Window> Forms = new Dictionary<FormName, Window>();

            public static void Create(FormName name, BasicWrapper wrapper)
            {
                Window window;
                switch (name)
                {
                    case FormName.AboutBox:
                        window = new VALVINEX.Common.UI.AboutWindow.AboutWindowView
                        {
                            DataContext = new VALVINEX.Common.UI.LicenseCheck.AboutWindowViewModelBase(AboutWindowViewModelImplementation.CreateAboutFormParameters())
                        };
                        break;
                    case FormName.Configuration: window = new GeneralSettingsTabWindow(); break;
                    case FormName.CreateDirectoryForListView: window = new CreateDirectoryForListViewWindow(); break;
                    case FormName.CreateMSI: window = new MainWindow(); break;
                    case FormName.InstallationMonitoring: window = new CreateSnapshotWindow(); break;
                    case FormName.LicenseForm: window = new CurrentVersionRestrictionsWindow(); break;
                    case FormName.LockedFileList: window = new LockedFileListWindow(); break;
                    case FormName.MsgBoxWPF: window = new MsgBoxWPFWindow(); break;
                    case FormName.ProfileSettings: window = new ProfileSettingsWindow(); break;
                    case FormName.RegularExpressionAddEdit: window = new RegularExpressionAddEditWindow(); break;
                    case FormName.RegularExpressionList: window = new RegularExpressionListWindow(); break;
                    case FormName.SelectIcon: window = new SelectShortcutIconWindow(); break;
                    case FormName.SelectMode: window = new SelectModeWindow(); break;
                    case FormName.StandardExclusionFileAddEdit: window = new StandardExclusionFileEditWindow(); break;
                    default: window = new InstallAndConfigureWindow(); break;
                }

                if (window.DataContext == null)
                {
                    window.DataContext = wrapper;
                }
                // A window closed by its user leaves the pool as Close(name) would.
                window.Closed += (sender, args) =>
                {
                    Window open;
                    if (Forms.TryGetValue(name, out open) && open == sender)
                    {
                        Forms.Remove(name);
                        Pools.Wrappers.Remove(name);
                    }
                };
                Forms[name] = window;
            }

            public static void Close(FormName name)
            {
                Window window;
                if (Forms.TryGetValue(name, out window))
                {
                    Forms.Remove(name);
                    if (PresentationSource.FromVisual(window) != null)
                    {
                        window.Close();
                    }
                }
            }
        }
    }
}
