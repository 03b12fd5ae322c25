/*
 * Turns the comparison between the original and tailored installer state into flat row lists for
 * the wizard's grids. Property and directory rows come from CompareResult's added, changed and
 * removed groups, in that order. Removed rows are marked ItemSetDeleted and get an empty NewValue.
 * Feature rows pair the feature's earlier state, worked out by GetOldValue against an install
 * level, with the state it is changed to. Every public method builds a new list.
 */
using BusinessLayer.Tailoring;
using MSIGeneratorWPF.UI.Wizards.TailoringEntities;
using System.Collections.Generic;

namespace MSIGeneratorWPF.UI.Wizards.Tailoring
{
    static class TailoringResultHelper
    {
        /// <summary>
        /// Added directories get an empty OldValue. Changed entries are old/new pairs where Key
        /// holds the old row and Value the new one, so the name and NewValue come from Value. Added
        /// and changed rows both use ItemState.
        /// </summary>
        public static List<PropertyItem> GetDirectoriesList(CompareResult compareResult)
        {
            var list = new List<PropertyItem>();
            compareResult.AddedDirectoryProperties.ForEach(addedProperty =>
            {
                list.Add(new PropertyItem
                {
                    Name = addedProperty.Property,
                    CapturedState = ItemCapturedState.ItemState,
                    NewValue = addedProperty.Value,
                    OldValue = string.Empty
                });
            });

            compareResult.ChangedDirectoryProperties.ForEach(changedProperty =>
            {
                list.Add(new PropertyItem
                {
                    Name = changedProperty.Value.Property,
                    CapturedState = ItemCapturedState.ItemState,
                    NewValue = changedProperty.Value.Value,
                    OldValue = changedProperty.Key.Value
                });
            });

            // Removed directories become ItemSetDeleted rows whose OldValue holds the last value
            // and whose NewValue is empty, so a grid can show what is dropped.
            compareResult.RemovedDirectoryProperties.ForEach(removedProperty =>
            {
                list.Add(new PropertyItem
                {
                    Name = removedProperty.Property,
                    CapturedState = ItemCapturedState.ItemSetDeleted,
                    NewValue = string.Empty,
                    OldValue = removedProperty.Value
                });
            });
            return list;
        }

        /// <summary>
        /// Same shape as the directory list, except that added properties are marked NewItem.
        /// Example: property X changed from "0" to "1" yields Name X, OldValue "0", NewValue "1".
        /// </summary>
        public static List<PropertyItem> GetPropertiesList(CompareResult compareResult)
        {
            var list = new List<PropertyItem>();
            compareResult.AddedProperties.ForEach(addedProperty =>
            {
                list.Add(new PropertyItem
                {
                    Name = addedProperty.Property,
                    CapturedState = ItemCapturedState.NewItem,
                    NewValue = addedProperty.Value,
                    OldValue = string.Empty
                });
            });

            compareResult.ChangedProperties.ForEach(changedProperty =>
            {
                list.Add(new PropertyItem
                {
                    Name = changedProperty.Value.Property,
                    CapturedState = ItemCapturedState.ItemState,
                    NewValue = changedProperty.Value.Value,
                    OldValue = changedProperty.Key.Value
                });
            });

            compareResult.RemovedProperties.ForEach(removedProperty =>
            {
                list.Add(new PropertyItem
                {
                    Name = removedProperty.Property,
                    CapturedState = ItemCapturedState.ItemSetDeleted,
                    NewValue = string.Empty,
                    OldValue = removedProperty.Value
                });
            });
            return list;
        }

        /// <summary>
        /// Lists every feature in AfterInstallFeatures with NewValue Installed. OldValue is derived
        /// from the same feature object at finalInstalLevel, so it can show NotInstall, Advertised
        /// or RunFromSource beside it.
        /// </summary>
        public static List<FeatureItem> GetAllFeaturesList(ProcessingResult processingResult, int finalInstalLevel)
        {
            var list = new List<FeatureItem>();
            processingResult.AfterInstallFeatures.ForEach(feature =>
             {
                 var oldValueFeature = GetOldValue(feature, finalInstalLevel);
                 list.Add(new FeatureItem()
                 {
                     Name = feature.Feature,
                     OldValue = oldValueFeature,
                     NewValue = FeatureItemValue.Installed,
                     CapturedState = ItemCapturedState.ItemState,
                     Attributes = feature.Attributes
                 });
             }); 
            return list;
            
        }

        /// <summary>
        /// Each pair keys on the feature's old capture and has the new one as its value. OldValue
        /// is read from the old capture at FinalInstallLevel, and NewValue is fixed by the group
        /// the pair came from. Rows come out in NotInstall, Installed, Advertised, RunFromSource
        /// order.
        /// </summary>
        public static List<FeatureItem> GetChangedFeaturesList(CompareResult compareResult)
        {
            var list = new List<FeatureItem>();
            compareResult.FeaturesChangedToNotInstall.ForEach(feature =>
            {
                var oldValueFeature = GetOldValue(feature.Key, compareResult.FinalInstallLevel);

                list.Add(new FeatureItem
                {
                    Name = feature.Value.Feature,
                    OldValue = oldValueFeature,
                    NewValue = FeatureItemValue.NotInstall,
                    CapturedState = ItemCapturedState.ItemState,
                    Attributes = feature.Value.Attributes
                });
            });

            // Every group's rows carry the feature's Attributes, which the transform starts from.
            compareResult.FeaturesChangedToBeInstalled.ForEach(feature =>
            {
                var oldValueFeature = GetOldValue(feature.Key, compareResult.FinalInstallLevel);

                list.Add(new FeatureItem
                {
                    Name = feature.Value.Feature,
                    OldValue = oldValueFeature,
                    NewValue = FeatureItemValue.Installed,
                    CapturedState = ItemCapturedState.ItemState,
                    Attributes = feature.Value.Attributes
                });
            });

            compareResult.FeaturesChangedToAdvertise.ForEach(feature =>
            {
                var oldValueFeature = GetOldValue(feature.Key, compareResult.FinalInstallLevel);
                list.Add(new FeatureItem
                {
                    Name = feature.Value.Feature,
                    OldValue = oldValueFeature,
                    NewValue = FeatureItemValue.Advertised,
                    CapturedState = ItemCapturedState.ItemState,
                    Attributes = feature.Value.Attributes
                });
            });

            compareResult.FeaturesChangedToRunFromSource.ForEach(feature =>
            {
                var oldValueFeature = GetOldValue(feature.Key, compareResult.FinalInstallLevel);
                list.Add(new FeatureItem
                {
                    Name = feature.Value.Feature,
                    OldValue = oldValueFeature,
                    NewValue = FeatureItemValue.RunFromSource,
                    CapturedState = ItemCapturedState.ItemState,
                    Attributes = feature.Value.Attributes
                });
            });
            return list;
        }

        /// <summary>
        /// Checks run in priority order: a feature that will not be installed at the level is
        /// NotInstall even if it is also flagged advertised or run-from-source. Otherwise
        /// advertised beats run-from-source. Example: WillBeinstalled true, IsAdvertised false,
        /// IsRunFromSource true gives RunFromSource.
        /// </summary>
        private static FeatureItemValue GetOldValue(CapturedFeatureItem oldFeatureState, int initialInstallLevel)
        {
            if (!oldFeatureState.WillBeinstalled(initialInstallLevel))
            {
                return FeatureItemValue.NotInstall;
            }

            if (oldFeatureState.IsAdvertised)
            {
                return FeatureItemValue.Advertised;
            }

            if (oldFeatureState.IsRunFromSource)
            {
                return FeatureItemValue.RunFromSource;
            }

            // Reached only when the feature installs at the given level with neither flag set.
            return FeatureItemValue.Installed;
        }
    }
}
