/*
 * Keeps a snapshot directory path and a BackgroundWorker from the caller, then on Execute raises
 * the static BeforeExecute and OnExecute events in that order.
 */
namespace MSIGeneratorWPF.Configurations.Commands
{
    using System;
    using System.ComponentModel;
    public class AutoSnapShot2 : ICmdLineCommand
    {
        public AutoSnapShot2(string snapshotDirPath, BackgroundWorker bw)
        {
            _snapshotDirPath = snapshotDirPath;
            _backgroundWorker = bw;
        }

        public void Execute()
        {
            if (BeforeExecute != null)
                BeforeExecute();

            if (OnExecute != null)
                OnExecute();
        }

        /// <summary>
        /// These events are static, so a handler attached once is raised by every AutoSnapShot2
        /// instance.
        /// </summary>
        public static event Action BeforeExecute;
        public static event Action OnExecute;

        private readonly string _snapshotDirPath;
        private BackgroundWorker _backgroundWorker;
    }
}
