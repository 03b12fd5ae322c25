/*
 * Runs a feedback window that collects the newest log file and a screenshot of the application's
 * main window into a per-session folder. It then either zips the folder and posts it as a Zendesk
 * ticket, or zips it and copies the archive to a folder the user picks. The constructor creates
 * the timestamped folder, derived constructors call CollectFeedbackData to fill it, and
 * SubmitFeedback picks the send or save path from SelectedFeedbackOption. The folder and the
 * archive are shared by these steps, and ClearFeedbackData deletes both when the window closes or
 * a close is requested. Derived classes supply the displayed texts, the image and the archive
 * name.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using VALVINEX.Common.Logging;
using VALVINEX.Common.UI.Core;
using VALVINEX.Common.Adapters;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using TranslationByMarkupExtension;

namespace VALVINEX.Common.UI.Feedback
{
    public abstract partial class BaseFeedbackViewModel : ViewModelBase
    {
        /// <summary>
        /// Capture, edit, reload and remove all find the screenshot through this name inside
        /// feedbackFolder, so it has to stay the same across them.
        /// </summary>
        private const string ScreenshotFileName = "screenshot.jpg";

        /// <summary>
        /// Stamp with one-second resolution, set once in the constructor; it names the session
        /// folder and, in derived classes, the archive file.
        /// </summary>
        protected readonly string FeedbackTimeStamp;

        // files and folders paths
        private readonly string feedbackFolder;
        /// <summary>
        /// Folder searched for the most recent log; if it does not exist, Directory.GetFiles
        /// throws, and CollectFeedbackData only logs that.
        /// </summary>
        private readonly string pathToLog;

        private readonly string supportEmailAddress;

        /// <summary>
        /// Holds the passed root with "feedback" appended; the archive is written here, one level
        /// above feedbackFolder, so it lies outside the folder being zipped.
        /// </summary>
        private readonly string tempMsiFilePath;
        private readonly ZendeskCredentials zendeskCredentials;
        private ICommand copyHyperlinkCommand;
        private ICommand editScreenshotCommand;
        private bool isBusy;
        private string logText;
        private ICommand removeScreenshotCommand;
        private ICommand saveFeedbackOptionClickCommand;
        private BitmapSource screenshotImage;

        private FeedbackOptoions selectedFeedbackOption;
        private ICommand sendEmailCommand;
        private ICommand sendFeedbackOptionClickCommand;
        private ICommand submitCommand;

        protected BaseFeedbackViewModel(string tempMsiFilePath, string pathToLog, string supportEmailAddress,
            ZendeskCredentials credentials)
        {
            // Any failure here is only logged, so the object is still created; fields not yet
            // assigned stay null for the later path operations.
            try
            {
                var timeStamp = DateTime.Now;
                this.pathToLog = pathToLog;
                this.supportEmailAddress = supportEmailAddress;
                this.zendeskCredentials = credentials;

                logText = string.Empty;
                screenshotImage = null;

                this.tempMsiFilePath = Path.Combine(tempMsiFilePath, "feedback");

                // Builds the stamp as year, month, day, a dash, then hour, minute, second; D2 pads
                // month 3, day 7 and hour 9 to 03, 07 and 09, while the year is used as is.
                FeedbackTimeStamp = $"{timeStamp.Year}{timeStamp.Month.ToString("D2")}{timeStamp.Day.ToString("D2")}-" +
                                    $"{timeStamp.Hour.ToString("D2")}{timeStamp.Minute.ToString("D2")}{timeStamp.Second.ToString("D2")}";
                this.feedbackFolder = $"{this.tempMsiFilePath}\\{this.FeedbackTimeStamp}\\";
                // A folder left with the same stamp, from another instance in the same second, is
                // removed so the session starts empty, which the non-overwriting File.Copy in
                // CollectFeedbackData relies on.
                if (Directory.Exists(this.feedbackFolder))
                {
                    Directory.Delete(this.feedbackFolder, true);
                }
                Directory.CreateDirectory(this.feedbackFolder);
            }
            catch (Exception exception)
            {
                Logger.Log(LogLevel.Error, exception, "BaseFeedbackViewModel failed");
            }
        }

        /// <summary>
        /// Subscribers receive this only after ClearFeedbackData has run in OnRequestClose.
        /// </summary>
        public event EventHandler RequestClose;

        public ICommand CopyHyperlinkCommand => copyHyperlinkCommand ?? (copyHyperlinkCommand =
            new Command(CopyEmailToClipboard));

        public ICommand EditScreenshotCommand => editScreenshotCommand ?? (editScreenshotCommand =
            new Command(EditScreenshot));

        public string Email { get; set; }

        public bool IsBusy
        {
            get { return this.isBusy; }
            set { this.isBusy = value; this.OnPropertyChanged("IsBusy"); }
        }

        public string LogText
        {
            get { return logText; }
            set { logText = value; OnPropertyChanged(nameof(LogText)); }
        }

        public string ProgressMessage =>
            ResxTranslationProvider.TranslateFromResource("SendingFeedback");

        public ICommand RemoveScreenshotCommand => removeScreenshotCommand ?? (removeScreenshotCommand =
            new Command(RemoveScreenshot));

        public ICommand SaveFeedbackOptionClickCommand => saveFeedbackOptionClickCommand ?? (saveFeedbackOptionClickCommand =
            new Command(SaveFeedbackOptionClick));

        public BitmapSource ScreenshotImage
        {
            get { return screenshotImage; }
            set { screenshotImage = value; OnPropertyChanged(nameof(ScreenshotImage)); }
        }

        public FeedbackOptoions SelectedFeedbackOption
        {
            get
            {
                return this.selectedFeedbackOption;
            }
            set
            {
                // Returning early on an equal value avoids raising change notifications when
                // nothing changed.
                if (this.selectedFeedbackOption.Equals(value))
                    return;
                this.selectedFeedbackOption = value;
                OnPropertyChanged("SelectedFeedbackOption");
                // SubmitButtonCaption is computed from this property, so its bindings have to be
                // told to refresh too.
                OnPropertyChanged("SubmitButtonCaption");
            }
        }

        public ICommand SendEmailCommand => sendEmailCommand ?? (sendEmailCommand = new Command(SendEmailFeedback));

        public ICommand SendFeedbackOptionClickCommand => sendFeedbackOptionClickCommand ??
                                                          (sendFeedbackOptionClickCommand = new Command(SendFeedbackOptionClick));

        public string Subject { get; set; }

        public string Description { get; set; }

        public string SubmitButtonCaption
        {
            get
            {
                switch (this.SelectedFeedbackOption)
                {
                    case FeedbackOptoions.Send:
                        return ResxTranslationProvider.TranslateFromResource("FeedbackSendButton");
                    case FeedbackOptoions.Save:
                        return ResxTranslationProvider.TranslateFromResource("FeedbackSaveButton");
                    default:
                        // Reached only for a value other than Send or Save; this fallback text is
                        // not translated.
                        return "Submit";
                }
            }
        }

        /// <summary>
        /// Enabled state comes from CanSubmitFeedback, which asks for a valid email and a subject
        /// only for the Send option.
        /// </summary>
        public ICommand SubmitCommand => submitCommand ?? (submitCommand = new Command(SubmitFeedback, CanSubmitFeedback));

        public string SupportEmail => supportEmailAddress;

        public string SupportEmailUri => $"mailto:{SupportEmail}";

        public string Username { get; set; }

        public abstract string DisplayedImage { get; }

        public abstract string MainMessage1 { get; }

        public abstract string MainMessage2 { get; }

        public abstract string SaveOptionDescription1 { get; }

        public abstract string SaveOptionDescription2 { get; }

        public abstract string SaveOptionTitle { get; }

        public abstract string SendOptionDescription { get; }

        public abstract string SendOptionTitle { get; }

        public abstract string WindowTitle { get; }

        protected abstract string FeedbackFileName { get; }

        /// <summary>
        /// Full path of the zip archive: the derived FeedbackFileName inside tempMsiFilePath.
        /// </summary>
        protected string FeedbackFile
        {
            get { return Path.Combine(this.tempMsiFilePath, this.FeedbackFileName); }
        }

        private bool IsEmailValid
        {
            get
            {
                if (string.IsNullOrEmpty(this.Email))
                {
                    return false;
                }
                return Regex.IsMatch(this.Email, @"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*" +
                                                 @"@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z",
                    RegexOptions.IgnoreCase);
            }
        }

        /// <summary>
        /// Handler for the window's Closing event, so the session folder and archive are removed
        /// however the window is closed.
        /// </summary>
        public void OnWindowClosing(object sender, CancelEventArgs e)
        {
            this.ClearFeedbackData();
        }

        /// <summary>
        /// Called by derived constructors once FeedbackFileName can be resolved. The log copy and
        /// the screenshot share one try, so a failure in the log step also skips the screenshot,
        /// and both are only logged.
        /// </summary>
        protected void CollectFeedbackData()
        {
            try
            {
                var latestLogFile = LastLogFilePath();

                // File.Exists returns false for null, so a log folder without files skips the copy
                // without error.
                if (File.Exists(latestLogFile))
                {
                    // LogText is read from the copy, so it shows the same text that goes into the
                    // archive.
                    File.Copy(latestLogFile, Path.Combine(feedbackFolder, $"latest.log"));
                    LogText = File.ReadAllText(Path.Combine(feedbackFolder, $"latest.log"));
                }

                MakeScreenShots();
            }
            catch (Exception exception)
            {
                Logger.Log(LogLevel.Error, exception, "CollectFeedbackData failed");
            }
        }

        /// <summary>
        /// Orders the folder's top-level files by last write time and returns the newest full path,
        /// or null when the folder holds no files.
        /// </summary>
        protected string LastLogFilePath()
        {
            var logs = Directory.GetFiles(this.pathToLog);
            return logs.Any()
                ? logs.Where(logFile => File.Exists(logFile)).Select(logFile => new FileInfo(logFile)).ToList().OrderBy(x => x.LastWriteTime).ToList().Last()
                    .FullName
                : null;
        }

        /// <summary>
        /// Clears the files before notifying, so subscribers that close the window find the session
        /// already cleaned; the handler is copied to a local before the null check.
        /// </summary>
        protected void OnRequestClose()
        {
            this.ClearFeedbackData();

            var handler = this.RequestClose;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Must be called on the UI thread: FromCurrentSynchronizationContext throws without a
        /// context, and the captured scheduler runs the continuation there, so onFinishedAction may
        /// set bound properties and show message boxes. The continuation runs whether the action
        /// succeeded or faulted; the caller inspects the task.
        /// </summary>
        private void AsyncActionWithProgress(Action action, Action<Task> onFinishedAction = null)
        {
            var uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();

            Task.Factory.StartNew(action).ContinueWith(t =>
            {
                this.IsBusy = false;
                if (onFinishedAction != null)
                {
                    onFinishedAction(t);
                }
            }, uiScheduler);
        }

        /// <summary>
        /// Save is always allowed; Send also needs IsEmailValid and a non-empty Subject, while
        /// Username and Description stay optional.
        /// </summary>
        private bool CanSubmitFeedback(object obj)
        {
            return this.SelectedFeedbackOption == FeedbackOptoions.Save ||
                   (this.SelectedFeedbackOption == FeedbackOptoions.Send && this.IsEmailValid &&
                    !string.IsNullOrEmpty(this.Subject));
        }

        /// <summary>
        /// Copies the screen pixels under the current process's main window, so anything
        /// overlapping it is captured too. Example: left 100, top 50, right 900, bottom 650 gives
        /// an 800 by 600 image. A zero-size rectangle makes the Bitmap constructor throw, which
        /// CollectFeedbackData logs.
        /// </summary>
        private BitmapSource CaptureApplication()
        {
            var process = Process.GetCurrentProcess();

            var windowRectDimensions = new User32.Rect();
            User32.GetWindowRect(process.MainWindowHandle, ref windowRectDimensions);
            // These two are the window's screen origin, passed as the copy source point.
            var windowLeft = windowRectDimensions.left;
            var windowTop = windowRectDimensions.top;
            var renderTargetWidth = windowRectDimensions.right - windowRectDimensions.left;
            var renderTargetHeight = windowRectDimensions.bottom - windowRectDimensions.top;

            using (var bitmap = new Bitmap(renderTargetWidth, renderTargetHeight, PixelFormat.Format32bppArgb))
            {
                using (var gfxScreenshot = Graphics.FromImage(bitmap))
                {
                    gfxScreenshot.CopyFromScreen(windowLeft, windowTop, 0, 0,
                        new System.Drawing.Size(renderTargetWidth, renderTargetHeight), CopyPixelOperation.SourceCopy);
                    // The GDI bitmap is turned into a WPF BitmapSource before the using blocks
                    // dispose the Bitmap and its Graphics.
                    return Imaging.CreateBitmapSourceFromHBitmap(bitmap.GetHbitmap(), IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                }
            }
        }

        /// <summary>
        /// Removes the session folder and the archive; errors, such as a file still open elsewhere,
        /// are only logged and leave the files in place.
        /// </summary>
        private void ClearFeedbackData()
        {
            try
            {
                if (Directory.Exists(this.feedbackFolder))
                {
                    Directory.Delete(this.feedbackFolder, true);
                }

                if (File.Exists(this.FeedbackFile))
                {
                    File.Delete(this.FeedbackFile);
                }
            }
            catch (Exception exception)
            {
                Logger.Log(LogLevel.Error, exception, "ClearFeedbackData failed");
            }
        }

        private void CopyEmailToClipboard(object obj)
        {
            System.Windows.Clipboard.SetText(this.SupportEmail);
        }

        /// <summary>
        /// Opens the screenshot with the shell's edit verb and watches its file, so that saving in
        /// the editor raises OnChanged and refreshes the preview.
        /// </summary>
        private void EditScreenshot(object obj)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(this.feedbackFolder, ScreenshotFileName));
                startInfo.Verb = "edit";

                FileSystemWatcher watcher = new FileSystemWatcher
                {
                    Path = this.feedbackFolder,
                    Filter = ScreenshotFileName
                };
                watcher.Changed += new FileSystemEventHandler(OnChanged);
                watcher.EnableRaisingEvents = true;

                // The watcher is enabled before the editor starts, so an early save is not missed.
                Process.Start(startInfo);
            }
            catch (Exception exception)
            {
                Logger.Log(LogLevel.Error, exception, "Failed to edit screenshot");
            }
        }

        /// <summary>
        /// Writes the capture as a quality-90 JPEG, replacing any earlier file, and shows the
        /// uncompressed capture in the preview.
        /// </summary>
        private void MakeScreenShots()
        {
            var bitmapSource = CaptureApplication();

            using (var stream = new FileStream(Path.Combine(this.feedbackFolder, ScreenshotFileName), FileMode.Create))
            {
                var encoder = new JpegBitmapEncoder { QualityLevel = 90 };
                encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
                encoder.Save(stream);
            }

            ScreenshotImage = bitmapSource;
        }

        /// <summary>
        /// FileSystemWatcher raises Changed on a worker thread, so the reload is marshalled to the
        /// UI dispatcher before ScreenshotImage is set.
        /// </summary>
        private void OnChanged(object source, FileSystemEventArgs e)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    string imagePath = Path.Combine(this.feedbackFolder, ScreenshotFileName);
                    if (File.Exists(imagePath))
                    {
                        Uri imageUri = new Uri(imagePath, UriKind.Absolute);
                        BitmapImage bitmapImage = new BitmapImage();
                        bitmapImage.BeginInit();
                        // OnLoad reads the whole file during EndInit so the file is not held open,
                        // and IgnoreImageCache makes WPF read the new content instead of a cached
                        // image for the same URI.
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                        bitmapImage.UriSource = imageUri;
                        bitmapImage.EndInit();

                        ScreenshotImage = bitmapImage;
                    }
                }
                catch (Exception exception)
                {
                    Logger.Log(LogLevel.Error, exception, "Failed to reload screenshot");
                }
            }));
        }

        /// <summary>
        /// Deleting the file keeps the screenshot out of any archive built later, not just out of
        /// the preview.
        /// </summary>
        private void RemoveScreenshot(object obj)
        {
            try
            {
                ScreenshotImage = null;

                string imagePath = Path.Combine(this.feedbackFolder, ScreenshotFileName);
                if (File.Exists(imagePath))
                {
                    File.Delete(imagePath);
                }
            }
            catch (Exception exception)
            {
                Logger.Log(LogLevel.Error, exception, "RemoveScreenshot failed");
            }
        }

        /// <summary>
        /// Builds the archive, copies it to the folder the user picks (overwriting a file of the
        /// same name) and opens Explorer with it selected. Cancelling the dialog leaves only the
        /// archive in tempMsiFilePath; any exception closes the window through OnRequestClose.
        /// </summary>
        private void SaveFeedback()
        {
            try
            {
                ArchiveHelper.ArchiveFolder(this.feedbackFolder, this.FeedbackFile,
                    this.tempMsiFilePath);

                FolderBrowserDialog dlg = new FolderBrowserDialog();
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK && Directory.Exists(dlg.SelectedPath))
                {
                    var SaveFileLocation = Path.Combine(dlg.SelectedPath, this.FeedbackFileName);
                    File.Copy(this.FeedbackFile, SaveFileLocation, true);

                    string windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                    // The trailing backslash makes the format below give a full path such as
                    // C:\Windows\explorer.exe.
                    if (!windir.EndsWith(@"\")) windir += @"\";
                    FileInfo fileInfo = new FileInfo(SaveFileLocation);
                    // /select makes Explorer open the containing folder with the copied file
                    // highlighted.
                    var startInfo = new ProcessStartInfo(String.Format("{0}explorer.exe", windir))
                    {
                        Arguments = string.Format("/select, \"{0}\"", fileInfo.FullName),
                        WindowStyle = ProcessWindowStyle.Normal,
                        WorkingDirectory = windir
                    };
                    Process.Start(startInfo);
                }
            }
            catch (Exception exception)
            {
                Logger.Log(LogLevel.Error, exception, "Failed to save copy feedbcak file");
                OnRequestClose();
            }
        }

        private void SaveFeedbackOptionClick(object obj)
        {
            this.SelectedFeedbackOption = FeedbackOptoions.Save;
        }

        /// <summary>
        /// Asks the shell to open the mailto URI, which starts the default mail handler; a failure
        /// is logged as a warning only.
        /// </summary>
        private void SendEmailFeedback(object arg)
        {
            var emailInfo = $"mailto:{supportEmailAddress}";
            try
            {
                Process.Start(new ProcessStartInfo(emailInfo));
            }
            catch (Exception exception)
            {
                Logger.Log(LogLevel.Warn, exception, exception.Message);
            }
        }

        private void SendFeedbackOptionClick(object obj)
        {
            this.SelectedFeedbackOption = FeedbackOptoions.Send;
        }

        /// <summary>
        /// Archiving and ticket creation run synchronously on the UI thread; only PostTicket runs
        /// on a background task, and its outcome arrives in the continuation.
        /// </summary>
        private void SendFeedbackToZendesk()
        {
            try
            {
                IsBusy = true;
                Logger.Log(LogLevel.Info, "SendFeedbackToZendesk started");
                ArchiveHelper.ArchiveFolder(this.feedbackFolder, this.FeedbackFile,
                    this.tempMsiFilePath);
                Logger.Log(LogLevel.Info, "Folder archived");

                var adapter = new ZendeskAdapter(zendeskCredentials);
                Logger.Log(LogLevel.Info, "Adapter created");
                adapter.CreateTicket(this.Username, this.Email, this.Subject,
                    this.Description ?? this.Subject, FeedbackFile);
                Logger.Log(LogLevel.Info, "Ticket prepared");

                AsyncActionWithProgress(adapter.PostTicket, r =>
                {
                    IsBusy = false;

                    // Only failures of PostTicket reach this branch; earlier failures land in the
                    // outer catch.
                    if (r.IsFaulted)
                    {
                        Logger.Log(LogLevel.Error, r.Exception,
                            $"Failed to post a ticket, email:{Email}, subject:{Subject}");

                        System.Windows.MessageBox.Show(ResxTranslationProvider.TranslateFromResource("FeedbackFailedCreateTicket"));
                    }
                    else
                    {
                        Logger.Log(LogLevel.Info, $"Ticket posted, email:{Email}, subject:{Subject}");

                        System.Windows.MessageBox.Show(ResxTranslationProvider.TranslateFromResource("FeedbackTicketSubmitted"));
                        // The window is closed only after a successful post; after a failure it
                        // stays open for another try.
                        OnRequestClose();
                    }
                });
            }
            catch (Exception exception)
            {
                Logger.Log(LogLevel.Error, exception, exception.Message);
                IsBusy = false;
                System.Windows.MessageBox.Show(ResxTranslationProvider.TranslateFromResource("FeedbackFailedCreateTicket"));
            }
        }

        /// <summary>
        /// Selects the path by the chosen option; the default branch is reached only for an enum
        /// value other than Send or Save.
        /// </summary>
        private void SubmitFeedback(object arg)
        {
            try
            {
                switch (this.SelectedFeedbackOption)
                {
                    case FeedbackOptoions.Send:
                        this.SendFeedbackToZendesk();
                        break;
                    case FeedbackOptoions.Save:
                        this.SaveFeedback();
                        break;
                    default:
                        Logger.Log(LogLevel.Warn,
                            $"Unknown {nameof(this.SelectedFeedbackOption)}: {this.SelectedFeedbackOption} ");
                        break;
                }
            }
            catch (Exception exception)
            {
                Logger.Log(LogLevel.Error, exception, $"{nameof(SubmitFeedback)} failed");
            }
        }
    }
}
