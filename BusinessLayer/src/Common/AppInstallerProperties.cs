namespace BusinessLayer.Common
{
    /// <summary>
    /// What the user chose for the .appinstaller file of an AppX package (kept in the capture).
    /// </summary>
    public class AppInstallerProperties
    {
        public string Version { get; set; } = "1.0.0.0";

        /// <summary>
        /// Address the .appinstaller file is published at (its name is appended).
        /// </summary>
        public string PublishUrl { get; set; }

        /// <summary>
        /// Address the package files are downloaded from (the package file name is appended).
        /// </summary>
        public string DownloadUrl { get; set; }

        public bool MainPackage { get; set; } = true;

        public bool OptionalPackage { get; set; }

        public bool CheckAppLaunchUpdateSettings { get; set; }

        public bool InTheBackgroundUpdateSettings { get; set; }

        /// <summary>
        /// Hours between update checks.
        /// </summary>
        public int Freaquency { get; set; }
    }
}
