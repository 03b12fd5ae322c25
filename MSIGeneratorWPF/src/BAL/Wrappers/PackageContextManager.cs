using MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// Holds the package being made (one at a time): from the capture's found files to the
    /// project editor's tabs and the builds.
    /// </summary>
    public class PackageContextManager
    {
        private CreatePackageContext context;

        public static PackageContextManager Instance { get; } = new PackageContextManager();

        public CreatePackageContext GetContext()
        {
            return context ?? (context = new CreatePackageContext());
        }
    }
}
