/*
 * Shows license and evaluation details bound to the shared license data, and lets the user
 * continue, cancel, open the about dialog or follow the purchase link. Both the continue path and
 * a successful license check in the about dialog set the evaluation flag before closing. On close,
 * that flag and the show-on-start setting decide whether the main window is shown. The purchase
 * link is accepted as given for web and mail addresses; anything else is resolved against the
 * application folder and must exist there.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Licensing;
using Tordadex.MsiEditor.Helpers;
using Tordadex.MsiEditor.Wpf.ViewModels.MvvmServices;
using Tordadex.MsiEditor.Wpf.ViewModels.MvvmServices.ViewServices;
using Tordadex.MsiEditor.Wpf.ViewModels;
using DevExpress.Xpf.Core;
using VALVINEX.Common.MessageBox;
using TranslationByMarkupExtension;

namespace Tordadex.MsiEditor.Wpf.UI.Windows
{
    /// <summary>
    /// Interaction logic for LicenseForm.xaml
    /// </summary>
    public partial class LicenseForm : Window
    {
        #region Variables
        /// <summary>
        /// Set only by the continue path and the licensed path. It is read while the window closes
        /// to decide whether the main window is shown.
        /// </summary>
        bool IsEvaluate;
        #endregion

        #region Constructors

        public LicenseForm()
        {
            InitializeComponent();
            DataContext = TordadexLicense.Details;
            IsEvaluate = false;
        }

        /// <summary>
        /// Binds the same data as the default constructor and paints the matching evaluation label
        /// red. Any other type string leaves all three labels unchanged, and the flag keeps its
        /// default of false.
        /// </summary>
        public LicenseForm(string type)
        {
            InitializeComponent();
            DataContext = TordadexLicense.Details;
            switch (type)
            {
                case "Eval1": Evaluation1.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                    break;
                case "Eval2": Evaluation2.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                    break;
                case "Eval3": Evaluation3.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                    break;         
            }
           
        }

       
        #endregion

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (TordadexLicense.Details.IsShowingOnStart && IsEvaluate)
		    {
               GeneralConfig.MainWindow.Show(); 
            }
        }

        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {         
            IsEvaluate = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnLicense_Click(object sender, RoutedEventArgs e)
        {
            var vm = new AboutWindowViewModel();
            var viewSettings = new StandardViewSettings()
            {
                Height = 450,
                MinHeight = 450,

                Width = 560,
                MinWidth = 560,
                Icon = IconBitmapDecoderHelper.DecodeIconBitmap(new Uri("pack://application:,,,/MsiEditor;component/Icon.ico")),
                WindowTitle = "AboutView.Title".TranslateFromResource()
            };
            ViewServiceLocator.GetService<IViewService>().OpenDialog(vm, viewSettings);
            // Checked after the modal about dialog returns, so a license entered there closes this
            // form and lets the main window open.
            if (TordadexLicense.Details.IsLicensed)
            {
                IsEvaluate = true;
                Close();
            }
        }

        private void BtnBuyClick(object sender, RoutedEventArgs e)
        {
            string url = GeneralConfig.BuyNowLink;
            OpenLink(url);
        }

        #region Private functions
        private void OpenLink(string url)
        {
            // CheckUri may rewrite url into an absolute path; a false result drops the request
            // without any message.
            if (!CheckUri(ref url))
            {
                return;
            }

            var p = new ProcessStartInfo(url) { UseShellExecute = true };
            try
            {
                // The shell may hand the request to a program that is already running and return
                // null. Close only frees this process handle and leaves the launched program
                // running.
                var w = Process.Start(p);
                if (w != null)
                {
                    w.Close();
                }
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                ValvinexMessageBox.Show("Install application", ex.Message + "\n" + url);
            }
        }

        private bool CheckUri(ref string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }

            // Example: with base folder C:\App\, docs\buy.html becomes C:\App\docs\buy.html and is
            // accepted only if that file or folder exists.
            if (!url.StartsWith("http://") && !url.StartsWith("https://") && !url.StartsWith("mailto:"))
            {
                url = NormilizePath(url, string.Empty, AppDomain.CurrentDomain.BaseDirectory);
                if (!File.Exists(url) && !Directory.Exists(url))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns rooted and UNC paths unchanged. An empty path becomes defaultRoot joined with
        /// defaultRelative when that root is absolute, and otherwise the process current directory.
        /// </summary>
        private string NormilizePath(string path, string defaultRelative, string defaultRoot)
        {
            if (string.IsNullOrEmpty(path))
            {
                if (!string.IsNullOrEmpty(defaultRoot) && (Path.IsPathRooted(defaultRoot) || defaultRoot.StartsWith("\\\\")))
                {
                    path = Path.Combine(defaultRoot, defaultRelative);
                }
                else
                {
                    path = Environment.CurrentDirectory;
                }
            }
            else
            {
                if (Path.IsPathRooted(path) || path.StartsWith("\\\\"))
                {
                    return path;
                }

                // GetFullPath resolves against the process-wide current directory, so that
                // directory is pointed at defaultRoot for the call and then restored.
                string currentDirectory = Environment.CurrentDirectory;
                if (!string.IsNullOrEmpty(defaultRoot) && (Path.IsPathRooted(defaultRoot) || defaultRoot.StartsWith("\\\\")))
                {
                    Environment.CurrentDirectory = defaultRoot;
                }

                path = Path.GetFullPath(path);
                Environment.CurrentDirectory = currentDirectory;
            }

            return path;
        }
        #endregion

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Returns focus to the owner window before the base call raises the Closing event.
            if (this.Owner != null)
            {
              this.Owner.Focus();
            }
            base.OnClosing(e);
        }
    }
}
