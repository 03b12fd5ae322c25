/*
 * Lists the project's locked files in a window that also acts as its own progress sink. Loading
 * and Retry run the wrapper's work on a pool thread with this window as the IProgressContext, and
 * keep the window disabled until that work ends. OK saves through the wrapper; Cancel sets the
 * static copy-cancel flag; both close the window.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MSIGeneratorWPF.BAL.Wrappers;

namespace MSIGeneratorWPF.UI.Windows
{
    /// <summary>
    /// The project's files that are locked (LockedFileListWrapper): listed when the window opens, tried again with Retry;
    /// OK saves the project, Cancel stops the copy.
    /// </summary>
    public partial class LockedFileListWindow : Window, IProgressContext
    {
        public LockedFileListWindow()
        {
            InitializeComponent();
        }

        public Dispatcher LockedFilesFormDispatcher => Dispatcher;

        private LockedFileListWrapper Wrapper => DataContext as LockedFileListWrapper;

        public void UpdateProgress(double progress)
        {
            // This is called from the Task.Run work below, so the bar's value is queued to the UI
            // thread, and BeginInvoke returns without waiting.
            Dispatcher.BeginInvoke(new Action(() => progressBar.Value = progress));
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The wrapper is read from DataContext on the UI thread before Task.Run, since a
            // dependency property can't be read from the worker thread.
            var wrapper = Wrapper;
            // Disabling the whole window blocks OK, Retry and Cancel while the work runs. The
            // await resumes on the UI thread, where it is enabled again.
            IsEnabled = false;
            await Task.Run(() => wrapper.Updating(this, null));
            IsEnabled = true;
        }

        private async void btnRetry_Click(object sender, RoutedEventArgs e)
        {
            var wrapper = Wrapper;
            IsEnabled = false;
            await Task.Run(() => wrapper.Retry(this, null));
            IsEnabled = true;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            Wrapper.Save();
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            LockedFileListWrapper.CopyCancelsed = true;
            Close();
        }
    }
}
