namespace VALVINEX.Common.ThinAppBuilder.Project
{
    /// <summary>
    /// The Package.ini settings of one package.
    /// </summary>
    public class ThinAppParams
    {
        /// <summary>
        /// PROCESSOR_ARCHITECTURE_AMD64.
        /// </summary>
        public const int ProcessorArchitectureAmd64 = 9;

        public IsolationMode DirectoryIsolation { get; set; }

        public CompressionState CompressionType { get; set; }

        public string InventoryName { get; set; }

        public string SandboxName { get; set; }

        public string SandboxPath { get; set; }

        public bool IsWow64 { get; set; }

        public bool IsAltArchitectureShortcut { get; set; }

        public bool IsLoadDotNetFromSystem { get; set; }

        /// <summary>
        /// The Windows processor architecture number of the capture (0 for x86, 9 for x64).
        /// </summary>
        public int CaptureProcessorArchitecture { get; set; }

        public bool Is64Bit => CaptureProcessorArchitecture == ProcessorArchitectureAmd64;
    }
}
