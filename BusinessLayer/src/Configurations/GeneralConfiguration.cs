/*
 * Holds the application's process-wide settings and session state as static members of one class.
 * The static constructor resolves the Documents folder. LoadConfiguration then reads the
 * executable's appSettings and applies defaults. It overlays the per-user XML file kept in local
 * app data, seeds the per-user profile, package and filter folders, and loads the localized text
 * table that GetText serves. SavePerUserConfig writes a chosen set of values back so the next
 * start picks them up, while other members derive folder paths from these settings, guard package
 * creation and diff files with named mutexes, pick a licensing date from several clocks and fill
 * the Windows jump list from recent snapshot paths.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

using Microsoft.Win32;

using BusinessLayer.Common.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.Utils.MachineConfiguration;
using BusinessLayer.Utils.MsiTemplate;
using BusinessLayer.Utils;

using MSILayer;

using VALVINEX.Common.Adapters;
using VALVINEX.Common.Configuration;
using VALVINEX.Common.Logging;

using ZetaLongPaths;

namespace BusinessLayer.Configurations
{
    /// <summary>
    /// Every member is static, so each value is shared by the whole process, and many plain
    /// settable properties serve as the hand-off point between steps of the workflow. The static
    /// constructor runs before the first access to any member, which means loading the
    /// configuration happens implicitly on first use.
    /// </summary>
    public static class GeneralConfiguration
    {
        #region consts

        /// <summary>
        /// File name of the per-user settings file that PerUserAppConfig places under
        /// PerUserStorage; SavePerUserConfig writes it and LoadPerUserConfig reads it back on the
        /// next start.
        /// </summary>
        private const string AppConfigName = "MSI Generator.config";

        // Little less then uint_max more precisely = uint_max - 2048 bytes
        public const int MaxCabSizeConst = 2147450880;

        #endregion

        #region variables

        /// <summary>
        /// Localized id/value pairs appended by FillTextFields and searched by GetText;
        /// SetTextCulture clears and refills it. It is created in the static constructor before
        /// LoadConfiguration runs, because loading appends to it.
        /// </summary>
        private static readonly List<TextField> textFields;
        /// <summary>
        /// The executable configuration opened by LoadConfiguration, kept after loading so
        /// ResetPackageName can read the PackageName setting again later.
        /// </summary>
        private static Configuration config;
        /// <summary>
        /// Fallback bitness returned by IsDiff64Bit only while DiffFileModel is null.
        /// </summary>
        private static bool isDiff64Bit;

        /// <summary>
        /// Cache behind CurrentMachineCustomDirectories; null until the first read fills it.
        /// </summary>
        private static List<MachineDirectory> currentMachineCustomDirectories;
        /// <summary>
        /// Built once in LoadConfiguration from the URL, login and password of the common
        /// configuration, with an empty string as the third argument.
        /// </summary>
        private static ZendeskCredentials zendeskCredentials;

        #endregion

        #region ctors

        /// <summary>
        /// Order matters here: DocumentsFolder must be set before LoadConfiguration, because the
        /// default PackageFolder is built from PerUserPackage, which combines DocumentsFolder, and
        /// textFields must exist before FillTextFields appends to it.
        /// </summary>
        static GeneralConfiguration()
        {
            try
            {
                // Reads the current user's Documents path from the Personal value under the
                // Explorer shell folders key; a missing key or value makes the chained calls
                // throw, which lands in the catch and its profile-based fallback.
                DocumentsFolder =
                    Registry.CurrentUser.OpenSubKey(
                        @"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders", false)
                        .GetValue("Personal").ToString();
            }
            catch
            {
                // Like the registry path, the fallback is the Documents folder itself;
                // PerUserPackage appends "MSI Generator".
                DocumentsFolder = ZlpPathHelper.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Documents");
            }

            textFields = new List<TextField>();

            // Any loading failure is logged and rethrown; because this runs inside the static
            // constructor, callers see a type initialization failure and the class stays unusable
            // for the rest of the process.
            try
            {
                LoadConfiguration();
                // The licensing context gets GetText only after LoadConfiguration has filled the
                // text table, so its first lookups already find entries.
                VALVINEX.Common.Utils.LicenseChecking.LicensingContext.TextSource = GetText;
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Exception, ex, "Exception during general configuration loading!");

                throw;
            }
        }

        #endregion

        #region public constants

        /// <summary>
        /// Fixed length limit exposed as a read-only value; nothing in this class reads it.
        /// </summary>
        public static int MaxLenghtFileFolderName
        {
            get { return 240; }
        }

        #endregion

        public static bool IsAccessDenied { get; set; }

        public static string PathToFileIsAccessDenied { get; set; }

        public static DateTime BuildTimeDate { get; set; }

        public static DateTime TimeDateFromInternet { get; set; }

        /// <summary>
        /// Stores nothing here: reads and writes go straight to the shared licensing context, so
        /// the updates made by CheckEarliestDate are visible there immediately.
        /// </summary>
        public static DateTime DateForLicensing { get { return VALVINEX.Common.Utils.LicenseChecking.LicensingContext.DateForLicensing; } set { VALVINEX.Common.Utils.LicenseChecking.LicensingContext.DateForLicensing = value; } }

        public static string NewVersionString { get; set; }

        public static string DownloadProductUrl { get; set; }

        public static string ProductPadUrl { get; set; }

        #region Common

        public static ICommonConfiguration ValvinexCommonConfiguration { get; private set; }

        public static bool IsNewVersionAvailable { get; set; }
        #endregion
        #region публичные параметры  

        public static string MstFilePath { get; set; }

        /// <summary>
        /// Регулярное выражение (без регистра) для проверки, что файл является секвенсором.
        /// 
        /// ВНИМАНИЕ: используется как IndexOf, поэтому не может быть регуляркой
        /// </summary>
        public static string AppV5SequencerPathPattern { get; set; }

        public static string SequencerKeySearchString { get; set; }

        /// <summary>
        /// Built lazily on first read by filling a MachineConfiguration and keeping its
        /// CustomDirectories; later reads return that same list without refreshing it, so changes
        /// on the machine after the first read are not seen.
        /// </summary>
        public static List<MachineDirectory> CurrentMachineCustomDirectories
        {
            get
            {
                if (currentMachineCustomDirectories == null)
                {
                    var temp = new MachineConfiguration();
                    temp.Fill();
                    currentMachineCustomDirectories = temp.CustomDirectories;
                }

                return currentMachineCustomDirectories;
            }
        }

        /// <summary>
        /// Останавливает заполнение PackageType для WaitingForUserForm
        /// При создании MSI, чтобы не сбрасывать выбор пользователя
        /// </summary>
        public static bool FillPackageTypeInWaitingForUserForm { get; set; }

        /// <summary>
        /// A loaded DiffFileModel takes precedence, so the setter only affects the result while no
        /// diff model is set.
        /// </summary>
        public static bool IsDiff64Bit
        {
            get
            {
                if (DiffFileModel != null)
                {
                    return DiffFileModel.Is64Bit;
                }

                return isDiff64Bit;
            }
            set { isDiff64Bit = value; }
        }

        /// <summary>
        /// Путь к Thinapp-проекту
        /// </summary>
        public static string ThinAppProjectFolderPath { get; set; }

        /// <summary>
        /// Combines the diff file's folder with a fixed subfolder name, e.g. a DiffFileLocation of
        /// C:\Work\app.dif.msi gives that subfolder inside C:\Work.
        /// </summary>
        public static string DefaultThinAppProjectFolderPath
        {
            get
            {
                string pathWithSnapshots = Path.GetDirectoryName(DiffFileLocation ?? string.Empty);
                return Path.Combine(pathWithSnapshots, "ThinApp");
            }
        }

        public static MstProductInfo CurrentMstProductInfo { get; set; }

        /// <summary>
        /// Поставить в True в MsiFileFormEditorViewModel, если пойдет что-нибудь не так,
        /// в *New.cs.
        /// </summary>
        public static bool CreateMsiNewFormHasProblem { get; set; }

        /// <summary>
        /// Plain holder for the product name, manufacturer, version, language, product code and
        /// upgrade code; CurrentMstProductInfo keeps one instance for the process.
        /// </summary>
        public class MstProductInfo
        {
            public string ProductName { get; set; }
            public string Manufacturer { get; set; }
            public string ProductVersion { get; set; }
            public string ProductLanguage { get; set; }
            public string ProductCode { get; set; }
            public string UpgradeCode { get; set; }
        }

        /// <summary>
        /// Информация о пакете из секции SummaryInformation. (Хранится в DiffModel.DiffFile).
        /// Обновляется во вкладке MSI Package Information. Записывается при Save.
        /// </summary>
        public static SummaryInfo ActualSummaryInfo { get; set; }

        public static string DefaultDocuGeneratorFile
        {
            get { return "DocuGeneratorResult"; }
        }

        public static string PackageFolder { get; set; }

        public static bool IsShowPackageNameWarning { get; set; }

        public static bool IsExpandedInfoPanel { get; set; }

        /// <summary>
        /// Diff файл
        /// </summary>
        public static DiffFile DiffFileModel { get; set; }

        public static string LastTenSnaps { get; set; }

        /// <summary>
        /// Указывает о том, что при создании снимка используется системный трейсер (true)
        ///  либо штатный инструмент для создания снимоков (false).
        /// </summary>
        public static bool IsSysTracer { get; set; }

        /// <summary>
        /// Путь к первому снимку
        /// </summary>
        public static string FirstSnapshotLocation { get; set; }

        /// <summary>
        /// Путь ко второму снимку
        /// </summary>
        public static string SecondSnapshotLocation { get; set; }

        /// <summary>
        /// Флаг, указывающий,должны ли копироваться различающиеся файлы 
        /// </summary>
        public static bool CopyFiles { get; set; }

        /// <summary>
        /// Флаг, указывающий, режим командной строки 
        /// </summary>
        public static bool IsSilenceMode { get; set; }

        /// <summary>
        /// Тип выполняемой операции, заданный из командной строки 
        /// </summary>
        public static int RezultType { get; set; }

        /// <summary>
        /// Путь к inf-файлу, используемому в различных операциях
        /// </summary>
        public static string InfFileLocation { get; set; }

        /// <summary>
        /// Папка, содержащая конфигурационные настройки (профили) в формате .profile 
        /// </summary>
        public static string ProfilesFolder { get; set; }

        public static string MsiFileName { get; set; }

        public static bool MsiCodePageConflict { get; set; }


        public static string VendorMsiFileName { get; set; }

        public static int VendorMsiCodePage { get; set; }

        public static string LogFileForVendoMsi { get; set; }

        /// <summary>
        /// Format pattern with a {0} placeholder for the Program Files folder; LoadConfiguration
        /// sets it from the ThinAppFolderPath setting or from a built-in pattern when that key is
        /// missing.
        /// </summary>
        private static string ThinAppFolderPath { get; set; }

        /// <summary>
        /// Fills the {0} placeholder of ThinAppFolderPath with the 32-bit Program Files folder,
        /// which is ProgramFilesX86 on a 64-bit OS and ProgramFiles otherwise; a pattern {0}\Tools
        /// thus yields C:\Program Files (x86)\Tools on a typical 64-bit system.
        /// </summary>
        public static string StandartThinAppFolderPath
        {
            get
            {
                string progFilesFolderX86 =
                    Environment.GetFolderPath(Environment.Is64BitOperatingSystem
                                                  ? Environment.SpecialFolder.ProgramFilesX86
                                                  : Environment.SpecialFolder.ProgramFiles);
                return string.Format(ThinAppFolderPath, progFilesFolderX86);
            }
        }

        public static string SelectedThinAppFolderPath { get; set; }

        public static string ThinAppExeFileName { get; set; }

        public static bool IsUseStandartThinAppPath { get; set; }

        public static string DocuGeneratorExe { get; set; }

        public static string DocuGeneratorDirName { get; set; }

        public static string MsiEditorExe { get; set; }

        public static string MsiEditorDirName { get; set; }

        /// <summary>
        /// Initial path for installation. Optionally used for path after creation of shapshot
        /// </summary>
        public static string InstallPath { get; set; }

        /// <summary>
        /// Имя пакета.
        /// </summary>
        public static string PackageName { get; set; }

        /// <summary>
        /// Set together with PackageName from the executable config, but the per-user PackageName
        /// key overrides only this property; ResetPackageName brings both back to the executable
        /// config value.
        /// </summary>
        public static string StaticPackageName { get; private set; }

        /// <summary>
        /// Опция автоматической установки
        /// </summary>
        public static bool AutoInstall { get; set; }

        public static bool AutoMode { get; set; }

        public static bool UsePackDir { get; set; }

        public static XContainer ExclusionList { get; set; }

        public static string DefaultProfileName { get; set; }

        public static string CurrentUICulture { get; set; }

        public static ModeType CurrentMode { get; set; }

        public static string StandardExclusionFilesFolder { get; set; }

        public static bool CheckCurrentMachineExclusion { get; set; }

        /// <summary>
        /// Опция выполняемого в данный момент действия, используемая для вызова диалоговых окон 
        /// 1 - Конвертирование файла MSI в файл типа .dif.msi
        /// 2 - Подготовка файла к конвертированию
        /// 3 - Преобразование снимков в .dif.msi
        /// </summary>
        public static string Option { get; set; }

        /// <summary>
        /// Diff файл
        /// </summary>
        public static string DiffFileLocation { get; set; }

        /// <summary>
        /// Hold the named mutexes acquired by TrySetDiffFileMutex and TrySetCreatePackageMutex;
        /// each successful new acquisition closes the previous handle before storing the new one.
        /// </summary>
        public static Mutex DiffFileMutex { get; set; }
        public static Mutex CreatePackageMutex { get; set; }

        public static string EditedValue { get; set; }

        public static bool IsRebooted { get; set; }

        public static string WorkFlowOption { get; set; }

        /// <summary>
        /// Список файлов, указанных при запуске из командной строки
        /// </summary>
        public static List<string> ProgramPropertyPath { get; set; }

        /// <summary>
        /// Время запуска приложения
        /// </summary>
        public static DateTime ProccesStartTime { get; set; }

        /// <summary>
        /// Cab limits are read in LoadConfiguration, each falling back when its setting is missing
        /// or empty: both file counts to 60000, CabMaxSize to MaxCabSizeConst and CabsInsideMaxSize
        /// to a fixed byte count.
        /// </summary>
        public static int CabMaxFiles { get; set; }

        public static int CabMaxFilesCount { get; set; }

        public static ulong CabMaxSize { get; set; }

        public static long CabsInsideMaxSize { get; set; }

        /// <summary>
        /// Falls back to 60 in LoadConfiguration when the ActionDelaySec setting is missing or
        /// empty.
        /// </summary>
        public static ulong ActionDelaySec { get; set; }

        public static bool CheckAppExec { get; set; }

        public static string CheckHsLic { get; set; }

        /// <summary>
        /// Если true - после .dif.msi запускается ICM creator.
        /// </summary>
        public static bool StartICMCreator { get; set; }

        public static string LastSysTracerSavedSnapshotPath { get; set; }

        #endregion

        #region Private свойства

        /// <summary>
        /// Read-only view of the credentials built from the common configuration during
        /// LoadConfiguration.
        /// </summary>
        public static ZendeskCredentials ZendeskCredentials
        {
            get { return zendeskCredentials; }
        }

        /// <summary>
        /// Возвращает или задает состояния видимости пользовательского окна. 
        /// </summary>
        public static bool ShowAminUserInfo
        {
            // Visibility is stored as a marker file under PerUserStorage rather than in the config
            // file: the window is shown exactly while that file is absent.
            get
            {
                return !ZlpIOHelper.FileExists(ZlpPathHelper.Combine(PerUserStorage,
                    "MSIGEN3C3751606B40471FA420F64C7698810B"));
            }
            // Hiding creates the storage folder if needed and then an empty marker file; showing
            // deletes the marker. Both branches check for existence first, so setting the same
            // value twice changes nothing.
            set
            {
                string visFile = ZlpPathHelper.Combine(PerUserStorage, "MSIGEN3C3751606B40471FA420F64C7698810B");
                if (!value)
                {
                    if (!ZlpIOHelper.DirectoryExists(PerUserStorage))
                    {
                        ZlpIOHelper.CreateDirectory(PerUserStorage);
                    }

                    if (!ZlpIOHelper.FileExists(visFile))
                    {
                        // The handle is opened through the long-path helper with CreateAlways and
                        // wrapped in a FileStream only to be flushed and closed at once, which
                        // leaves a zero-byte file.
                        var fileStream = new FileStream(
                            ZlpIOHelper.CreateFileHandle(
                                visFile,
                                ZetaLongPaths.Native.CreationDisposition.CreateAlways,
                                ZetaLongPaths.Native.FileAccess.GenericRead | ZetaLongPaths.Native.FileAccess.GenericWrite,
                                ZetaLongPaths.Native.FileShare.Read),
                            System.IO.FileAccess.ReadWrite);
                        fileStream.Flush();
                        fileStream.Close();
                    }
                }
                else
                {
                    if (ZlpIOHelper.FileExists(visFile))
                    {
                        ZlpIOHelper.DeleteFile(visFile);
                    }
                }
            }
        }

        /// <summary>
        /// Documents subfolder that serves as the base of the default PackageFolder; it depends on
        /// DocumentsFolder having been set in the static constructor.
        /// </summary>
        public static string PerUserPackage
        {
            get { return ZlpPathHelper.Combine(DocumentsFolder, "MSI Generator"); }
        }

        /// <summary>
        /// Set once in the static constructor, from the registry value or the profile-based
        /// fallback.
        /// </summary>
        public static string DocumentsFolder { get; private set; }

        /// <summary>
        /// Folder in user AppData where program can write permission data, logs ect.
        /// </summary>
        public static string PerUserStorage
        {
            // Computed on every read from LocalApplicationData rather than cached; the per-user
            // config file and the default profile and filter folders all sit under it.
            get
            {
                return ZlpPathHelper.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MSI Generator");
            }
        }

        /// <summary>
        /// Default folder in user AppData where program can store user's Profiles.
        /// </summary>
        public static string DefaultPerUserProfilesFolder
        {
            get { return ZlpPathHelper.Combine(PerUserStorage, "Profiles"); }
        }

        /// <summary>
        /// Folder where program find exl-files
        /// </summary>
        public static string DefaultPerUserFiltersFolder
        {
            get { return ZlpPathHelper.Combine(PerUserStorage, "Filters"); }
        }

        public static string MachineProfilesFolder
        {
            // Machine-wide folder next to the executable; CopyPerUserData copies its contents into
            // the per-user profile folder.
            get { return ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Profiles"); }
        }

        public static string MachineExclusionFilesFolder
        {
            // Machine-wide filter folder next to the executable; CopyPerUserData copies its .exl
            // files into StandardExclusionFilesFolder.
            get { return ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Filters"); }
        }

        /// <summary>
        /// Config file in User AppData where program stores configuration for current user
        /// </summary>
        public static string PerUserAppConfig
        {
            get { return ZlpPathHelper.Combine(PerUserStorage, AppConfigName); }
        }

        public static string SerialKey { get; set; }

        public static PackageType PackageType { get; set; }

        /// <summary>
        /// Loaded lazily from Templates\msi_template.xml under the base directory and kept for
        /// later reads; when the file is missing the property returns null and tries again on the
        /// next read.
        /// </summary>
        public static MsiTemplate MSITemplate
        {
            get
            {
                if (msiTemplate == null)
                {
                    Logger.Log(LogLevel.Debug, "Loading MSI Template");

                    string templatePath = ZlpPathHelper.Combine(
                        ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates"),
                        "msi_template.xml");

                    if (ZlpIOHelper.FileExists(templatePath))
                    {
                        var serializer = new TSerializer<MsiTemplate>();
                        msiTemplate = serializer.Load(templatePath);
                    }
                }

                return msiTemplate;
            }
            private set { msiTemplate = value; }
        }

        /// <summary>
        /// Путь к файлу с подготовленным набором исключаемых файлов по умолчанию 
        /// </summary>
        public static string FoundFilesFilePath
        {
            // Joins GetPersistDir with found_files.xml, so the path follows the diff file's folder
            // when one is set and the snapshot folder otherwise.
            get { return GetPersistDir() + "\\" + FoundFilesFileName; }
        }

        public static string FoundFilesFileName
        {
            get { return "found_files.xml"; }
        }

        public static bool IsOnlyMonitoring { get; set; }

        private static MsiTemplate msiTemplate;

        public static string InstallDir { get; set; }

        #endregion

        /// <summary>
        /// Ссылка на страницу продукта для его покупки
        /// </summary>
        public static string BuyNowLink { get; private set; }

        /// <summary>
        /// Ссылка на страницу с лицензионным соглашением
        /// </summary>
        public static string LicenseAgreement { get; private set; }

        /// <summary>
        /// Ссылка на страницу с поддержкой пользователя
        /// </summary>
        public static string SupportPortalUrl { get; private set; }

        public static string EvaluationUrl { get; private set; }

        /// <summary>
        /// Ссылка на страницы с руководством пользователя
        /// </summary>
        public static string UserGuide { get; private set; }

        /// <summary>
        /// Ссылка на страницу с информацией о продукте
        /// </summary>
        public static string ProductPage { get; private set; }

        public static string DocuGeneratorUrl { get; private set; }

        /// <summary>
        /// Профайл по умолчанию на уровне машины (реестр, системная папка)
        /// </summary>
        public static string BaseProfileName { get; private set; }

        public static string NewMgpTemplatePath
        {
            get
            {
                // Path.GetFileName of a plain file name returns it unchanged, so the result is
                // Templates\NewMgpTemplate.mgp under the base directory.
                return ZlpPathHelper.Combine(ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates"),
                    Path.GetFileName("NewMgpTemplate.mgp"));
            }
        }

        public static string EmptyMgpTemplatePath
        {
            get
            {
                return
                    ZlpPathHelper.Combine(ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates"),
                        Path.GetFileName("EmptyMgpTemplate.mgp"));
            }
        }

        /// <summary>
        /// Проверка наличия разных версий NET Framework в снапшотах
        /// </summary>
        public static bool CheckNETVersion
        {
            // Read through ConfigurationManager.AppSettings on each access, not from the config
            // object that LoadConfiguration opened and keeps.
            get
            {
                bool checkNETValue = true;
                bool.TryParse(ConfigurationManager.AppSettings["CheckNETVersion"], out checkNETValue);
                return checkNETValue;
            }
        }

        public static string AppvFileLocation { get; set; }

        /// <summary>
        /// Разобранный регуляркой манифест секвенсора
        /// </summary>
        public static dynamic AppvPackage { get; set; }

        /// <summary>
        /// Генерируемое имя пакета
        /// </summary>
        public static string GeneratedPackageName { get; set; }

        public static string TemplatesPath
        {
            get
            {
                // Based on the executing assembly's location, whereas the template paths above
                // start from the application domain's base directory.
                return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    "Templates");
            }
        }

        /// <summary>
        /// Временная папка для ФС-снапшотов во временный ZIP-пакет.
        /// </summary>
        public static string TempCabFolder
        {
            get
            {
                // The base folder is chosen in order: the snapshot folder if set; otherwise, when
                // Option is "2" and a diff file is set, that file's folder; otherwise Packages
                // under the base directory. E.g. no snapshot folder, Option "2" and a diff file
                // D:\Pkg\a.dif.msi give D:\Pkg\FileListForCab.
                var filesFolder = !string.IsNullOrEmpty(SnapshotConfiguration.SnapShotFolder)
                    ? SnapshotConfiguration.SnapShotFolder
                    : (Option == "2" && !string.IsNullOrEmpty(DiffFileLocation))
                        ? ZlpPathHelper.GetDirectoryPathNameFromFilePath(DiffFileLocation)
                        // Diff file: выодим рядом папку с именем  "FileListForCab" (обиходно для записи временных служебных данных)
                        : ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Packages");

                return ZlpPathHelper.Combine(filesFolder, "FileListForCab");
            }
        }

        /// <summary>
        /// Временная папка для распаковки msm-снапшотов
        /// </summary>
        public static string TempMsmExtractFolder
        {
            // Nested under TempCabFolder, so it moves with the same choice of base folder.
            get { return ZlpPathHelper.Combine(TempCabFolder, "MSMContent"); }
        }

        /// <summary>
        /// Returns true without touching the jump list when no recent list was loaded. Otherwise it
        /// installs a new empty jump list on the current application and adds one task per recent
        /// snapshot file that still exists. Each task launches appPath with the quoted file path as
        /// its argument.
        /// </summary>
        public static bool UpdateJumpList(string appPath)
        {
            if (LastTenSnaps == null)
            {
                return true;
            }

            try
            {
                var jumpList = new System.Windows.Shell.JumpList();
                System.Windows.Shell.JumpList.SetJumpList(System.Windows.Application.Current, jumpList);

                // LastTenSnaps is a semicolon-separated list, and entries whose files no longer
                // exist are dropped. An empty string splits into one empty entry that fails the
                // existence check, so an empty list is applied.
                List<ZlpFileInfo> listOfLastSnaps =
                    LastTenSnaps.Split(';').Where(ZlpIOHelper.FileExists)
                        .Select((string path) =>new ZlpFileInfo(path))
                            .ToList();

                // Reversed so the last entry of the stored list is shown first: a stored a;b;c
                // appears as c, b, a.
                listOfLastSnaps.Reverse();

                List<System.Windows.Shell.JumpItem> newJumpItems =
                    listOfLastSnaps.Select(listOfLastSnap => new System.Windows.Shell.JumpTask
                                                                 {
                                                                     Title = ZlpPathHelper.GetFileNameFromFilePath(
                                                                         listOfLastSnap.FullName),
                                                                     Description = listOfLastSnap.FullName,
                                                                     CustomCategory = "Recent",
                                                                     ApplicationPath = appPath,
                                                                     Arguments = string.Format(@"""{0}""",
                                                                         listOfLastSnap.FullName)
                                                                 }).Cast<System.Windows.Shell.JumpItem>().ToList();

                // Add the new items to our JumpList
                jumpList.JumpItems.AddRange(newJumpItems);
                // Apply commits the items to the shell; an exception here or in the steps above
                // becomes a false return through the catch.
                jumpList.Apply();
                return true;
            }
            catch // If file names were changed or thrown "exception"
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps only the date part of the network time. LoadConfiguration starts this on a
        /// background task, so until it completes TimeDateFromInternet still holds today's local
        /// date, and a failure inside the task leaves that value in place.
        /// </summary>
        public static void CheckDateFromInternet()
        {
            TimeDateFromInternet = NTPClientHelper.NtpClient.GetNetworkTime().Date;
        }

        /// <summary>
        /// Check earliest date according system files date
        /// </summary>
        public static void CheckEarliestDate()
        {
            // DateForLicensing only moves forward: it becomes the latest of its current value, the
            // network date, the build date and the newest last-write date of the two system files.
            // E.g. with DateForLicensing at day 10, network day 12, build day 11 and file dates
            // day 9 and day 13, the result is day 13.
            if (TimeDateFromInternet > DateForLicensing)
            {
                DateForLicensing = TimeDateFromInternet;
            }

            if (BuildTimeDate > DateForLicensing)
            {
                DateForLicensing = BuildTimeDate;
            }

            // System files last write time
            DateTime lastWriteTimeDateOfFiles = new[]
                {
                    ZlpPathHelper.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "bootstat.dat"),
                    ZlpPathHelper.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "NTUSER.DAT")
                }.Select(CheckDateForFile).Max();

            if (lastWriteTimeDateOfFiles > DateForLicensing)
            {
                DateForLicensing = lastWriteTimeDateOfFiles;
            }
        }

        /// <summary>
        /// Prefers the diff file's folder; when no diff file is set it returns the snapshot folder,
        /// which may itself be empty or null.
        /// </summary>
        public static string GetPersistDir()
        {
            if (!string.IsNullOrEmpty(DiffFileLocation))
            {
                return ZlpPathHelper.GetDirectoryPathNameFromFilePath(DiffFileLocation);
            }

            return SnapshotConfiguration.SnapShotFolder;
        }

        /// <summary>
        /// Создает мьютекс для MSI-процедуры (запрет на одновременное создание MSI)
        /// </summary>
        /// <returns>true - если удалось создать мьютекс</returns>
        public static bool TrySetCreatePackageMutex()
        {
            // Uses one fixed name, so isCreatedNew is true only when no mutex of that name exists
            // yet; while this process still holds CreatePackageMutex, a repeat call returns false
            // as well, because the held mutex keeps the name alive.
            bool isCreatedNew;
            string mutexName = @"MSIGeneratorCreatePackage";
            var mutex = new Mutex(true, mutexName, out isCreatedNew);

            if (isCreatedNew)
            {
                if (CreatePackageMutex != null)
                {
                    CreatePackageMutex.Close();
                }

                CreatePackageMutex = mutex;
            }

            return isCreatedNew;
        }

        /// <summary>
        /// Создает мьютекс gо diff-файла
        /// </summary>
        /// <returns>true - если удалось создать мьютекс</returns>
        public static bool TrySetDiffFileMutex(string path)
        {
            bool isCreatedNew;
            // The name comes from the hash of the lower-cased path, so paths that differ only in
            // letter case, such as C:\A.dif.msi and c:\a.dif.msi, map to the same mutex; a null
            // path throws on ToLowerInvariant.
            string mutexName = (@"MSIGenerator" + path.ToLowerInvariant().GetHashCode().ToString(NumberFormatInfo.InvariantInfo));
            var mutex = new Mutex(true, mutexName, out isCreatedNew);

            if (isCreatedNew)
            {
                if (DiffFileMutex != null)
                {
                    DiffFileMutex.Close();
                }

                DiffFileMutex = mutex;
            }

            return isCreatedNew;
        }

        /// <summary>
        /// Возвращает значение текста по идентификатору
        /// </summary>
        /// <param name="id">Идентификатор</param>
        public static string GetText(string id)
        {
            // Linear search of the table: an unknown id returns an empty string, and when the same
            // id was loaded more than once the first entry wins.
            var list = textFields.Where((item) => item.Id == id);
            if (!list.Any())
            {
                return string.Empty;
            }
            return list.FirstOrDefault().Value;
        }

        /// <summary>
        /// Switches the UI culture and reloads the text table from that culture's folder ("de"
        /// for German, "en-US" otherwise), falling back to "en-US" when the folder has no table.
        /// </summary>
        public static void SetTextCulture(CultureInfo culture)
        {
            Thread.CurrentThread.CurrentUICulture = culture;
            // The table is cleared before reloading, so if neither folder has a resource file,
            // GetText returns empty strings for every id until a later load succeeds.
            textFields.Clear();
            string folder = culture.TwoLetterISOLanguageName == "de" ? "de" : "en-US";
            if (!FillTextFields(ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, folder)))
            {
                FillTextFields(ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "en-US"));
            }
        }

        /// <summary>
        /// Rebuilds the whole per-user file from the current property values rather than editing
        /// it, so only the keys written here survive a save. Null strings are written as empty
        /// values, which LoadPerUserConfig skips, so on the next start the executable config value
        /// applies again.
        /// </summary>
        public static void SavePerUserConfig()
        {
            var configDoc = new XDocument();
            configDoc.Add(new XElement("configuration"));// this ensures that app.config will not cause exception at app loading with lack of namespaces ' conduction

            if (configDoc.Root == null)
            {
                return;
            }

            configDoc.Root.Add(new XElement("appSettings"));

            XElement appSettings = configDoc.Root.Element("appSettings");
            if (appSettings == null)
            {
                return;
            }

            // Enum and bool values are written with their default ToString, e.g. None or True,
            // which the loader parses back with case-insensitive Enum.TryParse and
            // Boolean.TryParse.
            XElement elem = new XElement("add");
            elem.Add(new XAttribute("key", "CurrentMode"));
            elem.Add(new XAttribute("value", CurrentMode));
            appSettings.Add(elem);

            elem = new XElement("add");
            elem.Add(new XAttribute("key", "ProfilesFolder"));
            elem.Add(new XAttribute("value", ProfilesFolder ?? string.Empty));
            appSettings.Add(elem);

            elem = new XElement("add");
            elem.Add(new XAttribute("key", "InstallPath"));
            elem.Add(new XAttribute("value", InstallPath ?? string.Empty));
            appSettings.Add(elem);

            elem = new XElement("add");
            elem.Add(new XAttribute("key", "SelectedThinAppFolderPath"));
            elem.Add(new XAttribute("value", SelectedThinAppFolderPath ?? string.Empty));
            appSettings.Add(elem);

            elem = new XElement("add");
            elem.Add(new XAttribute("key", "IsUseStandartThinAppPath"));
            elem.Add(new XAttribute("value", IsUseStandartThinAppPath));
            appSettings.Add(elem);

            elem = new XElement("add");
            elem.Add(new XAttribute("key", "AutoMode"));
            elem.Add(new XAttribute("value", AutoMode));
            appSettings.Add(elem);

            elem = new XElement("add");
            elem.Add(new XAttribute("key", "AutoInstall"));
            elem.Add(new XAttribute("value", AutoInstall));
            appSettings.Add(elem);

            elem = new XElement("add");
            elem.Add(new XAttribute("key", "StartDocuGenerator"));
            // StartICMCreator is stored under the key StartDocuGenerator, and LoadPerUserConfig
            // maps that same key back onto the property.
            elem.Add(new XAttribute("value", StartICMCreator));
            appSettings.Add(elem);

            elem = new XElement("add");
            elem.Add(new XAttribute("key", "DefaultProfileName"));
            elem.Add(new XAttribute("value", DefaultProfileName ?? string.Empty));
            appSettings.Add(elem);

            elem = new XElement("add");
            elem.Add(new XAttribute("key", "CurrentUICulture"));
            elem.Add(new XAttribute("value", CurrentUICulture ?? string.Empty));
            appSettings.Add(elem);

            elem = new XElement("add");
            elem.Add(new XAttribute("key", "StandardExclusionFilesFolder"));
            elem.Add(new XAttribute("value", StandardExclusionFilesFolder ?? string.Empty));
            appSettings.Add(elem);

            elem = new XElement("add");
            elem.Add(new XAttribute("key", "SerialKey"));
            elem.Add(new XAttribute("value", SerialKey ?? string.Empty));
            appSettings.Add(elem);

            elem = new XElement("add");
            elem.Add(new XAttribute("key", "LastTenSnaps"));
            elem.Add(new XAttribute("value", LastTenSnaps ?? string.Empty));
            appSettings.Add(elem);

            elem = new XElement("add");
            elem.Add(new XAttribute("key", "IsExpandedInfoPanel"));
            elem.Add(new XAttribute("value", IsExpandedInfoPanel));
            appSettings.Add(elem);

            elem = new XElement("add");
            elem.Add(new XAttribute("key", "PackageFolder"));
            elem.Add(new XAttribute("value", PackageFolder ?? string.Empty));
            appSettings.Add(elem);

            // Сохранить *.config

            if (!ZlpIOHelper.DirectoryExists(PerUserStorage))
            {
                // Created on demand, so the Save below also works on a first run when the storage
                // folder does not exist yet.
                ZlpIOHelper.CreateDirectory(PerUserStorage);
            }

            // Создать Xml файл в указанной папке
            configDoc.Save(PerUserAppConfig);
        }

        /// <summary>
        /// Any failure reading the last write time falls back to today's date instead of throwing,
        /// so CheckEarliestDate always gets a value for each file.
        /// </summary>
        private static DateTime CheckDateForFile(string filePath)
        {
            DateTime firstDate;

            try
            {
                var fileInfo = new ZlpFileInfo(filePath);
                firstDate = fileInfo.LastWriteTime.Date;
            }
            catch
            {
                firstDate = DateTime.Now.Date;
            }

            return firstDate;
        }

        /// <summary>
        /// Reads settings in a fixed order: executable config, common configuration, built-in
        /// defaults, then the per-user file, which overrides whatever keys it contains, and finally
        /// the text table. A non-boolean or non-numeric value in a setting converted with Convert
        /// throws FormatException, which the static constructor logs and rethrows.
        /// </summary>
        private static void LoadConfiguration()
        {
            // Uses the fixed .exe.config file in the base directory when it exists; otherwise it
            // falls back to the running executable's own configuration.
            if (ZlpIOHelper.FileExists(ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "MSIGenerator.exe.config")))
            {
                var configFileMap = new ExeConfigurationFileMap
                                        {
                                            ExeConfigFilename =
                                                ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                                    "MSIGenerator.exe.config")
                                        };
                config = ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);
            }
            else
            {
                config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            }

            ICommonConfigLoader commonConfigurationLoader = new CommonConfigLoader();
            ICommonConfiguration commonConfig = commonConfigurationLoader.LoadCommonConfiguration();
            zendeskCredentials = new ZendeskCredentials(commonConfig.ZendeskApiUrl, commonConfig.ZendeskLogin,
                string.Empty,
                commonConfig.ZendeskPassword);

            // Environment variables in the configured folder are expanded; a missing or empty
            // value falls back to the per-user default below.
            KeyValueConfigurationElement profilesFolder = config.AppSettings.Settings["ProfilesFolder"];
            string tempProfilesFolder = null;
            if (profilesFolder != null)
            {
                tempProfilesFolder = EnvironmentVariables.TryToExpandEnvVar(profilesFolder.Value);
            }

            // All three dates start at today, so CheckEarliestDate has values to compare even
            // before the background network lookup finishes.
            TimeDateFromInternet = DateTime.Now.Date;
            BuildTimeDate = DateTime.Now.Date;
            DateForLicensing = DateTime.Now.Date;
            // Started without awaiting; CheckDateFromInternet overwrites TimeDateFromInternet
            // whenever it completes.
            new Task(CheckDateFromInternet).Start();

            ProfilesFolder = !string.IsNullOrEmpty(tempProfilesFolder)
                ? tempProfilesFolder
                : DefaultPerUserProfilesFolder;
            // If the chosen folder does not exist, the machine Profiles folder is used;
            // CopyPerUserData later resets it to the per-user default when no per-user config file
            // exists yet.
            if (!ZlpIOHelper.DirectoryExists(ProfilesFolder))
            {
                ProfilesFolder = ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Profiles");
            }
            // Taken from the setting, or "default" when the machine Profiles folder holds
            // default.profile; otherwise it stays unset.
            KeyValueConfigurationElement baseProfileName = config.AppSettings.Settings["BaseProfileName"];
            if (baseProfileName != null && !string.IsNullOrEmpty(baseProfileName.Value))
            {
                BaseProfileName = baseProfileName.Value;
            }
            else if (ZlpIOHelper.FileExists(ZlpPathHelper.Combine(MachineProfilesFolder, "default.profile")))
            {
                BaseProfileName = "default";
            }

            // Same pattern as BaseProfileName, but the file check uses the ProfilesFolder resolved
            // above, so that must be settled first.
            KeyValueConfigurationElement defaultProfileName = config.AppSettings.Settings["DefaultProfileName"];
            if (defaultProfileName != null && !string.IsNullOrEmpty(defaultProfileName.Value))
            {
                DefaultProfileName = defaultProfileName.Value;
            }
            else if (ZlpIOHelper.FileExists(ZlpPathHelper.Combine(ProfilesFolder, "default.profile")))
            {
                DefaultProfileName = "default";
            }

            KeyValueConfigurationElement curentUICulture = config.AppSettings.Settings["CurrentUICulture"];
            // Without a setting, an installed UI culture of exactly de-DE selects German and any
            // other culture English, so de-AT gives English.
            CurrentUICulture = curentUICulture != null && !string.IsNullOrEmpty(curentUICulture.Value)
                ? curentUICulture.Value
                : (CultureInfo.InstalledUICulture.ToString() == "de-DE") ? "German" : "English";
            // The text folder defaults to en-US and switches to de only for German, and unknown
            // names also end up on en-US. The choice is made from the executable config before the
            // per-user file is read, so a per-user CurrentUICulture does not change which table is
            // loaded here.
            string pathUiCulture = ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "en-US");
            switch (CurrentUICulture)
            {
                case "English":
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                    break;
                case "German":
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
                    pathUiCulture = ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "de");
                    break;
                default:
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                    break;
            }

            KeyValueConfigurationElement exclusionFilesFolderName =
                config.AppSettings.Settings["StandardExclusionFilesFolder"];
            string tempExclusionFilesFolder = null;
            if (exclusionFilesFolderName != null)
            {
                tempExclusionFilesFolder = EnvironmentVariables.TryToExpandEnvVar(exclusionFilesFolderName.Value);
            }

            StandardExclusionFilesFolder = !string.IsNullOrEmpty(tempExclusionFilesFolder)
                ? tempExclusionFilesFolder
                : DefaultPerUserFiltersFolder;
            // Same fallback as for profiles: a configured or default filter folder that does not
            // exist is replaced by the machine Filters folder.
            var exclFolder = new ZlpDirectoryInfo(StandardExclusionFilesFolder);

            if (!exclFolder.Exists)
            {
                StandardExclusionFilesFolder = ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Filters");
            }

            KeyValueConfigurationElement checkCurrentMachineExcl =
                config.AppSettings.Settings["CheckCurrentMachineExclusion"];
            // A missing or empty value means false; any other text must be a valid boolean or
            // Convert.ToBoolean throws.
            CheckCurrentMachineExclusion = checkCurrentMachineExcl != null && !string.IsNullOrEmpty(checkCurrentMachineExcl.Value) &&
                                           Convert.ToBoolean(checkCurrentMachineExcl.Value);

            KeyValueConfigurationElement packageName = config.AppSettings.Settings["PackageName"];
            PackageName = packageName != null && !string.IsNullOrEmpty(packageName.Value)
                ? packageName.Value
                : string.Empty; // name where we put the MSI result
            StaticPackageName = PackageName;

            KeyValueConfigurationElement installPath = config.AppSettings.Settings["InstallPath"];
            InstallPath = installPath != null && !string.IsNullOrEmpty(installPath.Value) ? installPath.Value : string.Empty;

            KeyValueConfigurationElement autoInstall = config.AppSettings.Settings["AutoInstall"];
            AutoInstall = autoInstall != null && !string.IsNullOrEmpty(autoInstall.Value) && Convert.ToBoolean(autoInstall.Value);

            KeyValueConfigurationElement autoMode = config.AppSettings.Settings["AutoMode"];
            AutoMode = autoMode != null && !string.IsNullOrEmpty(autoMode.Value) && Convert.ToBoolean(autoMode.Value);

            // Only a missing key selects the default name; a key that is present but empty is kept
            // as an empty string. The later settings checked against null work the same way.
            DocuGeneratorExe = config.AppSettings.Settings["ICMCreatorExe"] == null
                ? "Docu Generator.exe"
                : config.AppSettings.Settings["ICMCreatorExe"].Value;
            DocuGeneratorDirName = config.AppSettings.Settings["ICMCreatorPath"] == null
                ? "Docu Generator"
                : config.AppSettings.Settings["ICMCreatorPath"].Value;

            KeyValueConfigurationElement startDocuGen = config.AppSettings.Settings["StartDocuGenerator"];
            StartICMCreator = startDocuGen != null && !string.IsNullOrEmpty(startDocuGen.Value) &&
                              Convert.ToBoolean(startDocuGen.Value);

            KeyValueConfigurationElement usePackDir = config.AppSettings.Settings["UsePackDir"];
            UsePackDir = usePackDir != null && !string.IsNullOrEmpty(usePackDir.Value) && Convert.ToBoolean(usePackDir.Value);

            KeyValueConfigurationElement checkAppExec = config.AppSettings.Settings["CheckAppExec"];
            CheckAppExec = checkAppExec != null && !string.IsNullOrEmpty(checkAppExec.Value) &&
                           Convert.ToBoolean(checkAppExec.Value);

            KeyValueConfigurationElement checkHsLic = config.AppSettings.Settings["CheckHsLic"];
            CheckHsLic = checkHsLic != null && !string.IsNullOrEmpty(checkHsLic.Value) ? checkHsLic.Value : string.Empty;

            KeyValueConfigurationElement serialKey = config.AppSettings.Settings["SerialKey"];
            // Unlike the neighbouring settings, an empty value is kept as is; only a missing key
            // gives an empty string.
            SerialKey = serialKey != null ? serialKey.Value : string.Empty;

            ProductPage = commonConfig.ProductWebsiteUrl;

            BuyNowLink = commonConfig.BuyNowUrl;
            LicenseAgreement = commonConfig.LicensePath;
            SupportPortalUrl = commonConfig.SupportPortalUrl;
            EvaluationUrl = commonConfig.EvaluationUrl;

            ValvinexCommonConfiguration = commonConfig;
            var licenseAgreementEn =
                ZlpPathHelper.Combine(
                    ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Help"),
                    "MSI Generator license agreement.xps");
            // A local license agreement file under Help replaces the path from the common
            // configuration when it exists.
            if (ZlpIOHelper.FileExists(licenseAgreementEn))
            {
                LicenseAgreement = licenseAgreementEn;
            }

            UserGuide = commonConfig.HelpPath;

            // Find AppV Sequencer snapshot
            SequencerKeySearchString = String.Empty;
            if (config.AppSettings.Settings["SequencerKeySearchString"] != null)
            {
                SequencerKeySearchString = config.AppSettings.Settings["SequencerKeySearchString"].Value;
            }

            AppV5SequencerPathPattern = String.Empty;
            if (config.AppSettings.Settings["AppV5SequencerPathPattern"] != null)
            {
                AppV5SequencerPathPattern = config.AppSettings.Settings["AppV5SequencerPathPattern"].Value;
            }

            // URL for Docu Generator's HelpMe link
            DocuGeneratorUrl = String.Empty;

            if (config.AppSettings.Settings["DocuGeneratorUrl"] != null)
            {
                DocuGeneratorUrl = config.AppSettings.Settings["DocuGeneratorUrl"].Value;
            }

            LastTenSnaps = String.Empty;

            if (config.AppSettings.Settings["LastTenSnaps"] != null)
            {
                LastTenSnaps = config.AppSettings.Settings["LastTenSnaps"].Value;
            }

            // Default built from the Documents folder; a non-empty setting replaces it, and the
            // per-user file may override it again later.
            PackageFolder = PerUserPackage + @"\Packages";
            KeyValueConfigurationElement packageFolder = config.AppSettings.Settings["PackageFolder"];

            if (packageFolder != null && !string.IsNullOrEmpty(packageFolder.Value))
            {
                PackageFolder = packageFolder.Value;
            }

            IsExpandedInfoPanel = true; //По умолчанию в Wizard-режиме панель расширенной информации развернута
            if (config.AppSettings.Settings["IsExpandedInfoPanel"] != null)
            {
                string isExpandedInfoPanelSetting = config.AppSettings.Settings["IsExpandedInfoPanel"].Value;

                // A key that is present but empty turns the panel off, while a missing key keeps
                // the default of true.
                IsExpandedInfoPanel = !String.IsNullOrEmpty(isExpandedInfoPanelSetting) &&
                                      Convert.ToBoolean(isExpandedInfoPanelSetting);
            }

            ProductPadUrl = string.Empty;
            KeyValueConfigurationElement productPadUrl = config.AppSettings.Settings["ProductPadUrl"];

            if (productPadUrl != null && !string.IsNullOrEmpty(productPadUrl.Value))
            {
                ProductPadUrl = productPadUrl.Value;
            }

            ThinAppFolderPath = config.AppSettings.Settings["ThinAppFolderPath"] == null
                ? "{0}\\VMware\\VMware ThinApp"
                : config.AppSettings.Settings["ThinAppFolderPath"].Value;
            SelectedThinAppFolderPath = config.AppSettings.Settings["SelectedThinAppFolderPath"] == null
                ? string.Empty
                : config.AppSettings.Settings["SelectedThinAppFolderPath"].Value;
            // A missing key reads as true; a present value must parse as a boolean or
            // Convert.ToBoolean throws.
            IsUseStandartThinAppPath = Convert.ToBoolean(config.AppSettings.Settings["IsUseStandartThinAppPath"] == null
                ? "true"
                : config.AppSettings.Settings["IsUseStandartThinAppPath"].Value);
            ThinAppExeFileName = config.AppSettings.Settings["ThinAppExeFileName"] == null
                ? "vregtool.exe"
                : config.AppSettings.Settings["ThinAppExeFileName"].Value;
            MsiEditorExe = config.AppSettings.Settings["MsiEditorExe"] == null
                ? "MsiEditor.exe"
                : config.AppSettings.Settings["MsiEditorExe"].Value;
            MsiEditorDirName = config.AppSettings.Settings["MsiEditorPath"] == null
                ? "MSI Editor"
                : config.AppSettings.Settings["MsiEditorPath"].Value;

            // Session state is reset to empty values on every load, independent of any setting.
            Option = string.Empty;
            CurrentMode = ModeType.None;
            DiffFileLocation = string.Empty;
            MsiFileName = string.Empty;
            EditedValue = string.Empty;
            IsRebooted = false;
            WorkFlowOption = "msi";
            ProgramPropertyPath = new List<string>();
            string preCabMaxFiles = config.AppSettings.Settings["CabMaxFiles"]?.Value;
            // Both file counts default to 60000 when missing or empty; Convert.ToInt32 throws on
            // non-numeric text.
            CabMaxFiles = !string.IsNullOrEmpty(preCabMaxFiles) ? Convert.ToInt32(preCabMaxFiles) : 60000;

            string preCabMaxFilesCount = config.AppSettings.Settings["CabMaxFilesCount"]?.Value;
            CabMaxFilesCount = !string.IsNullOrEmpty(preCabMaxFilesCount) ? Convert.ToInt32(preCabMaxFilesCount) : 60000;

            // CabMaxSize defaults to MaxCabSizeConst, widened from int to ulong; a configured
            // value must be an unsigned integer or Convert.ToUInt64 throws.
            string preCabMaxSize = config.AppSettings.Settings["CabMaxSize"]?.Value;
            //Only integer supported --> wix.toolset.microsoft.com/documentation/bundleschema/media.html
            CabMaxSize = !string.IsNullOrEmpty(preCabMaxSize) ? Convert.ToUInt64(preCabMaxSize) : MaxCabSizeConst;

            string preCabsInsideMaxSize = config.AppSettings.Settings["CabsInsideMaxSize"]?.Value;
            // Falls back to a fixed byte count when the setting is missing or empty.
            CabsInsideMaxSize = !string.IsNullOrEmpty(preCabsInsideMaxSize)
                ? Convert.ToInt64(preCabsInsideMaxSize)
                : 1610612736;

            string preActionDelaySec = config.AppSettings.Settings["ActionDelaySec"]?.Value;
            ActionDelaySec = !string.IsNullOrEmpty(preActionDelaySec) ? Convert.ToUInt64(preActionDelaySec) : 60;

            // Applied after all executable settings, so values in the per-user file override them.
            LoadPerUserConfig(PerUserAppConfig);

            // Loads the text table from the folder chosen by the culture switch above; a missing
            // resource file leaves the table empty.
            FillTextFields(pathUiCulture);
        }

        /// <summary>
        /// Rereads PackageName from the kept executable config and sets StaticPackageName to match,
        /// discarding any value from the per-user file or set at runtime. It relies on config
        /// having been opened, which the static constructor ensures before any call.
        /// </summary>
        public static void ResetPackageName()
        {
            KeyValueConfigurationElement packageName = config.AppSettings.Settings["PackageName"];
            PackageName = packageName != null && !String.IsNullOrEmpty(packageName.Value)
                ? packageName.Value
                : String.Empty; // name where we put the MSI result
            StaticPackageName = PackageName;
        }

        /// <summary>
        /// When the file is missing, it seeds the per-user folders with CopyPerUserData(false) and
        /// writes a first file from the current values. Otherwise it applies each recognized key,
        /// ignores unknown keys and entries whose key or value is missing or empty, and ends with
        /// CopyPerUserData, which saves the file again.
        /// </summary>
        private static void LoadPerUserConfig(string path)
        {
            if (!ZlpIOHelper.FileExists(path))
            {
                CopyPerUserData(false);
                SavePerUserConfig();
                return;
            }

            var doc = XDocument.Load(path);

            if (doc.Root == null)
            {
                // A file without a root or an appSettings element returns early, which also skips
                // the final CopyPerUserData.
                return;
            }

            XElement appSettings = doc.Root.Element("appSettings");

            if (appSettings == null)
            {
                return;
            }

            foreach (XElement setting in appSettings.Elements("add"))
            {
                XAttribute key = setting.Attribute("key");
                XAttribute value = setting.Attribute("value");

                if (key == null || string.IsNullOrEmpty(key.Value) || value == null || string.IsNullOrEmpty(value.Value))
                {
                    continue;
                }

                #region switch with all keys

                string curKey = key.Value;
                switch (curKey)
                {
                    case "CurrentMode":
                        // Reset before parsing, so an unparsable mode leaves None; continue here
                        // skips to the next setting of the foreach.
                        CurrentMode = ModeType.None;
                        ModeType currentMode;
                        if (!Enum.TryParse(value.Value, true, out currentMode))
                        {
                            continue;
                        }

                        CurrentMode = currentMode;
                        break;
                    case "ProfilesFolder":
                        ProfilesFolder = value.Value;
                        break;
                    case "InstallPath":
                        InstallPath = value.Value;
                        break;
                    case "SelectedThinAppFolderPath":
                        SelectedThinAppFolderPath = value.Value;
                        break;
                    case "IsUseStandartThinAppPath":
                        // Unlike the other boolean keys, this one uses Convert.ToBoolean, so a
                        // non-boolean value throws instead of being skipped.
                        IsUseStandartThinAppPath = Convert.ToBoolean(value.Value);
                        break;
                    case "PackageName":
                        // Only StaticPackageName is set here; PackageName keeps the value from the
                        // executable config.
                        StaticPackageName = value.Value;
                        break;
                    case "AutoMode":
                        bool autoMode;
                        if (!Boolean.TryParse(value.Value, out autoMode))
                        {
                            continue;
                        }

                        AutoMode = autoMode;
                        break;
                    case "AutoInstall":
                        bool autoInstall;
                        if (!Boolean.TryParse(value.Value, out autoInstall))
                        {
                            continue;
                        }

                        AutoInstall = autoInstall;
                        break;
                    case "StartDocuGenerator":
                        bool docuGenAutoStart;
                        if (!Boolean.TryParse(value.Value, out docuGenAutoStart))
                        {
                            continue;
                        }

                        StartICMCreator = docuGenAutoStart;
                        break;
                    case "DefaultProfileName":
                        DefaultProfileName = value.Value;
                        break;
                    case "CurrentUICulture":
                        CurrentUICulture = value.Value;
                        break;
                    case "StandardExclusionFilesFolder":
                        StandardExclusionFilesFolder = value.Value;
                        break;
                    case "SerialKey":
                        SerialKey = value.Value;
                        break;
                    case "LastTenSnaps":
                        LastTenSnaps = value.Value;
                        break;
                    case "IsExpandedInfoPanel":
                        bool isExpandedInfoPanel;
                        if (!Boolean.TryParse(value.Value, out isExpandedInfoPanel))
                        {
                            // An unparsable value turns the panel off rather than keeping the
                            // value set earlier.
                            isExpandedInfoPanel = false;
                        }

                        IsExpandedInfoPanel = isExpandedInfoPanel;
                        break;
                    case "PackageFolder":
                        PackageFolder = value.Value;
                        break;
                }

                #endregion
            }


            // Runs after all overrides, so the folders it creates and fills are the final ones.
            CopyPerUserData();
        }

        /// <summary>
        /// Creates the per-user storage, profile, package and filter folders and copies the machine
        /// profiles and .exl filters into them. Each folder step has its own try, so one
        /// unavailable path does not stop the others; failures are only printed or logged. With
        /// overwriteConfig true and an existing per-user file, the current values are saved back.
        /// </summary>
        private static void CopyPerUserData(bool overwriteConfig = true)
        {
            ZlpIOHelper.CreateDirectory(PerUserStorage);

            // With no per-user file yet, the folders are forced to the per-user defaults, so a
            // first run gets its own copies instead of pointing at the machine folders.
            if (!ZlpIOHelper.FileExists(PerUserAppConfig))
            {
                ProfilesFolder = DefaultPerUserProfilesFolder;
                StandardExclusionFilesFolder = DefaultPerUserFiltersFolder;
            }

            try
            {
                if (!String.IsNullOrEmpty(ProfilesFolder))
                {
                    ZlpIOHelper.CreateDirectory(ProfilesFolder);
                }

                if (ZlpIOHelper.DirectoryExists(ProfilesFolder) &&
                    ZlpIOHelper.DirectoryExists(MachineProfilesFolder))
                {
                    FileSystemHelper.CopyFiles(MachineProfilesFolder, ProfilesFolder, false);
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Can't create profiles folder. Path is unavailable");
            }

            try
            {
                if (!String.IsNullOrEmpty(PackageFolder))
                {
                    ZlpIOHelper.CreateDirectory(PackageFolder);
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Can't create profiles folder. Path is unavailable");
            }

            try
            {
                if (!String.IsNullOrEmpty(StandardExclusionFilesFolder))
                {
                    ZlpIOHelper.CreateDirectory(StandardExclusionFilesFolder);
                }

                if (ZlpIOHelper.DirectoryExists(StandardExclusionFilesFolder) &&
                    ZlpIOHelper.DirectoryExists(MachineExclusionFilesFolder))
                {
                    FileSystemHelper.CopyFiles(MachineExclusionFilesFolder, StandardExclusionFilesFolder, true, "*.exl");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warning, ex, "Can't create exclusions folder. Path is unavailable");
            }

            // LoadPerUserConfig passes false on a first run because it saves right afterwards, so
            // the file is not written twice there.
            if (overwriteConfig && ZlpIOHelper.FileExists(PerUserAppConfig))
            {
                SavePerUserConfig();
            }
        }

        /// <summary>
        /// Returns false, leaving textFields untouched, when the folder has no
        /// MSIGenerator.resources.xml or the document has no root. Otherwise it appends entries
        /// without clearing, so a caller that wants a fresh table must clear it first, as
        /// SetTextCulture does.
        /// </summary>
        private static bool FillTextFields(string pathUiCulture)
        {
            string resourceFile = ZlpPathHelper.Combine(pathUiCulture, "MSIGenerator.resources.xml");
            if (!ZlpIOHelper.FileExists(resourceFile))
            {
                return false;
            }

            var resourceDoc = new XDocument();
            using (var reader = new XmlTextReader(resourceFile))
            {
                // A null resolver keeps the reader from fetching external DTDs or entities
                // referenced by the resource file.
                reader.XmlResolver = null;
                resourceDoc = XDocument.Load(reader);
                reader.Close();
            }

            if (resourceDoc.Root == null)
            {
                return false;
            }

            foreach (XElement item in resourceDoc.Root.Elements("item"))
            {
                XAttribute id = item.Attribute("id");
                XAttribute value = item.Attribute("value");

                // Items without an id are skipped; a missing or empty value is stored as an empty
                // string, so GetText cannot tell it apart from an unknown id.
                if (id == null || string.IsNullOrEmpty(id.Value))
                {
                    continue;
                }

                string key = id.Value;
                string text = value != null && !string.IsNullOrEmpty(value.Value) ? value.Value : string.Empty;
                textFields.Add(new TextField(key, text));
            }

            return true;
        }


        /// <summary>
        /// Holds a set of disabled feature names shared by the process; it starts empty, and
        /// nothing in this class adds to it.
        /// </summary>
        public static class Temp
        {
            static Temp()
            {
                DisabledFeatures = new HashSet<string>();
            }

            public static HashSet<string> DisabledFeatures { get; set; }
        }

        #region Inner types

        /// <summary>
        /// CurrentMode is saved by member name and parsed back case-insensitively, so renaming a
        /// member makes files saved with the old name load as None.
        /// </summary>
        public enum ModeType
        {
            None,
            FirstSnapShotCreated,
            SecondSnapShotCreated,
            DiffFileCreated,
            MSICreated,
            CmeFileCreated,
            MsmChecked,
            SysTracerSnapShotCreated,
            MstCreated,
            // Modes the command line starts the program in.
            Snapshot,
            AutoCompare,
            AutoCreateMsi,
            SysTracer,
            CheckMsm
        }

        /// <summary>
        /// Immutable id/value pair: the private setters are assigned only in the constructor.
        /// </summary>
        private class TextField
        {
            public TextField(string id, string value)
            {
                Id = id;
                Value = value;
            }

            public string Id { get; private set; }

            public string Value { get; private set; }
        }

        #endregion
    }
}
