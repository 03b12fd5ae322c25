/*
 * TrySelectFile fills Drives with the diff's included drives and opens SelectFileWindow modally,
 * with this object as its data context. It then returns the file the user chose. Choosing a folder
 * sets SelectedDirectory, which makes the list show that folder's included .exe files. OkCommand
 * sets DialogResult only when a file is selected, so the dialog reports success only in that case.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using BusinessLayer.DiffModel;
using BusinessLayer.TreeProcessing.ImportExport;
using MSIGeneratorWPF.UI.Windows;
using VALVINEX.Common.UI.Core;

namespace MSIGeneratorWPF.BAL.Wrappers.ShortcutsTab
{
    /// <summary>
    /// Lets the user pick an application (.exe) among the project's included files (SelectFileWindow).
    /// </summary>
    public class SelectFileForAppxWrapper : BasicWrapper
    {
        private TDirectory selectedDirectory;

        public List<TDirectory> Drives { get; private set; }

        public TDirectory SelectedDirectory
        {
            get { return selectedDirectory; }
            set
            {
                selectedDirectory = value;
                OnPropertyChanged(nameof(SelectedDirectory));
                // Files is computed from selectedDirectory on each read, so it has to be announced
                // again whenever the folder changes.
                OnPropertyChanged(nameof(Files));
            }
        }

        /// <summary>The selectable files of the chosen folder.</summary>
        public IEnumerable<TFile> Files => selectedDirectory?.Files.Where(IsSelectable).ToList();

        public TFile SelectedFile { get; set; }

        public BaseCommand OkCommand => new BaseCommand(window =>
        {
            if (SelectedFile != null && window is Window w)
            {
                w.DialogResult = true;
            }
        });

        /// <summary>
        /// The check is virtual so derived classes can change the filter; the extension match
        /// ignores case, so "SETUP.EXE" counts.
        /// </summary>
        protected virtual bool IsSelectable(TFile file)
        {
            return file.IsIncluded && file.Name.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase);
        }

        public bool TrySelectFile(out TFile file, DiffFile diff)
        {
            Drives = diff.LocalDrives.Drives.Where(drive => drive.IsIncluded).ToList();
            var window = new SelectFileWindow { DataContext = this, Owner = Application.Current?.MainWindow };
            // If the dialog closes any other way than with true, the result is null, even when a
            // file had been highlighted.
            file = window.ShowDialog() == true ? SelectedFile : null;
            return file != null;
        }
    }
}
