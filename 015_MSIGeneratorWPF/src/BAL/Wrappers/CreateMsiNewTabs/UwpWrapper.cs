using BusinessLayer.DiffModel.AppX;

namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
    /// <summary>
    /// The UWP (AppX/MSIX) package page of the application tab: the project's AppX properties.
    /// </summary>
    public class UwpWrapper : BasicWrapper
    {
        private readonly CreatePackageContext context;

        public UwpWrapper(CreatePackageContext context)
        {
            this.context = context;
        }

        public AppXPackageProperties AppXProperties => context.DiffModel.AppXProperties;
    }
}
