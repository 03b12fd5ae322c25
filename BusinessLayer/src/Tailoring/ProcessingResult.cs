/*
 * Carries the snapshots from one processing run. These are property values from several stages
 * (initial, runtime at start, after CostFinalize, after installation), feature states before and
 * after installation, directories after installation, and the names in ControlsProperties. The two
 * shared static instances mark a run canceled by the user or stopped by launch conditions. Their
 * lists are empty like any default instance, so callers can only tell them apart by reference.
 */
using System;
using System.Collections.Generic;

namespace BusinessLayer.Tailoring
{
    public class ProcessingResult
    {
        /// <summary>
        /// One instance is shared by every caller, and its lists are mutable, so an addition
        /// through one reference is seen through all.
        /// </summary>
        public static readonly ProcessingResult CanceledByUserResult = new ProcessingResult();

        public static readonly ProcessingResult LaunchConditionsNotPassedResult = new ProcessingResult();

        /// <summary>
        /// Every list starts empty, so no property is null after this constructor.
        /// </summary>
        public ProcessingResult()
        {
            this.InitialProperties = new List<CapturedPropertyItem>();
            this.InitialRuntimeProperties = new List<CapturedPropertyItem>();
            this.AfterInstallRuntimeProperties = new List<CapturedPropertyItem>();
            this.InitialsFeatures = new List<CapturedFeatureItem>();
            this.AfterInstallFeatures = new List<CapturedFeatureItem>();
            this.AfterInstallDirectories = new List<CapturedDirectoryItem>();
            this.ControlsProperties = new List<string>();
            this.AfterCostFinalizeRuntimeProperties = new List<CapturedPropertyItem>();
        }

        public ProcessingResult(
            IEnumerable<CapturedPropertyItem> initialProperties,
            IEnumerable<CapturedPropertyItem> initialRuntimeProperties,
            IEnumerable<CapturedPropertyItem> afterInstallProperties,
            IEnumerable<CapturedFeatureItem> initialFeatures,
            IEnumerable<CapturedFeatureItem> afterInstallFeatures,
            IEnumerable<CapturedDirectoryItem> afterInstallDirectories,
            IEnumerable<string> controlsProperties,
            IEnumerable<CapturedPropertyItem> afterCostFinalizeRuntimeProperties)
        {
            // Only the first two arguments are checked here; a null for any other argument makes
            // the List constructor throw ArgumentNullException.
            if (initialProperties == null)
            {
                throw new ArgumentNullException("initialProperties");
            }

            if (initialRuntimeProperties == null)
            {
                throw new ArgumentNullException("initialRuntimeProperties");
            }

            // Each list copies the sequence's items, so later changes to the caller's collections
            // do not reach this object, though the items themselves are shared.
            this.InitialProperties = new List<CapturedPropertyItem>(initialProperties);

            this.InitialRuntimeProperties = new List<CapturedPropertyItem>(initialRuntimeProperties);

            this.AfterInstallRuntimeProperties = new List<CapturedPropertyItem>(afterInstallProperties);

            this.InitialsFeatures = new List<CapturedFeatureItem>(initialFeatures);

            this.AfterInstallFeatures = new List<CapturedFeatureItem>(afterInstallFeatures);

            this.AfterInstallDirectories = new List<CapturedDirectoryItem>(afterInstallDirectories);

            this.ControlsProperties = new List<string>(controlsProperties);

            this.AfterCostFinalizeRuntimeProperties = new List<CapturedPropertyItem>(afterCostFinalizeRuntimeProperties);
        }

        /// <summary>
        /// The private setters fix each list instance after construction, while its contents stay
        /// editable.
        /// </summary>
        public List<CapturedPropertyItem> InitialProperties
        {
            get;
            private set;
        }

        public List<CapturedPropertyItem> InitialRuntimeProperties
        {
            get;
            private set;
        }

        public List<CapturedPropertyItem> AfterInstallRuntimeProperties
        {
            get;
            private set;
        }

        public List<CapturedFeatureItem> InitialsFeatures
        {
            get;
            private set;
        }

        public List<CapturedFeatureItem> AfterInstallFeatures
        {
            get;
            private set;
        }

        public List<CapturedDirectoryItem> AfterInstallDirectories
        {
            get;
            private set;
        }

        public List<string> ControlsProperties
        {
            get;
            private set;
        }

        public List<CapturedPropertyItem> AfterCostFinalizeRuntimeProperties
        {
            get;
            private set;
        }
    }
}
