/*
 * Runs the licence check on a background worker and then shows a window through a callback passed
 * in by the caller. CheckLicense stores that callback in a static field, replaces the shared
 * worker in Pools, hooks up both handlers and starts the worker. The DoWork handler refreshes the
 * licensing date, waits for the CreateMSI wrapper's MSM reset event, and then updates the licence
 * form's restrictions. The completion handler shows the window and then signals the CreateMSI
 * wrapper's licence reset event.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using BusinessLayer.Configurations;
using MSIGeneratorWPF.BAL.Wrappers;
using VALVINEX.Common.Logging;

namespace MSIGeneratorWPF.BAL
{
    public class LicenseChecker
    {
        /// <summary>
        /// Holds the callback from the most recent CheckLicense call, which the completion handler
        /// reads.
        /// </summary>
        private static Action showWindow;

        public static void CheckLicense(Action LicenseForm)
        {
            try
            {
                Pools.BackgroundWorker = new BackgroundWorker
                {
                    WorkerSupportsCancellation = true
                };
                Pools.BackgroundWorker.DoWork += BackgroundWorkerCheckLicenseDoWork;
                showWindow = LicenseForm;
                Pools.BackgroundWorker.RunWorkerCompleted += BackgroundWorkerCheckLicenseRunWorkerCompleted;
                Pools.BackgroundWorker.RunWorkerAsync();
            }
            catch (Exception exc)
            {
                Logger.Log(LogLevel.Error, exc, exc.Message);
            }
        }

        private static void BackgroundWorkerCheckLicenseDoWork(object sender, DoWorkEventArgs e)
        {
            Task task = new Task(GeneralConfiguration.CheckDateFromInternet);
            task.Start();
            // Wait(3000) gives the internet date check up to three seconds; if it has not
            // finished, the task keeps running but CheckEarliestDate is called anyway.
            task.Wait(3000);
            GeneralConfiguration.CheckEarliestDate();
            var cmWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
            if (cmWrapper != null)
            {
                // Blocks the worker thread until the CreateMSI wrapper's MSM reset event is set,
                // so restrictions are updated only after that signal.
                cmWrapper.CheckForMsmResetEventNewDesign.Wait();
            }

            var lfWrapper = Pools.GetWrapper(FormName.LicenseForm) as LicenseFormWrapper;
            if (lfWrapper != null)
            {
                lfWrapper.UpdateRestrictions();
            }
        }

        private static void BackgroundWorkerCheckLicenseRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs after DoWork even if DoWork threw, because BackgroundWorker passes such an
            // exception in e.Error instead of rethrowing it.
            showWindow();

            var wrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
            if (wrapper != null)
            {
                // Set only after the window callback has returned.
                wrapper.CheckForLicenseResetEventNewDesign.Set();
            }
        }
    }
}
