using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    /// This maps configuration names to subsystems. The empty string key is the internal subsystem.
    /// </summary>
    public sealed class SubsystemsCollection<T> : IEnumerable<T> where T : PackageIntegrationSubsystemsBase
    {
        IEnumerator<T> IEnumerable<T>.GetEnumerator() {
            // Enumeration follows the Dictionary value order, which is not guaranteed to be
            // insertion order.
            return subsystemsByName.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return subsystemsByName.Values.GetEnumerator();
        }

        /// <summary>
        /// Gets subsystem for the specified configuration name. Name can be a string.Empty to use internal subsystem.
        /// If the subsystem with a given name doesn't exist, the method returns <c>null</c>.
        /// </summary>
        /// <param name="configurationName">Name of the configuration. Use <see cref="String.Empty" /> or <c>null</c> for internal subsystem.</param>
        /// <value>Returns <see cref="PackageIntegrationSubsystemsBase" /> instance or <c>null</c>.</value>
        /// <returns><see cref="PackageIntegrationSubsystemsBase" /> instance or <c>null</c>.</returns>
        public T this[string configurationName] {
            get {
                // Null is folded into String.Empty, so null and "" both select the internal
                // subsystem.
                if (configurationName == null)
                    configurationName = String.Empty;

                // An unknown name returns null instead of throwing, so callers must check the
                // result.
                return subsystemsByName.ContainsKey(configurationName) ? subsystemsByName[configurationName] : null;
            }
        }

        /// <summary>
        /// Gets the internal subsystem. This property is a convenience wrapper for accessing subsystems[String.Empty] class member
        /// (note that the indexer accepts <c>null</c> as an argument, in which case returns internal subsystem too).
        /// </summary>
        public T Internal {
            get {
                // This uses the dictionary indexer directly and throws KeyNotFoundException if the
                // internal subsystem was never registered.
                return subsystemsByName[String.Empty];
            }
        }

        /// <summary>
        /// Gets the list of configuration names defined for the package (not including the internal subsystem).
        /// </summary>
        public IList<String> ConfigurationNames {
            get
            {
                // The key list is copied before String.Empty is removed, so the dictionary itself
                // is untouched.
                var result = new List<string>(subsystemsByName.Keys);

                // Removing internal subsystem, classes assume that it containts String.Empty as a key
                result.Remove(String.Empty);

                return new ReadOnlyCollection<String>(result);
            }
        }

        /// <summary>
        /// Gets a list of all subsystems (internal and user-specific). The values can be null.
        /// </summary>
        public IList<T> All {
            get
            {
                // This is a snapshot: subsystems added later do not appear in the returned list.
                var values = new List<T>(subsystemsByName.Values);
                return new ReadOnlyCollection<T>(values);
            }
        }

        internal Dictionary<String, T> subsystemsByName = new Dictionary<String, T>();

        internal Dictionary<String, T> InternalSubsystems { get { return subsystemsByName; } }

        internal Dictionary<String, T> ConfigurationXmlsInternal { get { return subsystemsByName; } }
    }
}
