/*
 * Settings bag holding the ThinApp and MSI Generator project paths, the builder executable path
 * and a native-build flag.
 */
namespace VALVINEX.Common.ThinAppBuilder.Core
{
    public sealed class ThinAppBuilderOptions
    {
        public string ThinAppProjectPath { get; set; }
        public string MsiGeneratorProjectPath { get; set; }
        public string MsiGeneratorProjectName { get; set; }
        public string ThinAppBuilderExePath { get; set; }

        public bool IsNativeBuild { get; set; }
    }
}
