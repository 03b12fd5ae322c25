/*
 * Holds a package's ProgrammaticIdentifier and AppId entries in two string-keyed SortedLists and
 * exposes them through internal properties.
 */
using System.Collections.Generic;
using Lorvevo.LibV;
using Lorvevo.LibV.IntegrationSubsystems;

namespace Helpers
{
    internal sealed class ClassRegistrationSubsystem : PackageIntegrationSubsystemsBase
    {
        internal SortedList<string, ProgrammaticIdentifier> programmaticIdentifiers = new SortedList<string, ProgrammaticIdentifier>();
        internal SortedList<string, AppId> appIds = new SortedList<string, AppId>();

        // ProgIds and AppIds by lowercased name, under the names their users give them
        internal SortedList<string, ProgrammaticIdentifier> ProgrammaticIdentifiers { get { return programmaticIdentifiers; } }
        /// <summary>
        /// ProgIdExtensions and _progIdMap return the same list object as ProgrammaticIdentifiers,
        /// so a change made through one is seen through all three.
        /// </summary>
        internal SortedList<string, ProgrammaticIdentifier> ProgIdExtensions { get { return programmaticIdentifiers; } }
        internal SortedList<string, ProgrammaticIdentifier> _progIdMap { get { return programmaticIdentifiers; } }
        /// <summary>
        /// Returns the appIds list itself, so callers edit the stored map directly.
        /// </summary>
        internal SortedList<string, AppId> _appIdMap { get { return appIds; } }
        
        internal ClassRegistrationSubsystem(AppVPackage package, string configuration) : base(package, configuration)
        {
        }
    }
}
