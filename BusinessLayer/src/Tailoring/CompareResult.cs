/*
 * Collects the differences ChangeHelper finds between the before and after snapshots of an
 * emulated install. They are kept in separate lists for ordinary properties, directory properties
 * and four kinds of feature state change. Every list is created empty in the constructor and has a
 * private setter, so callers add to the existing lists rather than replace them.
 */
using System.Collections.Generic;

namespace BusinessLayer.Tailoring
{
    public class CompareResult
    {
        public CompareResult(int finalInstallLevel)
        {
            this.ChangedProperties = new List<KeyValuePair<CapturedPropertyItem, CapturedPropertyItem>>();
            this.AddedProperties = new List<CapturedPropertyItem>();
            this.RemovedProperties = new List<CapturedPropertyItem>();

            this.ChangedDirectoryProperties = new List<KeyValuePair<CapturedPropertyItem, CapturedPropertyItem>>();
            this.AddedDirectoryProperties = new List<CapturedPropertyItem>();
            this.RemovedDirectoryProperties = new List<CapturedPropertyItem>();

            this.FeaturesChangedToBeInstalled = new List<KeyValuePair<CapturedFeatureItem, CapturedFeatureItem>>();
            this.FeaturesChangedToRunFromSource = new List<KeyValuePair<CapturedFeatureItem, CapturedFeatureItem>>();
            this.FeaturesChangedToAdvertise = new List<KeyValuePair<CapturedFeatureItem, CapturedFeatureItem>>();
            this.FeaturesChangedToNotInstall = new List<KeyValuePair<CapturedFeatureItem, CapturedFeatureItem>>();

            // FinalInstallLevel is fixed at construction. The feature pass tests WillBeinstalled
            // against it, so it must be known before comparison starts.
            this.FinalInstallLevel = finalInstallLevel;
        }

        /// <summary>
        /// Each pair holds the before entry as Key and the after-install entry as Value.
        /// </summary>
        public List<KeyValuePair<CapturedPropertyItem, CapturedPropertyItem>> ChangedProperties { get; private set; }

        public List<CapturedPropertyItem> AddedProperties { get; private set; }

        public List<CapturedPropertyItem> RemovedProperties { get; private set; }

        public List<KeyValuePair<CapturedPropertyItem, CapturedPropertyItem>> ChangedDirectoryProperties { get; private set; }

        public List<CapturedPropertyItem> AddedDirectoryProperties { get; private set; }

        public List<CapturedPropertyItem> RemovedDirectoryProperties { get; private set; }

        public int FinalInstallLevel { get; private set; }

        /// <summary>
        /// Feature pairs likewise hold the initial feature as Key and the after-install feature as
        /// Value.
        /// </summary>
        public List<KeyValuePair<CapturedFeatureItem, CapturedFeatureItem>> FeaturesChangedToBeInstalled { get; private set; }

        public List<KeyValuePair<CapturedFeatureItem, CapturedFeatureItem>> FeaturesChangedToRunFromSource { get; private set; }

        public List<KeyValuePair<CapturedFeatureItem, CapturedFeatureItem>> FeaturesChangedToAdvertise { get; private set; }

        public List<KeyValuePair<CapturedFeatureItem, CapturedFeatureItem>> FeaturesChangedToNotInstall { get; private set; }
    }
}
