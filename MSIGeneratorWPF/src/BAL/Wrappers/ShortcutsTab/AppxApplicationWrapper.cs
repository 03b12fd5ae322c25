/*
 * Wraps one AppxApplication model for editing in WPF. Each property reads from and writes straight
 * to the model, and each setter sets the static DiffFile.IsChanged flag before raising its change
 * notice. Logo paths are the scale-100 entries of the model's logo settings. The background color
 * is kept in step with a ColorPickerWrapper: the picker is seeded from the model at construction,
 * and its changes come back through ChangeColor. The executable path is picked from the diff's
 * files, and default asset paths are derived from the diff file's location and the application id.
 */
using System.Windows.Input;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.DiffModel.AppX;
using BusinessLayer.TreeProcessing.ImportExport;
using MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs;
using VALVINEX.Common.UI.Core;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.Wrappers.ShortcutsTab
{
    public class AppxApplicationWrapper : ViewModelBase
    {
        public AppxApplicationWrapper(AppxApplication application, DiffFile diff)
        {
            colorPickerWrapper = new ColorPickerWrapper();
            colorPickerWrapper.OnColorChange += ChangeColor;

            AppModel = application;
            _diff = diff;
            // AppModel must be assigned before this call, because reading BackgroundColor goes
            // through it, and so does ChangeColor if the picker raises OnColorChange.
            colorPickerWrapper.SetColor(BackgroundColor);
        }

        private ColorPickerWrapper colorPickerWrapper;

        /// <summary>
        /// Used only to pass the diff to the file selector in BrowseExecutable.
        /// </summary>
        private DiffFile _diff;

        public string ApplicationId => AppModel.Id;

        public AppxApplication AppModel { get; private set; }

        public string ApplicaitonDisplayName { get => AppModel.DisplayName;
            set 
            {
                // The flag is set on every assignment, even when the value does not change.
                DiffFile.IsChanged = true;
                AppModel.DisplayName = value;
                OnPropertyChanged(() => ApplicaitonDisplayName);
            } 
        }

        public string ApplicationDescription { get => AppModel.Description;
            set 
            {
                DiffFile.IsChanged = true;
                AppModel.Description = value;
                OnPropertyChanged(() => ApplicationDescription);
            } 
        }

        public string ApplicationShortName { get => AppModel.ShortName;
            set
            {
                DiffFile.IsChanged = true;
                AppModel.ShortName = value;
                OnPropertyChanged(() => ApplicationShortName);
            }
        }

        public string AppListLogoPath { get => AppModel.Scale100LogoSettings.AppListLogo44x44;
            set 
            {
                DiffFile.IsChanged = true;
                AppModel.Scale100LogoSettings.AppListLogo44x44 = value;
                OnPropertyChanged(() => AppListLogoPath);
            } 
        }

        public string SmallLogoPath { get => AppModel.Scale100LogoSettings.SmallLogo71x71;
            set
            {
                DiffFile.IsChanged = true;
                AppModel.Scale100LogoSettings.SmallLogo71x71 = value;
                OnPropertyChanged(() => SmallLogoPath);
            }
        }

        public string MediumLogoPath { get => AppModel.Scale100LogoSettings.MediumLogo150x150;
            set
            {
                DiffFile.IsChanged = true;
                AppModel.Scale100LogoSettings.MediumLogo150x150 = value;
                OnPropertyChanged(() => MediumLogoPath);
            }
        }

        public string WideLogoPath { get => AppModel.Scale100LogoSettings.WideLogo310x150;
            set
            {
                DiffFile.IsChanged = true;
                // Clearing the wide logo also turns off its name display through
                // ShowNameOnWideLogo's setter, so that flag's notice is raised as well.
                if (string.IsNullOrEmpty(value))
                {
                    ShowNameOnWideLogo = false;
                }
                AppModel.Scale100LogoSettings.WideLogo310x150 = value;
                OnPropertyChanged(() => WideLogoPath);
            }
        }

        public string LargeLogoPath { get => AppModel.Scale100LogoSettings.LargeLogo310x310;
            set
            {
                DiffFile.IsChanged = true;
                // The same rule applies to the large logo: a null or empty path clears
                // ShowNameOnLargeLogo.
                if (string.IsNullOrEmpty(value))
                {
                    ShowNameOnLargeLogo = false;
                }
                AppModel.Scale100LogoSettings.LargeLogo310x310 = value;
                OnPropertyChanged(() => LargeLogoPath);
            }
        }

        public bool ShowNameOnMediumLogo { get => AppModel.ShowNameOnMediumLogo;
            set
            {
                DiffFile.IsChanged = true;
                AppModel.ShowNameOnMediumLogo = value;
                OnPropertyChanged(() => ShowNameOnMediumLogo);
            }
        }

        public bool ShowNameOnWideLogo { get => AppModel.ShowNameOnWideLogo;
            set
            {
                DiffFile.IsChanged = true;
                AppModel.ShowNameOnWideLogo = value;
                OnPropertyChanged(() => ShowNameOnWideLogo);
            }
        }

        public bool ShowNameOnLargeLogo { get => AppModel.ShowNameOnLargeLogo;
            set
            {
                DiffFile.IsChanged = true;
                AppModel.ShowNameOnLargeLogo = value;
                OnPropertyChanged(() => ShowNameOnLargeLogo);
            }
        }

        public void ChangeColor(string color)
        {
            // A null color is ignored and leaves the diff unchanged.
            if (color == null)
                return;

            DiffFile.IsChanged = true;

            // Values containing '#' are stored as given. Other values only get their first
            // character lowercased, so "Transparent" is stored as "transparent".
            if (color.Contains("#"))
            {
                BackgroundColor = color;
            }
            else
            {
                BackgroundColor = char.ToLowerInvariant(color[0]) + color.Substring(1);
            }
        }

        public bool IsIncluded { get => AppModel.IsIncluded;
            set
            {
                DiffFile.IsChanged = true;
                AppModel.IsIncluded = value;
                OnPropertyChanged(() => IsIncluded);
            }
        }

        public string BackgroundColor { get => AppModel.VisualElements.BackgroundColor;
            set
            {
                DiffFile.IsChanged = true;
                AppModel.VisualElements.BackgroundColor = value;
                OnPropertyChanged(() => BackgroundColor);
            }
        }

        /// <summary>
        /// Exposes the picker created in the constructor, whose OnColorChange is already routed to
        /// ChangeColor.
        /// </summary>
        public ColorPickerWrapper CPickerWrapper => colorPickerWrapper;

        private ICommand browseExecutableCommand;
        public ICommand BrowseExecutableCommand => browseExecutableCommand ?? (browseExecutableCommand = new BaseCommand(BrowseExecutable));

        public string FullPath
        {
            get => AppModel.FullPath;
            set
            {
                DiffFile.IsChanged = true;
                AppModel.FullPath = value;
                OnPropertyChanged(() => FullPath);
            }
        }

        /// <summary>
        /// Browses the executable.
        /// </summary>
        private void BrowseExecutable(object args)
        {
            SelectFileForAppxWrapper selectFileForAppxWrapper = new SelectFileForAppxWrapper();

            // On cancel FullPath is left as it is. Otherwise it takes the selected file's full
            // path, which also marks the diff as changed.
            if (selectFileForAppxWrapper.TrySelectFile(out TFile file, _diff))
            {
                FullPath = file.FullPath;
            }
        }

        public string Default44LogoPath
        {
            get
            {
                // Built from the diff file's folder, the fixed AppX/Assets subfolder, the
                // application id and a TilesGenerator file name constant. The path is not checked
                // for existence.
                return ZlpPathHelper.Combine(ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation),
                                                                        "AppX/Assets",
                                                                        ApplicationId,
                                                                        TilesGenerator.AllApps44x44);
            }
        }

        public string Default150LogoPath
        {
            get
            {
                // Same layout as Default44LogoPath, but ending in the medium tile file name.
                return ZlpPathHelper.Combine(ZlpPathHelper.GetDirectoryPathNameFromFilePath(GeneralConfiguration.DiffFileLocation), 
                                                                        "AppX/Assets", 
                                                                        ApplicationId, 
                                                                        TilesGenerator.StartScreenMedium150x150);
            }
        }
    }
}
