/*
 * Compares snapshots of an emulated MSI install held in a ProcessingResult and fills a
 * CompareResult with the differences. ProceedChanges runs three passes: ordinary properties, then
 * features, then directory properties. The property and directory passes both take the runtime
 * properties captured after CostFinalize as the baseline and the runtime properties after install
 * as the final state, and they match names case-insensitively. Each pass works on its own copy of
 * the baseline list and strikes out matched entries, so whatever remains is reported as removed.
 * Properties naming a Directory-table entry or a system folder are skipped by the property pass
 * and handled only by the directory pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BusinessLayer.Tailoring
{
    internal static class ChangeHelper
    {
        /// <summary>
        /// Each pass copies the lists it shrinks, so none removes from ProcessingResult's own
        /// lists. The feature pass reads compareResult.FinalInstallLevel, so that value must
        /// already be set when the CompareResult is built.
        /// </summary>
        public static void ProceedChanges(ProcessingResult result, CompareResult compareResult)
        {
            ProceedProperties(result, compareResult);

            ProceedFeartures(result, compareResult);

            ProceedDirectories(result, compareResult);
        }

        /// <summary>
        /// Returns the value of the first install-level property whose value parses as an int; a
        /// matching name with an unparsable value is skipped. For example, values "abc" then "3"
        /// yield 3. If no value parses, the result is null.
        /// </summary>
        public static int? GetInstallLevel(IEnumerable<CapturedPropertyItem> properties)
        {
            foreach (CapturedPropertyItem capturedPropertyItem in properties)
            {
                int value;
                if (PropertiesExclusionsHelper.IsInstallLevelProperty(capturedPropertyItem.Property) && int.TryParse(capturedPropertyItem.Value, out value))
                {
                    return value;
                }
            }

            return null;
        }

        /// <summary>
        /// Starts proceses changes in directories.
        /// </summary>
        /// <param name="result"><see cref="ProcessingResult"/> got after install emulation.</param>
        /// <param name="compareResult"><see cref="CompareResult"/> to write to result.</param>
        private static void ProceedDirectories(ProcessingResult result, CompareResult compareResult)
        {
            // The baseline is the runtime state after CostFinalize, not the initial runtime state.
            // Matched entries are removed from this copy, so any leftovers mean removed.
            List<CapturedPropertyItem> initialRuntimePropertiesList = new List<CapturedPropertyItem>(result.AfterCostFinalizeRuntimeProperties);

            // Accepts a name only if it is a Directory-table key after install or a system folder
            // property, and it is also either a directory property or a property bound to a UI
            // control. Both the added/changed loop and the removed loop use this predicate, so
            // they apply the same filter.
            Func<string, bool> checkIsDirectoryToProceedAction =
                (string propertyName) =>
                    {
                        bool isPathFromDirectoryTable = result.AfterInstallDirectories.Any(directoryToCheck => directoryToCheck.Directory.Equals(propertyName, StringComparison.OrdinalIgnoreCase));
                        bool isProperFolderProperty = PropertiesExclusionsHelper.IsSystemFolderProperty(propertyName);
                        if (isPathFromDirectoryTable || isProperFolderProperty)
                        {
                            bool isDirectoryProperty = PropertiesExclusionsHelper.IsDirectoryProperty(propertyName);
                            bool isControlProperty = false;
                            // The control list is searched only when the directory-property check
                            // fails.
                            if (!isDirectoryProperty)
                            {
                                isControlProperty = result.ControlsProperties.Any(controlProperty => string.Equals(controlProperty, propertyName, StringComparison.OrdinalIgnoreCase));
                            }
                            
                            if (isDirectoryProperty || isControlProperty)
                            {
                                return true;
                            }
                        }

                        return false;
                    };

            result.AfterInstallRuntimeProperties.ToList().ForEach(
                finalProperty =>
                {
                    // The match is looked up before the exclusion check, so the baseline entry is
                    // struck out below even for excluded names.
                    CapturedPropertyItem initialPropertyMatch = initialRuntimePropertiesList.FirstOrDefault(initialPropertyToCheck => string.Equals(initialPropertyToCheck.Property, finalProperty.Property, StringComparison.OrdinalIgnoreCase));

                    if (!PropertiesExclusionsHelper.IsDirectoryExclusion(finalProperty.Property))
                    {
                        if (checkIsDirectoryToProceedAction.Invoke(finalProperty.Property))
                        {
                            if (initialPropertyMatch != null)
                            {
                                // A name present in both snapshots is reported as a (before,
                                // after) pair only when the contents differ; unchanged entries
                                // produce nothing.
                                if (!finalProperty.EqualsByContent(initialPropertyMatch))
                                {
                                    compareResult.ChangedDirectoryProperties.Add(new KeyValuePair<CapturedPropertyItem, CapturedPropertyItem>(initialPropertyMatch, finalProperty));
                                }
                            }
                            else
                            {
                                compareResult.AddedDirectoryProperties.Add(finalProperty);
                            }
                        }
                    }

                    // Because the match is removed, a name appearing twice in the final list pairs
                    // with a second baseline entry of that name. If there is no second entry, it
                    // is reported as added.
                    if (initialPropertyMatch != null)
                    {
                        initialRuntimePropertiesList.Remove(initialPropertyMatch);
                    }
                });

            // Baseline entries that were never matched are reported as removed when the shared
            // predicate accepts them.
            initialRuntimePropertiesList.ForEach(
                initialProperty =>
                {
                    if (checkIsDirectoryToProceedAction.Invoke(initialProperty.Property))
                    {
                        compareResult.RemovedDirectoryProperties.Add(initialProperty);
                    }
                });
        }

        /// <summary>
        /// Starts proceses changes in features.
        /// </summary>
        /// <param name="result"><see cref="ProcessingResult"/> got after install emulation.</param>
        /// <param name="compareResult"><see cref="CompareResult"/> to write to result.</param>
        private static void ProceedFeartures(ProcessingResult result, CompareResult compareResult)
        {
            // Only features present in both the initial and after-install lists are examined. A
            // feature found in just one of them produces no entry.
            List<CapturedFeatureItem> initialFeaturesList = new List<CapturedFeatureItem>(result.InitialsFeatures);

            foreach (CapturedFeatureItem afterInstallFeature in result.AfterInstallFeatures)
            {
                CapturedFeatureItem initialFeatureToCompare;

                initialFeatureToCompare = initialFeaturesList.FirstOrDefault(
                    featureToCheck => string.Equals(featureToCheck.Feature, afterInstallFeature.Feature, StringComparison.OrdinalIgnoreCase));

                if (initialFeatureToCompare != null)
                {
                    // Select null or 0 on a feature that WillBeinstalled at FinalInstallLevel goes
                    // to FeaturesChangedToNotInstall. Select 1 on a feature that would not be
                    // installed goes to FeaturesChangedToBeInstalled. Select 2 and 4 are recorded
                    // unconditionally. Any other value records nothing.
                    if (afterInstallFeature.Select == null || afterInstallFeature.Select == 0)
                    {
                        if (afterInstallFeature.WillBeinstalled(compareResult.FinalInstallLevel))
                        {
                            // was installed before
                            compareResult.FeaturesChangedToNotInstall.Add(new KeyValuePair<CapturedFeatureItem, CapturedFeatureItem>(initialFeatureToCompare, afterInstallFeature));
                        }
                    }
                    else if (afterInstallFeature.Select == 1)
                    {
                        if (!afterInstallFeature.WillBeinstalled(compareResult.FinalInstallLevel))
                        {
                            // was not installed before
                            compareResult.FeaturesChangedToBeInstalled.Add(new KeyValuePair<CapturedFeatureItem, CapturedFeatureItem>(initialFeatureToCompare, afterInstallFeature));
                        }
                    }
                    else if (afterInstallFeature.Select == 2)
                    {
                        compareResult.FeaturesChangedToRunFromSource.Add(new KeyValuePair<CapturedFeatureItem, CapturedFeatureItem>(initialFeatureToCompare, afterInstallFeature));
                    }
                    else if (afterInstallFeature.Select == 4)
                    {
                        compareResult.FeaturesChangedToAdvertise.Add(new KeyValuePair<CapturedFeatureItem, CapturedFeatureItem>(initialFeatureToCompare, afterInstallFeature));
                    }

                    initialFeaturesList.Remove(afterInstallFeature);
                }
            }
        }

        /// <summary>
        /// Starts proceses changes in properties.
        /// </summary>
        /// <param name="result"><see cref="ProcessingResult"/> got after install emulation.</param>
        /// <param name="compareResult"><see cref="CompareResult"/> to write to result.</param>
        private static void ProceedProperties(ProcessingResult result, CompareResult compareResult)
        {
            // copy list to cut off all processed properties
            List<CapturedPropertyItem> initialRuntimePropertiesList = new List<CapturedPropertyItem>(result.AfterCostFinalizeRuntimeProperties);
            // The Property-table values are consulted only to supply the before value. The runtime
            // copy above decides whether a property counts as already existing.
            List<CapturedPropertyItem> initialPropertiesList = new List<CapturedPropertyItem>(result.InitialProperties);

            result.AfterInstallRuntimeProperties.ToList().ForEach(
                finalProperty =>
                    {
                        // check properties to determine by which one to compare. First, by runtime properties. The second one is properties.
                        CapturedPropertyItem initialRuntimePropertyMatch = initialRuntimePropertiesList.FirstOrDefault(initialPropertyToCheck => string.Equals(initialPropertyToCheck.Property, finalProperty.Property, StringComparison.OrdinalIgnoreCase));
                        CapturedPropertyItem initialPropertyMatch = initialPropertiesList.FirstOrDefault(initialPropertyToCheck => string.Equals(initialPropertyToCheck.Property, finalProperty.Property, StringComparison.OrdinalIgnoreCase));

                        // Excluded names are struck from both copies, so they are neither compared
                        // nor later reported as removed.
                        if (PropertiesExclusionsHelper.IsExclusion(finalProperty.Property)
                            || PropertiesExclusionsHelper.IsDirectoryExclusion(finalProperty.Property))
                        {
                            if (initialRuntimePropertyMatch != null)
                            {
                                initialRuntimePropertiesList.Remove(initialRuntimePropertyMatch);
                            }
                            
                            if (initialPropertyMatch != null)
                            {
                                initialPropertiesList.Remove(initialPropertyMatch);
                            }

                            return;
                        }

                        // Directory-like names are left to ProceedDirectories. They are struck
                        // from both copies here as well.
                        bool isPathFromDirectoryTable = result.AfterInstallDirectories.Any(directoryToCheck => directoryToCheck.Directory.Equals(finalProperty.Property, StringComparison.OrdinalIgnoreCase));
                        bool isProperFolderProperty = PropertiesExclusionsHelper.IsSystemFolderProperty(finalProperty.Property);
                        if (isPathFromDirectoryTable || isProperFolderProperty)
                        {
                            if (initialRuntimePropertyMatch != null)
                            {
                                initialRuntimePropertiesList.Remove(initialRuntimePropertyMatch);
                            }

                            if (initialPropertyMatch != null)
                            {
                                initialPropertiesList.Remove(initialPropertyMatch);
                            }

                            return;
                        }
                        
                        // A property counts as existing before only if it was among the runtime
                        // properties after CostFinalize. One found only in InitialProperties is
                        // still reported as added.
                        if (initialRuntimePropertyMatch != null)
                        {
                            // The Property-table value is preferred as the before value. For
                            // example, table "1", runtime after CostFinalize "2" and final "2" are
                            // reported as changed from "1" to "2".
                            CapturedPropertyItem matchedProperty = initialPropertyMatch ?? initialRuntimePropertyMatch;

                            // changed
                            if (!finalProperty.EqualsByContent(matchedProperty))
                            {
                                compareResult.ChangedProperties.Add(new KeyValuePair<CapturedPropertyItem, CapturedPropertyItem>(matchedProperty, finalProperty));
                            }

                            // Only the runtime entry is struck out. The InitialProperties entry
                            // stays in its copy, which the removed loop searches only to pick the
                            // value it reports.
                            initialRuntimePropertiesList.Remove(initialRuntimePropertyMatch);
                        }
                        else
                        {
                            // added
                            compareResult.AddedProperties.Add(finalProperty);
                        }
                });

            // remains in the list - removed
            initialRuntimePropertiesList.ForEach(
                        initialRuntimeProperty =>
                            {
                                // A leftover runtime entry is reported as removed unless it is
                                // excluded or directory-like.
                                if (PropertiesExclusionsHelper.IsExclusion(initialRuntimeProperty.Property))
                                {
                                    return;
                                }

                                bool isPathFromDirectoryTable = result.AfterInstallDirectories.Any(directoryToCheck => directoryToCheck.Directory.Equals(initialRuntimeProperty.Property, StringComparison.OrdinalIgnoreCase));
                                bool isProperFolderProperty = PropertiesExclusionsHelper.IsSystemFolderProperty(initialRuntimeProperty.Property);
                                if (isPathFromDirectoryTable || isProperFolderProperty)
                                {
                                    return;
                                }

                                CapturedPropertyItem initialPropertyMatch = initialPropertiesList.FirstOrDefault(initialPropertyToCheck => string.Equals(initialPropertyToCheck.Property, initialRuntimeProperty.Property, StringComparison.OrdinalIgnoreCase));

                                // The reported entry carries the Property-table value when that
                                // name exists there, and the runtime value otherwise.
                                CapturedPropertyItem propertyToAdd = initialPropertyMatch ?? initialRuntimeProperty;
                                compareResult.RemovedProperties.Add(propertyToAdd);
                            });
        }
    }
}
