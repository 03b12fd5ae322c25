namespace VALVINEX.Common.ThinAppBuilder.Project
{
    /// <summary>
    /// One entry point of the package; its selector name becomes its Package.ini section.
    /// </summary>
    public class EntryPointItem
    {
        public string EntryPointName { get; set; }

        public string EntryPointSelectorName { get; set; }

        /// <summary>
        /// The captured path of the program; the builder turns it into a folder-macro path.
        /// </summary>
        public string EntryPointSource { get; set; }

        public string EntryPointWorkingDirectory { get; set; }

        public string ShortcutCommandLineArgs { get; set; }

        public string EntryPointFileTypes { get; set; }

        public string EntryPointProtocols { get; set; }

        public bool IsSelected { get; set; }

        public bool IsPrimaryDataContainer { get; set; }

        public bool IsShortcut { get; set; }
    }
}
