/*
 * Declares the error state, progress flags, navigation and exclusion setup that a
 * wait-for-user-action step exposes.
 */
using BusinessLayer;
using BusinessLayer.Snapshots;
using MSIGeneratorWPF.Configurations;
using SystemMonitoring;

namespace MSIGeneratorWPF.BAL.Wrappers.WindowsWrappers.WaitForUserAction
{
    public interface IContextWaitForUserActionWrapper
    {
        bool HasError { get; set; }
        string ErrorText { get; set; }

        bool IsProcessStarted { get; set; }
        bool IsSnapShotComplited { get; set; }
        bool IsCompareComplited { get; set; }

        void GoNext();
        void HandleSnapshottingError();
        void SetExclusions();

        /// <summary>
        /// Getter only, so callers cannot replace the list through this interface.
        /// </summary>
        ExclusionList ExclusionList { get; }
        void BackToHomeScreen();
    }
}
