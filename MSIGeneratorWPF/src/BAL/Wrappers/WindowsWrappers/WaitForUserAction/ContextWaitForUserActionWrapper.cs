/*
 * Ends the waiting step of a capture by moving on to the MSI creation form, under a wait cursor.
 * When monitoring of MSI files is configured and IsSysTracer is false, it stops the file system
 * monitor and MSI logging first. It then shows CreateMSI, hides the waiting form and passes the
 * diff file location to Helper.SetNewestPathOfDiffFileOnTop.
 */
using System.Windows.Input;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Utils;
using MSIGeneratorWPF.UI.Wizards.CaptureSupport;
using MSIGeneratorWPF.Utils;

using VALVINEX.Common.Logging;

namespace MSIGeneratorWPF.BAL.Wrappers.WindowsWrappers.WaitForUserAction
{
    public class ContextWaitForUserActionWrapper : ContextWaitForUserActionWizardWrapperBase
    {
        public override void GoNext()
        {
            using (new OverrideCursor(Cursors.Wait))
            {
                if ((!IsSysTracer) && (SnapshotConfiguration.MonitoringMsi))
                {
                    FileSystemMonitor.Instance.StopMonitoring();
                    RegistryHelper.DisableMsiLogging();
                }
                Pools.Show(FormName.CreateMSI);
                Pools.Forms[FormName.WaitingForUserAction].Hide();
                Helper.SetNewestPathOfDiffFileOnTop(BusinessLayer.Configurations.GeneralConfiguration.DiffFileLocation);
            }
        }

        public override void HandleSnapshottingError()
        {
        }
    }
}
