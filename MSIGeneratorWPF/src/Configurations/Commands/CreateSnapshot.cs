/*
 * Holds the directory, id, workflow option, profile and BackgroundWorker for a snapshot run. On
 * Execute it raises the static BeforeExecute, OnExecute and AfterExecute events in that order.
 */
namespace MSIGeneratorWPF.Configurations.Commands
{
    using System;
    using System.ComponentModel;

    public class CreateSnapshot : ICmdLineCommand
    {
        /// <summary>
        /// Only stores its arguments; it does no validation and starts no work.
        /// </summary>
        public CreateSnapshot(string snapshotDirPath, int snapshotId, string workFlowOption, string snapshotProfile, BackgroundWorker bw)
        {
            _snapshotId = snapshotId;
            _snapshotDirPath = snapshotDirPath;
            _snapshotProfile = snapshotProfile;
            _workFlowOption = workFlowOption;
            _backgroundWorker = bw;
        }

        public void Execute()
        {
            if(BeforeExecute != null)
                BeforeExecute();

            if (OnExecute != null)
                OnExecute();

            if (AfterExecute != null)
                AfterExecute();
        }

        /// <summary>
        /// Being static, these handlers are shared by all instances and always run in the order
        /// Before, On, After; any of them may be absent.
        /// </summary>
        public static event Action BeforeExecute;
        public static event Action OnExecute;
        public static event Action AfterExecute;

        private readonly string _snapshotDirPath;
        private readonly string _snapshotProfile;
        private readonly string _workFlowOption;
        private readonly int    _snapshotId;
        private BackgroundWorker _backgroundWorker;
    }
}
