/*
 * Holds each configuration's script list in a PackageScripts object and gathers those objects in a
 * dictionary keyed by configuration name. Lookups through the indexer return null for an unknown
 * name, while ConfigurationNames and All return read-only copies taken at call time.
 */
namespace Lorvevo.LibV
{
    using System.Collections;
    using System.Collections.Generic;

    using Lorvevo.LibV.Data;

    /// <summary>
    /// The scripts of one configuration, in their declared order.
    /// </summary>
    public sealed class PackageScripts : AppVPackageObjectBase
    {
        IList<PackageScript> _PackageScripts;
        public IList<PackageScript> Scripts { get { return _PackageScripts; } internal set { _PackageScripts = value; } }

        AppVPackage _AppVPackage;
        internal AppVPackage GetOwner() { return _AppVPackage; }
        internal void SetOwner(AppVPackage value) { _AppVPackage = value; }
        
        internal PackageScripts(AppVPackage container)
        {
            this.SetOwner(container);
            // Scripts starts as an empty list, so callers can add to it without a null check.
            this.Scripts = new List<PackageScript>();
        }
    }

    /// <summary>
    /// Script sets keyed by configuration name. Enumeration yields the PackageScripts values, not
    /// key/value pairs.
    /// </summary>
    public sealed class PackageScriptsCollection : AppVPackageObjectBase, IEnumerable
    {
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.scriptsByConfiguration.Values.GetEnumerator();
        }

        internal Dictionary<string, PackageScripts> scriptsByConfiguration = new Dictionary<string, PackageScripts>();

        /// <summary>
        /// Both this and UserScripts return the same dictionary as scriptsByConfiguration, so edits
        /// through any of them are shared.
        /// </summary>
        internal Dictionary<string, PackageScripts> ConfigurationXmlsInternal { get { return scriptsByConfiguration; } }

        internal Dictionary<string, PackageScripts> UserScripts { get { return scriptsByConfiguration; } }

        public PackageScripts this[string configurationName]
        {
            get {
                // A missing configuration gives null rather than an exception.
                if (!this.scriptsByConfiguration.ContainsKey(configurationName)) return null;
                return this.scriptsByConfiguration[configurationName];
            }
        }

        /// <summary>
        /// The keys are copied into a new list first, so later changes to the dictionary do not
        /// show in the returned list.
        /// </summary>
        public IList<string> ConfigurationNames { get { return (new List<string>(this.scriptsByConfiguration.Keys)).AsReadOnly(); } }
        public IList<PackageScripts> All { get {
            var list = new List<PackageScripts>(this.scriptsByConfiguration.Values);
            return list.AsReadOnly();
        } }
    }
}
