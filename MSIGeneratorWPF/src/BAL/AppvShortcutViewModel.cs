/*
 * Wraps an AppvShortcut so a bound UI can read and edit it: each property reads from and writes to
 * the wrapped shortcut, and each setter raises a change notification through the base class. The
 * view model stores no values of its own, so the shortcut is the single source of truth. The two
 * copy methods move all eight fields onto another view model. One writes silently into the
 * target's shortcut; the other goes through the target's setters, so the target's bindings
 * refresh.
 */
using System;
using System.Linq.Expressions;

using BusinessLayer;
using BusinessLayer.DiffModel;
using BusinessLayer.DiffModel.AppV;

using MSIGeneratorWPF.BAL.Wrappers;

namespace MSIGeneratorWPF.BAL
{    
    public class AppvShortcutViewModel : BasicWrapper
    {        
        /// <summary>
        /// Set only by the constructor, which rejects null, so every member can use it without a
        /// null check.
        /// </summary>
        private AppvShortcut _shortcut;

        public AppvShortcutViewModel(AppvShortcut shortcut)
        {
            if (shortcut == null)
            {
                throw new ArgumentNullException(nameof(shortcut));
            }
            _shortcut = shortcut;
        }

        /// <summary>
        /// Returns the same wrapped instance, so edits made through it raise no change
        /// notifications.
        /// </summary>
        public AppvShortcut Shortcut { get { return _shortcut; } }

        /// <summary>
        /// Writes straight into the target's shortcut and skips its setters, so no PropertyChanged
        /// events fire on the target and DiffFile.IsChanged is not set. Controls bound to the
        /// target keep showing the old values.
        /// </summary>
        public void CopyTo(AppvShortcutViewModel target)
        {
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }
            target._shortcut.IsChecked = IsChecked;
            target._shortcut.Name = Name;
            target._shortcut.Directory = Directory;
            target._shortcut.Arguments = Arguments;
            target._shortcut.StartIn = StartIn;
            target._shortcut.WindowStyle = WindowStyle;
            target._shortcut.IconPath = IconPath;
            target._shortcut.IconPathExtacted = IconPathExtacted;            
        }

        /// <summary>
        /// Each assignment goes through a target setter, so every field raises its own
        /// notification. The IsChecked assignment also sets DiffFile.IsChanged, even when the value
        /// is unchanged.
        /// </summary>
        public void CopyWithNotificationTo(AppvShortcutViewModel target)
        {
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }

            target.IsChecked = IsChecked;
            target.Name = Name;
            target.Directory = Directory;
            target.Arguments = Arguments;
            target.StartIn = StartIn;
            target.WindowStyle = WindowStyle;
            target.IconPath = IconPath;
            target.IconPathExtacted = IconPathExtacted;            
        }
        #region Properties
        /// <summary>
        /// Of all the properties, only this setter flags DiffFile as changed; it does so on every
        /// set, whether or not the value differs.
        /// </summary>
        public bool IsChecked
        {
            get
            {
                return _shortcut.IsChecked;
            }
            set
            {
                _shortcut.IsChecked = value;
                DiffFile.IsChanged = true;
                OnPropertyChanged(() => IsChecked);
            }
        }

        public string Name
        {
            get
            {
                return _shortcut.Name;
            }
            set
            {
                _shortcut.Name = value;
                OnPropertyChanged(() => Name);
            }
        }

        public string Directory
        {
            get
            {
                return _shortcut.Directory;
            }
            set
            {
                _shortcut.Directory = value;
                OnPropertyChanged(() => Directory);
            }
        }

        public string Arguments
        {
            get
            {
                return _shortcut.Arguments;
            }

            set
            {
                // A null value is stored as an empty string, so setting null and reading back
                // gives "". The other string setters store null as given.
                _shortcut.Arguments = value ?? string.Empty;
                OnPropertyChanged(() => Arguments);
            }
        }

        public string StartIn
        {
            get
            {
                return _shortcut.StartIn;
            }
            set
            {
                _shortcut.StartIn = value;
                OnPropertyChanged(() => StartIn);
            }
        }

        public ShortcutWindowStyle WindowStyle
        {
            get
            {
                return _shortcut.WindowStyle;
            }
            set
            {
                _shortcut.WindowStyle = value;
                OnPropertyChanged(() => WindowStyle);
            }
        }

        public string IconPath
        {
            get
            {
                return _shortcut.IconPath;
            }
            set
            {
                _shortcut.IconPath = value;
                OnPropertyChanged(() => IconPath);
            }
        }

        public string IconPathExtacted
        {
            get
            {
                return _shortcut.IconPathExtacted;
            }
            set
            {
                _shortcut.IconPathExtacted = value;
                OnPropertyChanged(() => IconPathExtacted);
            }
        }

        #endregion
    }
}
