/*
 * Wraps a file entry paired with a target path, the path Retry passes to MoveTo, and exposes an
 * inclusion flag, a diagnostic State text and a display Path for binding. The constructor calls
 * Info at once, so State and Path are set before the object is used. Retry only attempts the move;
 * State and Path change only when Info is called again.
 */
using System.Collections.Generic;
using System.ComponentModel;
using BusinessLayer.TreeProcessing.ImportExport;
using System.Collections.ObjectModel;
using BusinessLayer.Common.Utils;

namespace MSIGeneratorWPF.BAL
{
    public class LockedFile : INotifyPropertyChanged
    {
        private KeyValuePair<TFile, string> baseElement;
        private string path;
        private string state;

        public LockedFile(KeyValuePair<TFile, string> baseEl)
        {
            baseElement = baseEl;
            Info();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsIncl
        {
            get
            {
                // Reads and writes the wrapped TFile directly, so every holder of the same TFile
                // shares the flag; notification is raised only on an actual change.
                return baseElement.Key.IsIncluded;
            }
            set
            {
                if (baseElement.Key.IsIncluded != value)
                {
                    baseElement.Key.IsIncluded = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsIncl)));
                }
            }
        }

        public string State
        {
            get
            {
                return state;
            }
            set
            {
                // Unlike IsIncl, State and Path notify on every assignment, even when the value is
                // unchanged.
                state = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(State)));
            }
        }
        public string Path
        {
            get
            {
                return path;
            }
            set
            {
                path = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Path)));
            }
        }

        public bool Retry()
        {
            return baseElement.Key.MoveTo(baseElement.Value, true, null, false);
        }

        public void Info()
        {
            // Checks run in priority order: a missing file is reported before a too-long target
            // path, which is reported before a lock; for example, an existing, locked file with a
            // too-long target shows "Path too long".
            if (!baseElement.Key.FileExists())
            {
                State = "Missing";
            }
            else if (TFile.PathIsTooLong(baseElement.Value))
            {
                State = "Path too long";
            }
            else if (baseElement.Key.IsLocked(false))
            {
                State = "Locked";
            }
            else
            {
                State = "Unknown";
            }

            // The expanded target path is shown only for an existing, unlocked file whose target
            // is too long; every other case, including the locked too-long case above, shows the
            // source path.
            if (baseElement.Key.FileExists() && !baseElement.Key.IsLocked(false) && TFile.PathIsTooLong(baseElement.Value))
            {
                Path = TLocalDrives.ExpandPath(baseElement.Value);
            }
            else
            {
                Path = baseElement.Key.SourcePathExpanded;
            }
        }

        public bool IsLocked()
        {
            return baseElement.Key.IsLocked(true);
        }

        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }
    }
}
