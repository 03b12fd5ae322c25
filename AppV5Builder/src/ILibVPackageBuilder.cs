/*
 * Declares the contract for filling an AppVPackage section by section and for emptying those
 * sections again. Init members either return void or hand back what they build (a directory, a
 * subsystem, shortcuts, registry keys or extension lists). Every Clear member, and CleanFonts,
 * takes only the package. The interface itself fixes no call order.
 */
using System.Collections.Generic;
using Lorvevo.LibV;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.IntegrationSubsystems;

namespace AppV5Builder
{
    interface ILibVPackageBuilder
    {
        VirtualizedDirectory InitVirtualFilesystem(AppVPackage package);

        ApplicationsSubsystem InitApplications(AppVPackage package);

        /// <summary>
        /// Shortcut building is the only member that takes a folder path besides the package.
        /// </summary>
        IEnumerable<ShortcutExtension> InitShortcuts(AppVPackage package, string mgpFileFolderPath);

        IEnumerable<VirtualizedRegistryKey> InitRegistry(AppVPackage package);

        void InitAdvancedOptions(AppVPackage package);

        void InitServices(AppVPackage package);

        void InitStreaming(AppVPackage package);

        /// <summary>
        /// InitCOM, InitFta, InitAppCapabilities and InitProgIds all accept a
        /// ProgrammaticIdentifier sequence, so one list can feed every ProgID-dependent section.
        /// </summary>
        void InitCOM(IEnumerable<ProgrammaticIdentifier> progIds, AppVPackage package);

        List<FileExtension> InitFta(IEnumerable<ProgrammaticIdentifier> progIds, AppVPackage package);

        void InitBrowserPlugin(AppVPackage package);

        void InitAppPaths(AppVPackage package);

        void InitEnvironmentVariables(AppVPackage package);

        void InitSoftwareClients(AppVPackage package);

        void ClearFileSystem(AppVPackage package);

        void ClearServices(AppVPackage package);

        void ClearShortcutsAndApplications(AppVPackage package);

        void ClearRegistrySystem(AppVPackage package);

        List<ApplicationCapabilitiesExtension> InitAppCapabilities(IEnumerable<ProgrammaticIdentifier> progIds, AppVPackage package);

        List<UrlProtocolExtension> InitUrlProtocols(IEnumerable<UrlProtocolExtension> urls, AppVPackage package);

        void ClearComSubsystem(AppVPackage package);

        void ClearEnvironmentVariables(AppVPackage package);

        void ClearSoftwareClients(AppVPackage package);

        void ClearProductsInfo(AppVPackage package);

        void InitProductsInfo(AppVPackage package);

        void ClearFta(AppVPackage package);

        void InitProgIds(AppVPackage package, IEnumerable<ProgrammaticIdentifier> progIdList);

        void InitFonts(AppVPackage package);

        /// <summary>
        /// Counterpart of InitFonts, though named Clean rather than Clear like the other reset
        /// members.
        /// </summary>
        void CleanFonts(AppVPackage package);
    }
}
