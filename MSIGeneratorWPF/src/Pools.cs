using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using MSIGeneratorWPF.BAL.DataModels;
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
        /// The view model of the window of that name. The pool holds one for each form in Held
        /// (made here when missing, before its window opens); any other is null while its window
        /// has none (e.g. the project editor's, which LicenseChecker waits on only when a project is open).
        /// </summary>
        public static BasicWrapper GetWrapper(FormName name)
        {
            BasicWrapper wrapper;
            if (!Wrappers.TryGetValue(name, out wrapper) && Held.Contains(name))
            {
                wrapper = Wrappers[name] = WrapperFactories[name]();
            }
            return wrapper;
        }

        /// <summary>
        /// The forms whose view model their callers fill or read before (or without) the window:
        /// the message box (ShowMessage), the regular-expression list (the settings give it its
        /// rules and type), the settings (the editor's exclusion lists, the exclusion list editor),
        /// the profile settings (the merge-module check of the editor's open and of the builds).
        /// </summary>
        private static readonly HashSet<FormName> Held = new HashSet<FormName>
        {
            FormName.Configuration, FormName.MsgBoxWPF, FormName.ProfileSettings, FormName.RegularExpressionList
        };

        /// <summary>
        /// Makes the view model (kept if it exists) and then the window of that name; the window
        /// takes the view model as its DataContext.
        /// </summary>
        public static void Create(FormName name)
        {
            if (!Wrappers.ContainsKey(name))
            {
                Func<BasicWrapper> factory;
                if (WrapperFactories.TryGetValue(name, out factory))
                {
                    Wrappers[name] = factory();
                }
            }

            CreateWindow(name);
        }

        /// <summary>
        /// Apart from Create, so that the view model is made where WPF can't load.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void CreateWindow(FormName name)
        {
            WindowStore.Create(name, GetWrapper(name));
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

        /// <summary>
        /// The view model of each window (the about box takes the licence view model of 023).
        /// </summary>
        private static readonly Dictionary<FormName, Func<BasicWrapper>> WrapperFactories = new Dictionary<FormName, Func<BasicWrapper>>
        {
            { FormName.Configuration, () => new ConfigurationWrapper(new ConfigurationViewModel()) },
            { FormName.CreateDirectoryForListView, () => new CreateDirectoryForListViewWrapper() },
            { FormName.CreateMSI, () => new CreateMSIWrapper() },
            { FormName.InstallationMonitoring, () => new InstallationMonitoringWrapper() },
            { FormName.LicenseForm, () => new LicenseFormWrapper() },
            { FormName.LockedFileList, () => new LockedFileListWrapper() },
            { FormName.MsgBoxWPF, () => new MsgBoxWPFWrapper() },
            { FormName.ProfileSettings, () => new ProfileSettingsWrapper() },
            { FormName.RegularExpressionAddEdit, () => new RegularExpressionAddEditWrapper() },
            { FormName.RegularExpressionList, () => new RegularExpressionListWrapper() },
            { FormName.SelectIcon, () => new SelectIconWrapper() },
            { FormName.SelectMode, () => new SelectModeWrapper() },
            { FormName.StandardExclusionFileAddEdit, () => new StandardExclusionFileEditWrapper() },
            { FormName.WaitingForUserAction, () => new WaitingForUserActionWrapper() }
        };

        /// <summary>
        /// The windows, apart so that Pools and the view models load where WPF does not.
        /// </summary>
        private static class WindowStore
        {
            public static readonly Dictionary<FormName, Window> Forms = new Dictionary<FormName, Window>();

            public static void Create(FormName name, BasicWrapper wrapper)
            {
                if (Forms.ContainsKey(name))
                {
                    return;
                }
                // The profile window opens on the profile the settings chose (or a new one), not on
                // a view model held for the merge-module check.
                if (name == FormName.ProfileSettings)
                {
                    wrapper = Pools.Wrappers[name] = WrapperFactories[name]();
                }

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
                    // A window never shown is closed too (else it stays among the application's
                    // windows and Exit never ends the process); one already closed (its own Closed
                    // handler calling this) is no longer among them.
                    if (Application.Current.Windows.OfType<Window>().Contains(window))
                    {
                        window.Close();
                    }
                }
            }
        }
    }
}
