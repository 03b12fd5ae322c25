using System;
using System.Collections.Generic;
using Microsoft.Deployment.WindowsInstaller;

namespace BusinessLayer.Tailoring
{
    public class TailoringHandler
    {
        private const string LaunchConditionItemName = "LaunchConditions";

        /// <summary>
        /// Executes tailoring (emulation of installations) and returns <see cref="ProcessingResult"/> of emulation.
        /// </summary>
        /// <param name="msiPath">Path to the MSI path to be emulated.</param>
        /// <param name="arguments">Additional command line arguments for MSI emulation.</param>
        /// <param name="ignoreLaunchConditions">Flag for whether or not to ignore launch conditions.</param>
        /// <param name="writeLogs">Flag for whether or not to write logs.</param>
        /// <param name="mstFilePath">Path to the MST file.</param>
        public static ProcessingResult ProceedTailoring(string msiPath, IEnumerable<KeyValuePair<string, string>> arguments, bool ignoreLaunchConditions, bool writeLogs, string mstFilePath)
        {
            // The package is disposed on every return path, including the cancel and
            // launch-condition results.
            using (MsiPackage package = new MsiPackage(msiPath, mstFilePath))
            {
                // Get MSI package data
                List<CapturedPropertyItem> msiInitialProperties = package.GetProperties();
                // This initial runtime snapshot goes into the result but is not used in the
                // comparison, which starts from the post-CostFinalize snapshot.
                List<CapturedPropertyItem> msiRuntimeInitialProperties = package.GetRuntimeProperties();
                List<CapturedPropertyItem> msiRuntimeAfterCostFinalizeProperties = null;
                List<CapturedFeatureItem> msiFeaturesInitial = package.GetFeatures();
                // Control-bound properties are read before the command-line arguments are applied.
                List<string> controlProperties = package.GetControlsProperties();

                // Set additional arguments
                if (arguments != null)
                {
                    package.AddCommandlineProperties(arguments);
                }

                // Start emulation
                foreach (SequenceItem item in package.GetUiSequence())
                {
                    // Actions are run one by one in sequence order to reproduce what the UI would
                    // do, without an install.
                    if (package.NeedToExecuteSequenceItem(item))
                    {
                        try
                        {
                            if (string.Equals(item.Action, LaunchConditionItemName, StringComparison.OrdinalIgnoreCase))
                            {
                                // When launch conditions are ignored or fail, the action is
                                // skipped, so the emulation goes on either way.
                                if (ignoreLaunchConditions || package.CheckLaunchConditions() == false)
                                {
                                    continue;
                                }
                            }

                            package.DoAction(item);

                            // This snapshot is the baseline for later comparisons; if CostFinalize
                            // is never run, the method throws.
                            if (string.Equals(item.Action, "CostFinalize", StringComparison.OrdinalIgnoreCase))
                            {
                                // save list to compare after analysis
                                msiRuntimeAfterCostFinalizeProperties = package.GetRuntimeProperties();
                            }
                        }
                        catch (InstallCanceledException)
                        {
                            return ProcessingResult.CanceledByUserResult;
                        }
                        catch
                        {
                            // Any other failure is swallowed and the sequence goes on, except for
                            // LaunchConditions, which ends the emulation. The check here is
                            // case-sensitive, unlike the one above.
                            if (item.Action == LaunchConditionItemName)
                            {
                                return ProcessingResult.LaunchConditionsNotPassedResult;
                            }
                        }
                    }
                }

                // emulation ends
                if (msiRuntimeAfterCostFinalizeProperties == null)
                {
                    throw new InvalidOperationException("CostFinalize action was not found!");
                }

                // Get MSI package data after emulation
                var msiRuntimeFinal = package.GetRuntimeProperties();
                var msiFeaturesFinal = package.GetFeatures();
                var directories = package.GetDirectories();

                // return emulation results
                return new ProcessingResult(msiInitialProperties, msiRuntimeInitialProperties, msiRuntimeFinal, msiFeaturesInitial, msiFeaturesFinal, directories, controlProperties, msiRuntimeAfterCostFinalizeProperties);
            }
        }

        /// <summary>
        /// Gets install level from bunch of properties.
        /// </summary>
        /// <param name="processingResult"><see cref="ProcessingResult"/> to check properties from.</param>
        /// <returns>Install level got.</returns>
        public static int? GetFinalInstallLevel(ProcessingResult processingResult)
        {
            // Null when no install level property parses as an integer.
            return ChangeHelper.GetInstallLevel(processingResult.AfterInstallRuntimeProperties);
        }

        /// <summary>
        /// Compares emulatino results and produces report of differences.
        /// </summary>
        /// <param name="processingResult">Emulation (tailoring) results.</param>
        /// <param name="installLevel">Install level.</param>
        /// <returns>Returns <see cref="CompareResult"/> which is a report.</returns>
        public static CompareResult AnalyzeInstallResults(ProcessingResult processingResult, int installLevel)
        {
            // The level passed in is the caller's choice and may differ from the one
            // GetFinalInstallLevel reports.
            CompareResult result = new CompareResult(installLevel);

            ChangeHelper.ProceedChanges(processingResult, result);

            return result;
        }
    }
}
