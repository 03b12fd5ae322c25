namespace VALVINEX.Common.ThinAppBuilder.Project
{
    /// <summary>
    /// The MSI that ThinApp generates beside the package.
    /// </summary>
    public class BuildMsiParams
    {
        public string MsiFilename { get; set; }

        public string MsiManufacturer { get; set; }

        public string MsiProductVersion { get; set; }

        public string MsiUpgradeCode { get; set; }
    }
}
