namespace AppV5Builder
{
    using System.Linq;
    using Lorvevo.LibV;

    /// <summary>
    /// Clearing of the file type associations and URL protocols, before a package is built again.
    /// </summary>
    partial class DiffFileLibVPackageBuilder
    {
        public void ClearFta(AppVPackage package)
        {
            // Copied with ToList first, as removing changes the collections being walked.
            var ftas = package.IntegrationSubsystems.FileTypeAssociationsSubsystem.Internal;
            ftas.FileExtensions.ToList().ForEach(ftas.Remove);
            ftas.ProgIds.ToList().ForEach(ftas.Remove);
        }

        private void ClearUrls(AppVPackage package)
        {
            var urls = package.IntegrationSubsystems.UrlProtocolHandlerSubsystem.Internal;
            urls.UrlProtocols.ToList().ForEach(urls.Remove);
        }
    }
}
