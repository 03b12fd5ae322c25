// Stand-in for Microsoft.WindowsAPICodePack.Dialogs (CommonOpenFileDialog, CommonFileDialogResult) of the
// Windows API Code Pack shell assembly: a folder or file picker handed on to the framework's WinForms dialogs.
using System;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None = 0,
        Ok = 1,
        Cancel = 2
    }

    public class CommonOpenFileDialog : IDisposable
    {
        public bool IsFolderPicker { get; set; }

        public string InitialDirectory { get; set; }

        public string Title { get; set; }

        /// <summary>The chosen folder (IsFolderPicker) or file.</summary>
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            CommonDialog dialog;
            if (IsFolderPicker)
            {
                dialog = new FolderBrowserDialog { Description = Title, SelectedPath = InitialDirectory ?? string.Empty, ShowNewFolderButton = true };
            }
            else
            {
                dialog = new OpenFileDialog { Title = Title, InitialDirectory = InitialDirectory ?? string.Empty };
            }

            using (dialog)
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return CommonFileDialogResult.Cancel;
                }

                FileName = IsFolderPicker ? ((FolderBrowserDialog)dialog).SelectedPath : ((OpenFileDialog)dialog).FileName;
                return CommonFileDialogResult.Ok;
            }
        }

        public void Dispose()
        {
        }
    }
}
